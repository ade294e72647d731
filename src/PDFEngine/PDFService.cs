/*
 * Turns Razor views and Word templates into HTML, turns HTML into PDF bytes, and writes or deletes
 * files under the app's content root. A Razor view is rendered into a string through a standalone
 * action context. ConvertDocToHtml fills a Word document: it replaces merge fields, inserts tables
 * and swaps titled pictures, then converts the result into one self-contained HTML string with
 * images embedded as data URIs. The GeneratePDFByDoc overloads wrap that conversion.
 * ConvertHtmlToByte passes HTML to the single wkhtmltopdf converter that PdfConverterSingleton
 * shares across the process, and CreatePDFFile can then store the resulting bytes.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using OpenXmlPowerTools;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using WkHtmlToPdfDotNet;
using WkHtmlToPdfDotNet.Contracts;

namespace EvreTix.Core.Common.PDFEngine
{
    /// <summary>
    /// Each public instance method logs a failure and then rethrows it, so callers still receive
    /// the exception. The bool-returning helpers therefore return true or throw, and never return
    /// false.
    /// </summary>
    public class PDFService : IPDFService
    {
        private readonly IRazorViewEngine _razorViewEngine;
        private readonly ITempDataProvider _tempDataProvider;
        /// <summary>
        /// Set as RequestServices on the standalone HttpContext, so the view and its tag helpers
        /// can resolve services while rendering outside a real request.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<PDFService> _logger;
        /// <summary>
        /// ContentRootPath is the base folder for every folderName passed to the file helpers.
        /// </summary>
        private readonly IWebHostEnvironment _env;

        public PDFService(IRazorViewEngine razorViewEngine,
            ITempDataProvider tempDataProvider,
            IServiceProvider serviceProvider,
            IWebHostEnvironment webHostEnvironment,
            ILogger<PDFService> logger)
        {
            _razorViewEngine = razorViewEngine;
            _tempDataProvider = tempDataProvider;
            _serviceProvider = serviceProvider;
            _env = webHostEnvironment;
            _logger = logger;
        }
        /// <summary>
        /// Generate HTML string
        /// </summary>
        /// <returns>return html string</returns>
        public async Task<string> GenerateHTMLByView(string viewName, object model)
        {
            try
            {
                // Empty route data and an empty action descriptor give the view engine a context
                // without a real MVC request. This lets the method run from background code as
                // well as from controllers.
                var actionContext = new ActionContext(new DefaultHttpContext { RequestServices = _serviceProvider }, new RouteData(), new ActionDescriptor());
                using (var sw = new StringWriter())
                {
                    // viewName is appended to ~/Views/ unchanged, so it must include any subfolder
                    // and the extension. For example, "Mail/Ticket.cshtml" looks up
                    // "~/Views/Mail/Ticket.cshtml". Passing null as the executing path means the
                    // lookup does not depend on a calling page.
                    var viewResult = _razorViewEngine.GetView(null, $"~/Views/{viewName}", false);
                    if (viewResult.View == null)
                    {
                        // A failed lookup becomes an exception here, and the catch below logs it
                        // and rethrows it.
                        throw new ArgumentNullException($"{viewName} does not match any available view");
                    }
                    // The model goes to the view exactly as passed. Empty metadata and a fresh
                    // ModelState mean no validation state reaches the view.
                    var viewDictionary = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary())
                    {
                        Model = model
                    };
                    var viewContext = new ViewContext(
                        actionContext,
                        viewResult.View,
                        viewDictionary,
                        new TempDataDictionary(actionContext.HttpContext, _tempDataProvider),
                        sw,
                        new HtmlHelperOptions()
                    );
                    // The view writes into sw through the ViewContext, so the string can only be
                    // read after the render has completed.
                    await viewResult.View.RenderAsync(viewContext);
                    return sw.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF File Conversion Failed...", "GenerateHTMLByView");
                throw;
            }
        }
        /// <summary>
        /// Convert html to pdf byte [] array
        /// </summary>
        /// <param name="option">Page size, Orientation, Margin</param>
        /// <param name="header">Header html and settings</param>
        /// <param name="footer">Footer html and settings</param>
        /// <returns>Return one object in byte type array</returns>
        public async Task<byte[]> ConvertHtmlToByte(string htmlString, PdfOptions? option = null, PDFHeader? header = null, PDFFooter? footer = null)
        {
            try
            {
                // Every call uses the same lazily created converter instead of loading the native
                // library again.
                var converter = PdfConverterSingleton.Instance;

                // These defaults (A4, portrait, 300 DPI) apply when option is null. The
                // ObjectSettings placed here is removed again before conversion.
                var document = new HtmlToPdfDocument
                {
                    GlobalSettings =
                    {
                        PaperSize = PaperKind.A4,
                        Orientation = Orientation.Portrait,
                        DPI = 300,
                    },
                    Objects =
                    {
                        new ObjectSettings
                        {
                            HtmlContent = htmlString
                        }
                    }
                };

                // A supplied option replaces paper size and orientation, and it always sets all
                // four margins, even the ones left at their default.
                if (option != null)
                {
                    document.GlobalSettings.PaperSize = option.PdfPageSize;
                    document.GlobalSettings.Orientation = option.PdfPageOrientation;
                    document.GlobalSettings.Margins = new MarginSettings()
                    {
                        Top = option.MarginTop,
                        Bottom = option.MarginBottom,
                        Left = option.MarginLeft,
                        Right = option.MarginRight,
                    };
                }
                // This is the page object that is actually converted. It uses UTF-8, loads images,
                // prints backgrounds and turns off intelligent shrinking, so content keeps its
                // authored scale.
                var objectSettings = new ObjectSettings
                {
                    HtmlContent = htmlString,
                    WebSettings = { DefaultEncoding = "utf-8", UserStyleSheet = null, LoadImages = true, Background = true, EnableIntelligentShrinking = false },

                    FooterSettings = new FooterSettings(),
                    HeaderSettings = new HeaderSettings()
                };

                if (header != null)
                {
                    // Html is assigned to HtmlUrl, so the converter receives it as the location of
                    // the header page. If Setting is null, the font size is 12 and the spacing is
                    // 20, and the same defaults apply to each value that is missing on its own.
                    objectSettings.HeaderSettings = new HeaderSettings() { HtmlUrl = header.Html, FontSize = header.Setting?.FontSize ?? 12, Spacing = header.Setting?.Height ?? 20 };
                }

                if (footer != null)
                {
                    objectSettings.FooterSettings = new FooterSettings() { HtmlUrl = footer.Html, FontSize = footer.Setting?.FontSize ?? 12, Spacing = footer.Setting?.Height ?? 20 };
                }

                // Clearing before adding leaves exactly one page object. Without it, the
                // placeholder from the initializer would render the HTML a second time.
                document.Objects.Clear();
                document.Objects.Add(objectSettings);

                // The synchronized converter runs concurrent calls one after another and returns
                // the finished PDF as a byte array.
                return converter.Convert(document);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF File Conversion Failed...", "CreatePDFFromHTMLFile");
                throw;
            }
        }
        /// <summary>
        /// create HTML file
        /// </summary>
        /// <param name="folderName">folder location of HTML to create</param>
        /// <param name="filename">File name of HTML to create</param>
        /// <returns>Return one object in boolean type</returns>
        public async Task<bool> CreateHtmlFile(string htmlString, string folderName, string filename)
        {
            try
            {
                // CreateDirectory also creates any missing intermediate folders, so a nested
                // folderName such as "out/html" works.
                string rootPath = Path.Combine(_env.ContentRootPath, folderName);
                if (!Directory.Exists(rootPath))
                {
                    Directory.CreateDirectory(rootPath);
                }
                // WriteAllText replaces an existing file of the same name.
                File.WriteAllText(Path.Combine(rootPath, filename), htmlString);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF File Creation Failed...", "CreatePDFFile");
                throw;
            }
        }
        /// <summary>
        /// Create PDF file
        /// </summary>
        /// <param name="byteData">byte type data of pdf</param>
        /// <param name="folderName">folder location of pdf to create</param>
        /// <param name="filename">File name of pdf to create</param>
        /// <returns>Return one object in boolean type</returns>
        public async Task<bool> CreatePDFFile(byte[] byteData, string folderName, string filename)
        {
            try
            {
                string rootPath = Path.Combine(_env.ContentRootPath, folderName);
                if (!Directory.Exists(rootPath))
                {
                    Directory.CreateDirectory(rootPath);
                }

                // FileMode.Create truncates an existing file, so a repeated name overwrites the
                // earlier PDF instead of appending to it.
                using (var fs = new FileStream(Path.Combine(rootPath, filename), FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteData, 0, byteData.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF File Creation Failed...", "CreatePDFFile");
                throw;
            }
        }
        /// <summary>
        /// Delete PDF File
        /// </summary>
        public async Task<bool> DeletePDFFile(string folderName, string filename)
        {
            try
            {
                string rootPath = Path.Combine(_env.ContentRootPath, folderName);
                // If the folder is missing, nothing is deleted and the method still returns true.
                if (Directory.Exists(rootPath))
                {
                    // File.Delete does not throw when the file itself is missing, so deleting
                    // twice succeeds.
                    File.Delete(rootPath + "/" + filename);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF File Deletion Failed...", "DeletePDFFile");
                throw;
            }
        }
        public async Task<string> GeneratePDFByDoc(string docPath, Dictionary<string, string>? parameters = null, Dictionary<string, byte[]>? images = null, List<TableData>? tableDatas = null, string? additionalCss = null)
        {
            try
            {
                // ConvertDocToHtml has already replaced the merge fields. The loop below also
                // replaces keys that appear as plain text in the rendered HTML.
                var htmlContent = await ConvertDocToHtml(docPath, parameters, images, tableDatas, additionalCss);

                //replace parameter with content data in html content
                if (parameters != null)
                {
                    foreach (var item in parameters)
                    {
                        // The replace is ordinal and case-sensitive, and it runs in dictionary
                        // order. If one key contains another, such as "Name" and "FullName", the
                        // earlier replacement can change text the later key would have matched.
                        htmlContent = htmlContent.Replace(item.Key, item.Value);
                    }
                }
                return htmlContent;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF Conversion Failed...", "GeneratePDFByDoc");
                throw;
            }
        }

        /// <summary>
        /// Generate pdf by doc file
        /// </summary>
        /// <param name="docStream">saved or uploaded doc file stream</param>
        /// <param name="parameters">parameters</param>
        public async Task<string> GeneratePDFByDoc(MemoryStream docStream, Dictionary<string, string>? parameters = null, Dictionary<string, byte[]>? images = null, List<TableData>? tableDatas = null, string? additionalCss = null)
        {
            try
            {
                // Works like the path overload, but the caller's stream is edited in place and
                // afterwards holds the merged document.
                var htmlContent = await ConvertDocToHtml(docStream, parameters, images, tableDatas, additionalCss);

                //replace parameter with content data in html content
                if (parameters != null)
                {
                    foreach (var item in parameters)
                    {
                        htmlContent = htmlContent.Replace(item.Key, item.Value);
                    }
                }
                return htmlContent;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF Conversion Failed...", "GeneratePDFByDoc");
                throw;
            }
        }

        public async Task<string> GeneratePDFByDoc(PDFConversion data)
        {
            try
            {
                // This overload only fills merge fields, tables and images. It skips the
                // plain-text key replacement that the other two overloads perform.
                return await ConvertDocToHtml(data.DocPath, data.Parameters, data.Images, data.TableDatas, data.AdditionalCss);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{MethodName}: PDF Conversion Failed...", "GeneratePDFByDoc");
                throw;
            }
        }

        /// <summary>
        /// The private constructor and the static Lazy together give one SynchronizedConverter per
        /// process. The default Lazy mode runs the factory once, even when several threads ask for
        /// it first at the same time.
        /// </summary>
        public class PdfConverterSingleton
        {
            private static readonly Lazy<SynchronizedConverter> LazyConverter = new Lazy<SynchronizedConverter>(() =>
            {
                var tools = new PdfTools();
                return new SynchronizedConverter(tools);
            });
            /// <summary>
            /// The first read creates PdfTools and the converter, and every later read returns that
            /// same instance.
            /// </summary>
            public static SynchronizedConverter Instance => LazyConverter.Value;
            private PdfConverterSingleton() { }
        }

        /// <summary>
        /// Labels the data URI. Png, and any format not listed, are reported as "image/png".
        /// </summary>
        private static string GetMimeType(SKEncodedImageFormat format)
        {
            switch (format)
            {
                case SKEncodedImageFormat.Bmp:
                    return "image/bmp";
                case SKEncodedImageFormat.Gif:
                    return "image/gif";
                case SKEncodedImageFormat.Jpeg:
                    return "image/jpeg";
                case SKEncodedImageFormat.Png:
                    return "image/png";
                default:
                    return "image/png";
            }
        }

        /// <summary>
        /// Compares the text against every SKEncodedImageFormat name without regard to case, so
        /// "JPEG" or "jpeg" gives Jpeg.
        /// </summary>
        public static SKEncodedImageFormat ParseImageFormat(string format)
        {
            foreach (var name in Enum.GetNames(typeof(SKEncodedImageFormat)))
            {
                if (format.ToLower() == name.ToLower())
                {
                    var success = Enum.TryParse(name, out SKEncodedImageFormat val);
                    if (success)
                    {
                        return val;
                    }
                }
            }
            // Any text that matches no enum name ends up here, so callers must treat an unknown
            // subtype as an exception rather than a default.
            throw new FileFormatException($"ParseImageFormat({format}) error: SKEncodedImageFormat not found");
        }

        protected async Task<string> ConvertDocToHtml(string docPath, Dictionary<string, string>? parameters = null, Dictionary<string, byte[]>? images = null, List<TableData>? tableDatas = null, string? additionalCss = null)
        {
            // GetTempFileName creates an empty file. It is deleted first because File.Copy without
            // overwrite throws when the destination already exists.
            var temp = Path.GetTempFileName();
            if (File.Exists(temp))
            {
                try
                {
                    File.Delete(temp);
                }
                catch { }
            }

            try
            {
                // The template is copied and only the copy is opened for editing, so the file at
                // docPath is never modified.
                File.Copy(docPath, temp);
                // The first pass edits text and structure, then saves. The document is opened
                // again below, so image swaps and conversion see the saved result.
                using (var doc = WordprocessingDocument.Open(temp, true))
                {
                    //Get mergefield from target document
                    if (parameters != null)
                    {
                        var fieldCodes = doc.GetMergeFields().ToList();
                        foreach (var f in fieldCodes)
                        {
                            var key = f.GetMergeFieldTitle();
                            // A parameter whose value is null leaves its merge field untouched. A
                            // field with no matching key also stays as it is.
                            if (parameters.ContainsKey(key))
                            {
                                parameters.TryGetValue(key, out var val);
                                if (val != null)
                                {
                                    f.ReplaceWithText(val);
                                }
                            }
                        }
                    }

                    //Convert DataTable data to Table in document
                    if (tableDatas != null)
                    {
                        foreach (var table in tableDatas)
                        {
                            // Tables are inserted in list order, each with its Title and Rows.
                            doc.InsertTableStart(table.Title, table.Rows);
                        }
                    }
                    // Save is needed before disposal so the second open reads the merged content
                    // from the temp file.
                    doc.Save();
                }

                var htmlContent = "";
                using (var document = WordprocessingDocument.Open(temp, true))
                {
                    var title = "";

                    if (images != null)
                    {
                        // The list is taken before any parts are rewritten, so the loop does not
                        // walk a tree while it is changing.
                        var drawings = document.MainDocumentPart.Document.Descendants<Drawing>().ToList();

                        foreach (var drawing in drawings)
                        {
                            var drawingProperties = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault();
                            if (drawingProperties != null)
                            {
                                // A picture is matched by the Title in its drawing properties. For
                                // example, images["Logo"] replaces the picture whose title is
                                // "Logo"; untitled pictures are skipped.
                                if (!String.IsNullOrEmpty(drawingProperties.Title) && images.ContainsKey(drawingProperties.Title))
                                {
                                    var blips = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().ToList();
                                    foreach (var blip in blips)
                                    {
                                        // Each blip points to an image part by relationship id.
                                        // That part's content is what gets replaced, so every
                                        // drawing that shares the part shows the new bytes.
                                        var imagePart = document.MainDocumentPart.GetPartById(blip.Embed);

                                        images.TryGetValue(drawingProperties.Title, out var val);
                                        if (val != null)
                                        {
                                            // The new bytes replace the existing image part's
                                            // content, so the part keeps its original content type;
                                            // supplying a different format than the template image
                                            // can make the later decode fail.
                                            using (var writer = new BinaryWriter(imagePart.GetStream(FileMode.Create)))
                                            {
                                                writer.Write(val);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The page title comes from the dc:title core property, and it is an empty
                    // string when the part or the element is absent.
                    var part = document.CoreFilePropertiesPart;
                    if (part != null)
                    {
                        title = (string)part.GetXDocument().Descendants(DC.title).FirstOrDefault() ?? "";
                    }

                    // Convert the document to HTML
                    var settings = new WmlToHtmlConverterSettings
                    {
                        AdditionalCss = String.IsNullOrEmpty(additionalCss) ? "body { margin: 1cm auto; max-width: 20cm; padding: 0; }" : additionalCss,
                        PageTitle = title,
                        FabricateCssClasses = true,
                        CssClassPrefix = "pt-",
                        RestrictToSupportedLanguages = false,
                        RestrictToSupportedNumberingFormats = false,
                        ImageHandler = imageInfo =>
                        {
                            // The subtype after the slash picks the encoder. For example,
                            // "image/png" gives "png", which ParseImageFormat maps to Png.
                            var extension = imageInfo.ContentType.Split('/')[1].ToLower();

                            // TIFF, GIF and BMP are re-encoded as PNG, as Skia has no encoder for
                            // them; other subtypes must match an SKEncodedImageFormat name or
                            // ParseImageFormat throws. For example "image/jpeg" gives Jpeg, while
                            // "image/svg+xml" throws.
                            if (extension == "tiff" || extension == "gif" || extension == "bmp")
                            {
                                extension = "png";
                            }
                            else if (extension == "x-wmf")
                            {
                                // The x-wmf subtype is renamed to "wmf" before the enum lookup.
                                extension = "wmf";
                            }

                            // This call is outside the try below. A parse failure therefore leaves
                            // the handler, aborts ConvertToHtml, and reaches the caller through
                            // the outer catch.
                            var imageFormat = ParseImageFormat(extension);

                            var base64 = "";
                            var mimeType = "";
                            var source = "";
                            try
                            {
                                // Re-encodes the decoded bitmap at quality 100. Encode can return
                                // null, for example when Skia has no encoder for the format, and
                                // that case is handled below.
                                using (var image = imageInfo.SKBitmap.Encode(imageFormat, 100))
                                {
                                    if (image == null)
                                    {
                                        // A null return gives the converter no element for this
                                        // image, so the page continues without it.
                                        return null;
                                    }
                                    base64 = Convert.ToBase64String(image.ToArray());
                                    mimeType = GetMimeType(imageFormat);
                                    // Embedding the image as a data URI, such as
                                    // "data:image/png;base64,iVBOR…", keeps the HTML
                                    // self-contained, so the PDF converter needs no image files on
                                    // disk.
                                    source = "data:" + mimeType + ";base64," + base64;
                                }
                            }
                            catch (ExternalException)
                            {
                                // Only ExternalException is treated as a skipped image. Other
                                // exceptions thrown while encoding still end the conversion.
                                return null;
                            }
                            // The style attribute from the converter keeps the size set in Word.
                            // An alt attribute is added only when alt text exists, because a null
                            // content item is ignored by XElement.
                            return new XElement(Xhtml.img,
                                    new XAttribute(NoNamespace.src, source),
                                    imageInfo.ImgStyleAttribute,
                                    imageInfo.AltText != null ? new XAttribute(NoNamespace.alt, imageInfo.AltText) : null);
                        }
                    };

                    // The converter reads the document as it is now, so the image parts rewritten
                    // above appear in the output.
                    var html = WmlToHtmlConverter.ConvertToHtml(document, settings);


                    // Build the HTML document
                    var xDocument = new XDocument(
                        new XDocumentType("html", null, null, null),
                            html);

                    // DisableFormatting leaves out indentation, so no whitespace is added between
                    // inline elements. The output begins with the doctype, followed by the html
                    // element.
                    htmlContent = xDocument.ToString(SaveOptions.DisableFormatting);
                }
                return htmlContent;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                try
                {
                    // The temp copy is removed whether conversion succeeded or failed. A failed
                    // delete is ignored so it cannot hide the real result.
                    File.Delete(temp);
                }
                catch { }
            }
        }

        /// <summary>
        /// Mirrors the path-based overload, but works directly on the caller's MemoryStream instead
        /// of a temp copy, so no file cleanup is needed.
        /// </summary>
        protected async Task<string> ConvertDocToHtml(MemoryStream docStream, Dictionary<string, string>? parameters = null, Dictionary<string, byte[]>? images = null, List<TableData>? tableDatas = null, string? additionalCss = null)
        {
            try
            {
                // The caller may hand over a stream positioned at its end after writing, so the
                // read starts from the beginning.
                docStream.Seek(0, SeekOrigin.Begin);
                using (var doc = WordprocessingDocument.Open(docStream, true))
                {
                    //Get mergefield from target document
                    if (parameters != null)
                    {
                        var fieldCodes = doc.GetMergeFields().ToList();
                        foreach (var f in fieldCodes)
                        {
                            var key = f.GetMergeFieldTitle();
                            if (parameters.ContainsKey(key))
                            {
                                parameters.TryGetValue(key, out var val);
                                if (val != null)
                                {
                                    f.ReplaceWithText(val);
                                }
                            }
                        }
                    }

                    //Convert DataTable data to Table in document
                    if (tableDatas != null)
                    {
                        foreach (var table in tableDatas)
                        {
                            doc.InsertTableStart(table.Title, table.Rows);
                        }
                    }
                    // Save writes the merged package back into docStream, which the second open
                    // then reads.
                    doc.Save();
                }

                var htmlContent = "";
                // Saving and disposing leave the position away from the start, so it is reset
                // before the package is opened again.
                docStream.Seek(0, SeekOrigin.Begin);
                using (WordprocessingDocument document = WordprocessingDocument.Open(docStream, true))
                {
                    var title = "";

                    if (images != null)
                    {
                        var drawings = document.MainDocumentPart.Document.Descendants<Drawing>().ToList();

                        foreach (var drawing in drawings)
                        {
                            var drawingProperties = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault();
                            if (drawingProperties != null)
                            {
                                if (!String.IsNullOrEmpty(drawingProperties.Title) && images.ContainsKey(drawingProperties.Title))
                                {
                                    var blips = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().ToList();
                                    foreach (var blip in blips)
                                    {
                                        // As in the path overload, the whole image part is
                                        // replaced, so the new bytes should be in the same format
                                        // as the template picture.
                                        var imagePart = document.MainDocumentPart.GetPartById(blip.Embed);

                                        images.TryGetValue(drawingProperties.Title, out var val);
                                        if (val != null)
                                        {
                                            using (var writer = new BinaryWriter(imagePart.GetStream(FileMode.Create)))
                                            {
                                                writer.Write(val);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    var part = document.CoreFilePropertiesPart;
                    if (part != null)
                    {
                        // The title falls back to an empty string, so PageTitle is never null.
                        title = (string)part.GetXDocument().Descendants(DC.title).FirstOrDefault() ?? "";
                    }

                    // Convert the document to HTML
                    var settings = new WmlToHtmlConverterSettings
                    {
                        AdditionalCss = String.IsNullOrEmpty(additionalCss) ? "body { margin: 1cm auto; max-width: 20cm; padding: 0; }" : additionalCss,
                        PageTitle = title,
                        FabricateCssClasses = true,
                        CssClassPrefix = "pt-",
                        RestrictToSupportedLanguages = false,
                        RestrictToSupportedNumberingFormats = false,
                        ImageHandler = imageInfo =>
                        {
                            // Only the part after the slash is used. For example, "image/jpeg"
                            // becomes "jpeg" and parses to Jpeg.
                            var extension = imageInfo.ContentType.Split('/')[1].ToLower();

                            // TIFF, GIF and BMP are mapped to png here, matching the path-based
                            // overload.
                            if (extension == "tiff" || extension == "gif" || extension == "bmp")
                            {
                                extension = "png";
                            }
                            else if (extension == "x-wmf")
                            {
                                extension = "wmf";
                            }

                            // An unmatched subtype throws here, outside the try block, and stops
                            // the whole conversion.
                            var imageFormat = ParseImageFormat(extension);

                            var base64 = "";
                            var mimeType = "";
                            var source = "";
                            try
                            {
                                using (var image = imageInfo.SKBitmap.Encode(imageFormat, 100))
                                {
                                    if (image == null)
                                    {
                                        return null;
                                    }
                                    base64 = Convert.ToBase64String(image.ToArray());
                                    mimeType = GetMimeType(imageFormat);
                                    source = "data:" + mimeType + ";base64," + base64;
                                }
                            }
                            catch (ExternalException)
                            {
                                // An ExternalException while encoding drops only this image, and
                                // the rest of the document is still converted.
                                return null;
                            }
                            return new XElement(Xhtml.img,
                                    new XAttribute(NoNamespace.src, source),
                                    imageInfo.ImgStyleAttribute,
                                    imageInfo.AltText != null ? new XAttribute(NoNamespace.alt, imageInfo.AltText) : null);
                        }
                    };

                    // Conversion reads the package after the image swaps, so the replaced pictures
                    // are the ones embedded in the HTML.
                    var html = WmlToHtmlConverter.ConvertToHtml(document, settings);


                    // Build the HTML document
                    var xDocument = new XDocument(
                        new XDocumentType("html", null, null, null),
                            html);

                    // Produces the same unindented, doctype-prefixed HTML string as the path-based
                    // overload.
                    htmlContent = xDocument.ToString(SaveOptions.DisableFormatting);
                }
                return htmlContent;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
