/*
 * Groups what a PDF footer needs: its HTML content and a setting object holding its height and
 * font size.
 */
namespace EvreTix.Core.Common.PDFEngine
{
    /// <summary>
    /// Defines the <see="PDFFooter" />
    /// </summary>
    public class PDFFooter
    {
        public string Html { get; set; }
        public PDFFooterSetting Setting { get; set; }
    }


    public class PDFFooterSetting
    {
        public int Height { get; set; }
        public int FontSize { get; set; }
    }
}
