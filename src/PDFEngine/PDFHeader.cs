/*
 * Groups what a PDF header needs: its HTML content and a setting object holding its height and
 * font size.
 */
namespace EvreTix.Core.Common.PDFEngine
{
    /// <summary>
    /// Defines the <see="PDFHeader" />
    /// </summary>
    public class PDFHeader
    {
        public string Html { get; set; }
        public PDFHeaderSetting Setting { get; set; }
    }

    public class PDFHeaderSetting
    {
        public int Height { get; set; }
        public int FontSize { get; set; }
    }
}
