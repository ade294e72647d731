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
                var temps = new List<string>();
                try
                {
                    var start = new ProcessStartInfo(_tools.Command) { RedirectStandardError = true };
                    // Qt's offscreen platform lets Debian's build run with no X display.
                    start.Environment["QT_QPA_PLATFORM"] = "offscreen";
                    var args = start.ArgumentList;
                    args.Add("--quiet");
                    var global = document.GlobalSettings;
                    if (global.PaperSize != null)
                    {
                        Add(args, "--page-width", global.PaperSize.Width);
                        Add(args, "--page-height", global.PaperSize.Height);
                    }
                    Add(args, "--orientation", global.Orientation?.ToString());
                    Add(args, "--dpi", global.DPI?.ToString());
                    var margins = global.Margins ?? new MarginSettings();
                    Add(args, "--margin-top", Millimetres(margins.Top));
                    Add(args, "--margin-bottom", Millimetres(margins.Bottom));
                    Add(args, "--margin-left", Millimetres(margins.Left));
                    Add(args, "--margin-right", Millimetres(margins.Right));
                    foreach (var settings in document.Objects)
                    {
                        var page = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
                        temps.Add(page);
                        File.WriteAllText(page, WithHeaderAndFooter(settings));
                        args.Add("page");
                        args.Add(page);
                        var web = settings.WebSettings ?? new WebSettings();
                        Add(args, "--encoding", web.DefaultEncoding);
                        Add(args, "--user-style-sheet", web.UserStyleSheet);
                        // Debian's build has no smart-shrinking switch, so EnableIntelligentShrinking is not passed on.
                        if (web.LoadImages.HasValue)
                        {
                            args.Add(web.LoadImages.Value ? "--images" : "--no-images");
                        }
                        if (web.Background.HasValue)
                        {
                            args.Add(web.Background.Value ? "--background" : "--no-background");
                        }
                    }
                    var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
                    temps.Add(output);
                    args.Add(output);
                    using (var process = Process.Start(start))
                    {
                        var error = process.StandardError.ReadToEnd();
                        process.WaitForExit();
                        // wkhtmltopdf exits non-zero also when only some resource failed to load; the PDF it wrote still counts.
                        if (!File.Exists(output) || new FileInfo(output).Length == 0)
                        {
                            throw new InvalidOperationException($"wkhtmltopdf failed ({process.ExitCode}): {error}");
                        }
                    }
                    return File.ReadAllBytes(output);
                }
                finally
                {
                    foreach (var temp in temps)
                    {
                        File.Delete(temp);
                    }
                }
            }
        }

        private static void Add(IList<string> args, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                args.Add(name);
                args.Add(value);
            }
        }

        private static string Millimetres(double? value)
        {
            return value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm" : null;
        }

        // Debian's wkhtmltopdf (unpatched Qt) ignores --header-html and --footer-html, so the header's HTML is put
        // before the content and the footer's after it, inside the body.
        private static string WithHeaderAndFooter(ObjectSettings settings)
        {
            var html = settings.HtmlContent ?? "";
            var header = Load(settings.HeaderSettings?.HtmlUrl);
            // The header therefore appears once, at the top of the first page, and the footer once
            // after the last content. With wkhtmltopdf's own header and footer options they would
            // repeat on every page.
            if (header != null)
            {
                var part = Block(header, settings.HeaderSettings.FontSize, "margin-bottom", settings.HeaderSettings.Spacing);
                var open = Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
                html = open.Success ? html.Insert(open.Index + open.Length, part) : part + html;
            }
            var footer = Load(settings.FooterSettings?.HtmlUrl);
            if (footer != null)
            {
                var part = Block(footer, settings.FooterSettings.FontSize, "margin-top", settings.FooterSettings.Spacing);
                var close = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                html = close >= 0 ? html.Insert(close, part) : html + part;
            }
            return html;
        }

        private static string Load(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (var client = new HttpClient())
                {
                    return client.GetStringAsync(uri).GetAwaiter().GetResult();
                }
            }
            return File.ReadAllText(uri != null && uri.IsFile ? uri.LocalPath : url);
        }

        private static string Block(string html, int? fontSize, string spacingProperty, double? spacing)
        {
            // Only the inner HTML of the body is kept, so any styles in the header's head are
            // lost. No page or topage values are supplied, as wkhtmltopdf does for a header page,
            // so page-number scripts have nothing to fill in.
            var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var style = (fontSize.HasValue ? $"font-size:{fontSize}pt;" : "")
                + (spacing.HasValue ? $"{spacingProperty}:{spacing.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}mm;" : "");
            return $"<div style=\"{style}\">{(body.Success ? body.Groups[1].Value : html)}</div>";
        }
    }
}
