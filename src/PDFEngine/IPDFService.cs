/*
 * Declares HTML and PDF generation: rendering a view with a model to HTML, producing a PDF from a
 * document with parameters, images, tables and extra CSS, converting HTML to PDF bytes, and
 * creating or deleting files by folder and file name.
 */
namespace EvreTix.Core.Common.PDFEngine
{
    public interface IPDFService
    {
        Task<string> GenerateHTMLByView(string viewName, object model);
        Task<string> GeneratePDFByDoc(PDFConversion data);
        /// <summary>
        /// The document source is a path string here and a MemoryStream in the next overload; all
        /// other inputs default to null.
        /// </summary>
        Task<string> GeneratePDFByDoc(string docPath, Dictionary<string, string> parameters = null, Dictionary<string, byte[]> images = null, List<TableData> tableDatas = null, string additionalCss = null);
        Task<string> GeneratePDFByDoc(MemoryStream docPath, Dictionary<string, string> parameters = null, Dictionary<string, byte[]> images = null, List<TableData> tableDatas = null, string additionalCss = null);
        /// <summary>
        /// Options, header and footer all default to null.
        /// </summary>
        Task<byte[]> ConvertHtmlToByte(string htmlString, PdfOptions option = null, PDFHeader header = null, PDFFooter footer = null);
        Task<bool> CreateHtmlFile(string htmlString, string folderName, string filename);
        Task<bool> CreatePDFFile(byte[] byteData, string folderName, string filename);
        Task<bool> DeletePDFFile(string folderName, string filename);
    }
}
