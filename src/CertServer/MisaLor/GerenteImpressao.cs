/*
 * Fetches the next pending print job for the gestor through ConfiguracaoAPI, prints it and marks
 * it as printed. Jobs whose name contains "[TXT]" are sent as raw text with Epson control codes
 * through a Reporter. Other jobs are decoded from base64 as a PDF and printed by a PdfViewer that
 * scales pages to fit. pd_PrintPage is a PrintPage handler that draws the lines of streamToPrint
 * in printFont, one page per call.
 */
using MatrixReporter;
using System;
using System.IO;
using CertServer.MisaLor;
using System.Drawing;
using System.Drawing.Printing;
using System.Management;
using DevExpress.Pdf;
using DevExpress.XtraPdfViewer;
using System.Linq;

namespace CertServer.MisaLor
{
    public class GerenteImpressao
    {
        /// <summary>
        /// Supplies the log and is passed to every ConfiguracaoAPI call.
        /// </summary>
        ObGestor gestor;
        
        private Font printFont;
        /// <summary>
        /// Together with printFont, read by pd_PrintPage, so both must be set before a print
        /// document raises that handler.
        /// </summary>
        private StreamReader streamToPrint;
        static string filePath;
        

        public GerenteImpressao(ObGestor gestor)
        {
            this.gestor = gestor;
        }

        /// <summary>
        /// Handles at most one job per call. If nothing is pending it returns without marking
        /// anything, and on success it marks the job only when Imprimir returns true.
        /// </summary>
        public void iniciar()
        {            
            ConfiguracaoAPI provedor = new ConfiguracaoAPI();
            ImpressaoPS impressao = null;
            try
            {
                impressao = provedor.AdquireProximaImpressao(gestor);
                if (impressao != null) {
                    if (Imprimir(impressao)) {
                        provedor.MarcaImpresso(gestor, impressao);
                    }
                }
                
            }
            catch (Exception erro) {
                // Reached when fetching or printing throws; the failure goes to the log and the job
                // is still marked, so a failing job is not picked up again. If the fetch itself
                // threw, impressao is still null here.
                gestor.log.write("FALHA [GerenteImpressao.iniciar]", erro);
                provedor.MarcaImpresso(gestor, impressao);
            }


        }

        /// <summary>
        /// Gives an empty string when the WMI property or its value is null.
        /// </summary>
        private string GetPropertyValue(PropertyData data) {
            if (data == null || data.Value == null) return "";
            else return data.Value.ToString();
        }
        
        /// <summary>
        /// Every path that completes returns true, so failures reach iniciar only as exceptions.
        /// </summary>
        private bool Imprimir(ImpressaoPS ips) {
            if (ips.Nome.Contains("[TXT]"))
            {
                if (String.IsNullOrEmpty(ips.Impressora)) return true; // Apenas para neutralizar a impressão, se o documento tem o nome [TXT] e nao há impressora.
                Reporter r = new Reporter();
                EpsonCodes c = new EpsonCodes();
                r.Output = ips.Impressora;
                r.StartJob();
                r.PutText(c.Reset);
                r.PutText(c.Normal);
                // Cpp 2 selects 12 cpi, and 3 or 4 turn condensed mode on. Any other value keeps
                // the pitch set by Normal.
                switch (ips.Cpp)
                {
                    case 2:
                        r.PutText(c.Cpi12);
                        break;
                    case 3:
                    case 4:
                        r.PutText(c.CondensedOn);
                        break;
                }
                // Lpp 1 gives 6 lines per inch and 2 gives 8. Other values keep the spacing left
                // by Reset.
                switch (ips.Lpp)
                {
                    case 1:
                        r.PutText(c.LinesInch6);
                        break;
                    case 2:
                        r.PutText(c.LinesInch8);
                        break;
                }
                // In this branch Arquivo holds the text body itself. In the PDF branch it holds
                // base64.
                r.PutText(ips.Arquivo);
                // Turns condensed mode off after the body, pairing with cases 3 and 4 above.
                if (ips.Cpp == 3 || ips.Cpp == 4) r.PutText(c.CondensedOff);
                r.EndJob();
                r.PrintJob();
            } else {

                // Invalid base64 throws here, and the exception is handled by the catch in
                // iniciar.
                var bytes = Convert.FromBase64String(ips.Arquivo);
                var output = new MemoryStream(bytes);
                var pdfViewer = new PdfViewer();
                pdfViewer.LoadDocument(output);
                var printSettings = new PrinterSettings();
                // Names of three characters or fewer, or no name, leave PrinterSettings on its
                // default printer.
                if (ips.Impressora?.Length > 3)
                    printSettings.PrinterName = ips.Impressora;
                printSettings.PrintToFile = false;
                PdfPrinterSettings pdfPrinterSettings  = new PdfPrinterSettings(printSettings);
                pdfPrinterSettings.PageOrientation = PdfPrintPageOrientation.Auto;
                pdfPrinterSettings.ScaleMode = PdfPrintScaleMode.Fit;
                pdfViewer.ShowPrintStatusDialog = false;
                pdfViewer.Print(pdfPrinterSettings);
                // Releases the loaded document once Print has returned.
                pdfViewer.CloseDocument();
                

            }
            
            
            return true;
        }

        private void pd_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            float linesPerPage = 0;
            float yPos = 0;
            int count = 0;
            float leftMargin = ev.MarginBounds.Left;
            float topMargin = ev.MarginBounds.Top;
            string line = null;

            // Calculate the number of lines per page.
            linesPerPage = ev.MarginBounds.Height / printFont.GetHeight(ev.Graphics);

            // Print each line of the file.
            while (count < linesPerPage &&
               ((line = streamToPrint.ReadLine()) != null))
            {
                // With a top margin of 100, count 3 and a font height of 20, yPos is 160.
                yPos = topMargin + (count *
                   printFont.GetHeight(ev.Graphics));
                ev.Graphics.DrawString(line, printFont, Brushes.Black,
                   leftMargin, yPos, new StringFormat());
                count++;
            }

            // If more lines exist, print another page.
            if (line != null)
                ev.HasMorePages = true;
            else
                ev.HasMorePages = false;
        }

    }
}
