// Stands in for OpenXmlPowerTools (WmlToHtmlConverter and its helpers), which NuGet doesn't serve here: only the
// members PDFService uses, in a plain form on DocumentFormat.OpenXml, decoding pictures with SkiaSharp.
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace OpenXmlPowerTools
{
    public static class DC
    {
        public static readonly XNamespace dc = "http://purl.org/dc/elements/1.1/";
        public static readonly XName title = dc + "title";
    }

    public static class Xhtml
    {
        public static readonly XNamespace xhtml = "http://www.w3.org/1999/xhtml";
        public static readonly XName html = xhtml + "html";
        public static readonly XName head = xhtml + "head";
        public static readonly XName meta = xhtml + "meta";
        public static readonly XName title = xhtml + "title";
        public static readonly XName style = xhtml + "style";
        public static readonly XName body = xhtml + "body";
        public static readonly XName p = xhtml + "p";
        public static readonly XName br = xhtml + "br";
        public static readonly XName table = xhtml + "table";
        public static readonly XName tr = xhtml + "tr";
        public static readonly XName td = xhtml + "td";
        public static readonly XName img = xhtml + "img";
    }

    public static class NoNamespace
    {
        public static readonly XName src = "src";
        public static readonly XName alt = "alt";
        public static readonly XName style = "style";
        public static readonly XName charset = "charset";
    }

    public static class PtOpenXmlExtensions
    {
        /// <summary>
        /// Each call loads a fresh copy from the part. OpenXmlPowerTools keeps one XDocument per
        /// part as an annotation, so changes made to the returned copy are not seen by a later
        /// call.
        /// </summary>
        public static XDocument GetXDocument(this OpenXmlPart part)
        {
            using (var stream = part.GetStream())
            {
                return XDocument.Load(stream);
            }
        }
    }

    public class ImageInfo
    {
        public string ContentType { get; set; }
        public SKBitmap SKBitmap { get; set; }
        public XAttribute ImgStyleAttribute { get; set; }
        public string AltText { get; set; }
    }

    public class WmlToHtmlConverterSettings
    {
        public string PageTitle { get; set; }
        public string AdditionalCss { get; set; }
        // Accepted for the callers' sake; this plain converter writes no CSS classes and restricts nothing.
        public bool FabricateCssClasses { get; set; }
        public string CssClassPrefix { get; set; }
        public bool RestrictToSupportedLanguages { get; set; }
        public bool RestrictToSupportedNumberingFormats { get; set; }
        public Func<ImageInfo, XElement> ImageHandler { get; set; }
    }

    public static class WmlToHtmlConverter
    {
        public static XElement ConvertToHtml(WordprocessingDocument doc, WmlToHtmlConverterSettings settings)
        {
            var main = doc.MainDocumentPart;
            return new XElement(Xhtml.html,
                new XElement(Xhtml.head,
                    new XElement(Xhtml.meta, new XAttribute(NoNamespace.charset, "UTF-8")),
                    new XElement(Xhtml.title, settings.PageTitle ?? ""),
                    new XElement(Xhtml.style, settings.AdditionalCss ?? "")),
                new XElement(Xhtml.body, main.Document.Body.Elements().SelectMany(e => Blocks(main, e, settings))));
        }

        private static IEnumerable<XElement> Blocks(MainDocumentPart main, OpenXmlElement element, WmlToHtmlConverterSettings settings)
        {
            // Run formatting, styles, numbering and hyperlinks, which OpenXmlPowerTools turns into
            // HTML and CSS, are dropped here. A paragraph keeps only its text, tabs, breaks and
            // pictures.
            if (element is W.Paragraph)
            {
                // Empty content keeps an element open-and-closed, which an HTML parser needs for p, td and title.
                var p = new XElement(Xhtml.p, "");
                foreach (var e in element.Descendants().Where(e => e is W.Text || e is W.TabChar || e is W.Break || e is W.Drawing))
                {
                    if (e is W.Text)
                    {
                        p.Add(e.InnerText);
                    }
                    else if (e is W.TabChar)
                    {
                        p.Add("\t");
                    }
                    else if (e is W.Break)
                    {
                        p.Add(new XElement(Xhtml.br));
                    }
                    else
                    {
                        p.Add(Image(main, (W.Drawing)e, settings));
                    }
                }
                return new[] { p };
            }
            if (element is W.Table)
            {
                // gridSpan and vMerge are not turned into colspan or rowspan as OpenXmlPowerTools
                // does, so each cell of the row becomes a td of its own.
                return new[]
                {
                    new XElement(Xhtml.table, element.Elements<W.TableRow>().Select(row =>
                        new XElement(Xhtml.tr, row.Elements<W.TableCell>().Select(cell =>
                            new XElement(Xhtml.td, "", cell.Elements().SelectMany(e => Blocks(main, e, settings)))))))
                };
            }
            // Containers such as content controls hold paragraphs and tables of their own.
            return element.Elements().SelectMany(e => Blocks(main, e, settings));
        }

        private static XElement Image(MainDocumentPart main, W.Drawing drawing, WmlToHtmlConverterSettings settings)
        {
            var blip = drawing.Descendants<A.Blip>().FirstOrDefault();
            if (blip?.Embed == null || settings.ImageHandler == null || !(main.GetPartById(blip.Embed) is ImagePart part))
            {
                return null;
            }
            var info = new ImageInfo
            {
                ContentType = part.ContentType,
                AltText = drawing.Descendants<DW.DocProperties>().FirstOrDefault()?.Description
            };
            using (var stream = part.GetStream())
            {
                // Null when SkiaSharp can't decode the picture; the handler decides what to do then.
                info.SKBitmap = SKBitmap.Decode(stream);
            }
            var extent = drawing.Descendants<DW.Extent>().FirstOrDefault();
            if (extent?.Cx != null && extent.Cy != null)
            {
                // Extents are in EMU, 914400 to the inch.
                info.ImgStyleAttribute = new XAttribute(NoNamespace.style, FormattableString.Invariant($"width: {extent.Cx.Value / 914400.0:0.###}in; height: {extent.Cy.Value / 914400.0:0.###}in"));
            }
            return settings.ImageHandler(info);
        }
    }
}
