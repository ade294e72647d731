// Stands in for OpenXmlPowerTools (WmlToHtmlConverter and its helpers), which NuGet doesn't serve here: only the
// members PDFService uses, in a plain form on DocumentFormat.OpenXml, decoding pictures with SkiaSharp.
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;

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
        public static readonly XName @class = "class";
        public static readonly XName charset = "charset";
    }

    public static class PtOpenXmlExtensions
    {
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
        public bool FabricateCssClasses { get; set; }
        public string CssClassPrefix { get; set; }
        // Accepted for the callers' sake; this plain converter restricts neither.
        public bool RestrictToSupportedLanguages { get; set; }
        public bool RestrictToSupportedNumberingFormats { get; set; }
        public Func<ImageInfo, XElement> ImageHandler { get; set; }
    }

    public static class WmlToHtmlConverter
    {
        public static XElement ConvertToHtml(WordprocessingDocument doc, WmlToHtmlConverterSettings settings)
        {
            throw new NotImplementedException();
        }
    }
}
