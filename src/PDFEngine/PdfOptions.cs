/*
 * Page settings for PDF output through WkHtmlToPdfDotNet: paper size defaults to A4, orientation
 * to portrait, and every margin to zero.
 */
using WkHtmlToPdfDotNet;

namespace EvreTix.Core.Common.PDFEngine
{
    public class PdfOptions
    {
        public PaperKind PdfPageSize { get; set; } = PaperKind.A4;
        public Orientation PdfPageOrientation { get; set; } = Orientation.Portrait;

        public int MarginTop { get; set; }
        public int MarginBottom { get; set; }
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
    }
}
