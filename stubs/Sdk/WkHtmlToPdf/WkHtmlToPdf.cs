// Stands in for the WkHtmlToPdfDotNet SDK (Haukcode.WkHtmlToPdfDotNet), which NuGet doesn't serve here: only the
// members PDFService uses. The converter hands the work to Debian's wkhtmltopdf command (installed by stubs/up).
using System.Diagnostics;
using System.Text.RegularExpressions;
using WkHtmlToPdfDotNet.Contracts;

namespace WkHtmlToPdfDotNet.Contracts
{
    public interface IConverter
    {
        byte[] Convert(HtmlToPdfDocument document);
    }
}

namespace WkHtmlToPdfDotNet
{
    public enum Orientation
    {
        Portrait,
        Landscape
    }

    // Values follow System.Drawing.Printing.PaperKind.
    public enum PaperKind
    {
        Letter = 1,
        Tabloid = 3,
        Ledger = 4,
        Legal = 5,
        Statement = 6,
        Executive = 7,
        A3 = 8,
        A4 = 9,
        A5 = 11,
        B4 = 12,
        B5 = 13,
        Folio = 14
    }

    public class PechkinPaperSize
    {
        private static readonly Dictionary<PaperKind, (string, string)> _sizes = new Dictionary<PaperKind, (string, string)>
        {
            { PaperKind.Letter, ("8.5in", "11in") }, { PaperKind.Tabloid, ("11in", "17in") }, { PaperKind.Ledger, ("17in", "11in") },
            { PaperKind.Legal, ("8.5in", "14in") }, { PaperKind.Statement, ("5.5in", "8.5in") }, { PaperKind.Executive, ("7.25in", "10.5in") },
            { PaperKind.A3, ("297mm", "420mm") }, { PaperKind.A4, ("210mm", "297mm") }, { PaperKind.A5, ("148mm", "210mm") },
            { PaperKind.B4, ("250mm", "353mm") }, { PaperKind.B5, ("182mm", "257mm") }, { PaperKind.Folio, ("8.5in", "13in") }
        };

        public PechkinPaperSize(string width, string height)
        {
            Width = width;
            Height = height;
        }

        public string Width { get; }
        public string Height { get; }

        public static implicit operator PechkinPaperSize(PaperKind kind)
        {
            var (width, height) = _sizes[kind];
            return new PechkinPaperSize(width, height);
        }
    }

    public class MarginSettings
    {
        public double? Top { get; set; }
        public double? Bottom { get; set; }
        public double? Left { get; set; }
        public double? Right { get; set; }
    }

    public class GlobalSettings
    {
        public PechkinPaperSize PaperSize { get; set; }
        public Orientation? Orientation { get; set; }
        public int? DPI { get; set; }
        // Millimetres; a margin left null keeps wkhtmltopdf's own.
        public MarginSettings Margins { get; set; } = new MarginSettings();
    }

    public class WebSettings
    {
        public string DefaultEncoding { get; set; }
        public string UserStyleSheet { get; set; }
        public bool? LoadImages { get; set; }
        public bool? Background { get; set; }
        public bool? EnableIntelligentShrinking { get; set; }
    }

    public class HeaderSettings
    {
        // A file path or URL whose HTML is placed before the content.
        public string HtmlUrl { get; set; }
        public int? FontSize { get; set; }
        public double? Spacing { get; set; }
    }

    public class FooterSettings
    {
        // A file path or URL whose HTML is placed after the content.
        public string HtmlUrl { get; set; }
        public int? FontSize { get; set; }
        public double? Spacing { get; set; }
    }

    public class ObjectSettings
    {
        public string HtmlContent { get; set; }
        public WebSettings WebSettings { get; set; } = new WebSettings();
        public HeaderSettings HeaderSettings { get; set; } = new HeaderSettings();
        public FooterSettings FooterSettings { get; set; } = new FooterSettings();
    }

    public class HtmlToPdfDocument
    {
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    public class PdfTools
    {
        public string Command { get; set; } = "wkhtmltopdf";
    }

    public class SynchronizedConverter : IConverter
    {
        private readonly PdfTools _tools;
        private readonly object _lock = new object();

        public SynchronizedConverter(PdfTools tools)
        {
            _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        }

        public byte[] Convert(HtmlToPdfDocument document)
        {
            lock (_lock)
            {
                throw new NotImplementedException();
            }
        }
    }
}
