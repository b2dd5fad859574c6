// Stand-in for the DevExpress PDF viewer (not served by any registry): it keeps the loaded PDF and
// hands it unchanged to the CUPS queue of the settings' printer ("lp -d NAME -o raw").
using System;
using System.IO;
using System.Text;
using DevExpress.Pdf;

namespace DevExpress.XtraPdfViewer
{
    public class PdfViewer
    {
        private byte[] documento;

        public bool ShowPrintStatusDialog { get; set; }

        public void LoadDocument(Stream stream)
        {
            var copia = new MemoryStream();
            stream.CopyTo(copia);
            byte[] dados = copia.ToArray();
            if (dados.Length < 5 || Encoding.ASCII.GetString(dados, 0, 5) != "%PDF-")
                throw new ArgumentException("O conteúdo não é um documento PDF.");
            documento = dados;
        }

        public void Print(PdfPrinterSettings settings)
        {
            if (documento == null)
                throw new InvalidOperationException("Nenhum documento carregado.");
            Stubs.Cups.Imprime(settings.Settings.PrinterName, documento);
        }

        public void CloseDocument()
        {
            documento = null;
        }
    }
}
