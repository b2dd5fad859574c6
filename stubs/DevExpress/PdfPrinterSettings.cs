// Stand-in for DevExpress.Pdf's print settings: the system printer settings plus orientation and scale.
using System.Drawing.Printing;

namespace DevExpress.Pdf
{
    public enum PdfPrintPageOrientation { Auto, Portrait, Landscape }

    public enum PdfPrintScaleMode { ActualSize, Fit, CustomScale }

    public class PdfPrinterSettings
    {
        public PdfPrinterSettings(PrinterSettings settings)
        {
            Settings = settings;
        }

        public PrinterSettings Settings { get; private set; }

        public PdfPrintPageOrientation PageOrientation { get; set; }

        public PdfPrintScaleMode ScaleMode { get; set; }
    }
}
