// Stand-in for the DevExpress PDF viewer (not served by any registry): it keeps the loaded PDF and
// hands it unchanged to the CUPS queue of the settings' printer ("lp -d NAME -o raw").
using System;
using System.Diagnostics;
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
            string impressora = settings.Settings.PrinterName;
            var info = new ProcessStartInfo("lp", (string.IsNullOrEmpty(impressora) ? "" : "-d \"" + impressora + "\" ") + "-o raw")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            using (var lp = Process.Start(info))
            {
                lp.StandardInput.BaseStream.Write(documento, 0, documento.Length);
                lp.StandardInput.Close();
                string erro = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                    throw new InvalidOperationException("Falha ao imprimir em " + impressora + ": " + erro);
            }
        }

        public void CloseDocument()
        {
            documento = null;
        }
    }
}
