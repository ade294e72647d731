/*
 * Drives PDFService end to end. A Razor view is rendered to HTML inside a test web host, HTML is
 * turned into PDF bytes through wkhtmltopdf, DOCX templates are filled and turned into HTML, and
 * files are written under a content root. Most tests build the service with null collaborators and
 * a stub IWebHostEnvironment whose content root is a per-instance temporary folder, deleted in
 * Dispose. PDF output is checked by running the pdftotext command and searching its text or
 * bounding-box output. Templates are built in memory by Docx, with a merge field, a repeating
 * table region and an embedded picture.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EvreTix.Core.Common.PDFEngine;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using WkHtmlToPdfDotNet;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace EvreTix.Core.Common.Tests;

/// <summary>
/// PDFService: Razor view to HTML (example host), HTML to PDF (Debian's wkhtmltopdf), DOCX templates to HTML, files.
/// </summary>
public class PDFTests : IClassFixture<WebApplicationFactory<Program>>, IDisposable
{
    /// <summary>
    /// Shared by every test in the class through the xUnit class fixture, so the test host starts
    /// once.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, created only by
    /// the tests that need it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pdftests-" + Guid.NewGuid().ToString("N"));

    public PDFTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Runs after each test; the Exists check covers tests that never created the folder.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// Null for the first three arguments is enough for the conversion and file calls below; view
    /// rendering instead uses the service registered in the host.
    /// </summary>
    private PDFService Service() => new(null, null, null, new Env { ContentRootPath = _root }, NullLogger<PDFService>.Instance);

    [Fact]
    public async Task GenerateHTMLByView_RendersTheModel_ReportReturnsItAsPdf()
    {
        using var scope = _factory.Services.CreateScope();
        // Resolved from a host scope, so the view is found and rendered with the host's services.
        var html = await scope.ServiceProvider.GetRequiredService<IPDFService>()
            .GenerateHTMLByView("Report.cshtml", new Dictionary<string, string> { { "Customer", "Ada Lovelace" } });
        // The host's /report endpoint renders the view with the query value and returns PDF bytes.
        var pdf = await _factory.CreateClient().GetByteArrayAsync("/report?customer=Grace%20Hopper");

        Assert.Contains("<p>Customer: Ada Lovelace</p>", html);
        Assert.Contains("Customer: Grace Hopper", Text(pdf));
    }

    [Fact]
    public async Task ConvertHtmlToByte_DefaultsToA4Portrait_OptionsSetSizeOrientationAndMargins()
    {
        var html = "<html><body><p>Plain content</p></body></html>";

        var plain = await Service().ConvertHtmlToByte(html);
        var set = await Service().ConvertHtmlToByte(html, new PdfOptions { PdfPageSize = PaperKind.Letter, PdfPageOrientation = Orientation.Landscape, MarginLeft = 60 });

        Assert.Contains("Plain content", Text(plain));
        // The default page is A4 portrait, 595 by 842 points in the -bbox output.
        Assert.Contains("<page width=\"595.000000\" height=\"842.000000\">", Text(plain, "-bbox"));
        var box = Text(set, "-bbox");
        // Letter is 8.5 by 11 inches; landscape at 72 points per inch gives 792 by 612.
        Assert.Contains("<page width=\"792.000000\" height=\"612.000000\">", box);
        // The text starts 60 mm (170 pt) in rather than at the default 10 mm.
        var xMin = double.Parse(box.Split("xMin=\"")[1].Split('"')[0], System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(xMin, 165, 190);
    }

    [Fact]
    public async Task ConvertHtmlToByte_PutsHeaderBeforeAndFooterAfterTheContent()
    {
        // The header and footer are given as paths to HTML files, so the files must exist first.
        Directory.CreateDirectory(_root);
        var header = Path.Combine(_root, "header.html");
        var footer = Path.Combine(_root, "footer.html");
        File.WriteAllText(header, "<html><body><b>Top line</b></body></html>");
        // The footer file is a bare fragment without html or body tags.
        File.WriteAllText(footer, "<i>Bottom line</i>");

        var pdf = await Service().ConvertHtmlToByte("<html><body><p>Middle line</p></body></html>", null,
            new PDFHeader { Html = header }, new PDFFooter { Html = footer, Setting = new PDFFooterSetting { FontSize = 8 } });

        var text = Text(pdf);
        // The first check catches a missing header, whose IndexOf of -1 would otherwise pass the
        // ordering checks; the text is the failure message so a failure shows the whole page.
        Assert.True(text.IndexOf("Top line") >= 0 && text.IndexOf("Top line") < text.IndexOf("Middle line") && text.IndexOf("Middle line") < text.IndexOf("Bottom line"), text);
    }

    [Fact]
    public async Task GeneratePDFByDoc_FromPath_FillsFieldsRepeatsRowsSwapsTheImage_TemplateUnchanged()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "template.docx");
        // The template embeds a red picture, and the fill replaces it with a blue one keyed by the
        // drawing name "Logo".
        File.WriteAllBytes(path, Docx(Png(SKColors.Red), ImagePartType.Png));
        // Hashing the template before the fill lets the test prove the file on disk is left
        // unchanged.
        var before = SHA256.HashData(File.ReadAllBytes(path));

        var html = await Service().GeneratePDFByDoc(path, new Dictionary<string, string> { { "CustomerName", "Alice" } },
            new Dictionary<string, byte[]> { { "Logo", Png(SKColors.Blue) } },
            new List<TableData> { new TableData { Title = "Items", Rows = new[] { "Apple", "Banana", "Cherry" }.Select(n => new Dictionary<string, string> { { "ItemName", n } }).ToList() } });

        Assert.Contains("Dear Alice, welcome.", html);
        // No «Name» placeholder text may remain in the output.
        Assert.DoesNotContain("«", html);
        // The package's Title property becomes the HTML title.
        Assert.Contains("<title>Invoice</title>", html);
        // Each dictionary in Rows yields one table row, in order, and the start and end markers
        // are gone.
        Assert.Contains("<td><p>Apple</p></td></tr><tr><td><p>Banana</p></td></tr><tr><td><p>Cherry</p></td>", html);
        var src = html.Split("src=\"data:image/png;base64,")[1].Split('"')[0];
        using (var image = SKBitmap.Decode(Convert.FromBase64String(src)))
        {
            // A blue top-left pixel shows the output carries the replacement rather than the red
            // original.
            Assert.Equal(SKColors.Blue, image.GetPixel(0, 0));
        }
        Assert.Equal(before, SHA256.HashData(File.ReadAllBytes(path)));
    }

    [Fact]
    public async Task GeneratePDFByDoc_FromStreamAndFromConversion_FillFieldsKeepingTheTextAfter()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "conversion.docx");
        File.WriteAllBytes(path, Docx(Png(SKColors.Red), ImagePartType.Png));
        var parameters = new Dictionary<string, string> { { "CustomerName", "Bob" } };

        var fromStream = await Service().GeneratePDFByDoc(Stream(File.ReadAllBytes(path)), parameters);
        // PDFConversion bundles the path, parameters and extra CSS, and that CSS appears in the
        // HTML.
        var fromConversion = await Service().GeneratePDFByDoc(new PDFConversion { DocPath = path, Parameters = parameters, AdditionalCss = "p { color: green; }" });

        Assert.Contains("Dear Bob, welcome.", fromStream);
        Assert.Contains("Dear Bob, welcome.", fromConversion);
        Assert.Contains("p { color: green; }", fromConversion);
        Assert.Contains("src=\"data:image/png;base64,", fromConversion);
    }

    [Fact]
    public async Task GeneratePDFByDoc_GifPicture_ComesOutAsPng()
    {
        // A one-pixel red GIF; Skia reads GIF but can't write it.
        var gif = Convert.FromBase64String("R0lGODlhAQABAIAAAP8AAAAAACwAAAAAAQABAAACAkQBADs=");

        // No parameters are passed, so only the picture handling is exercised.
        var html = await Service().GeneratePDFByDoc(Stream(Docx(gif, ImagePartType.Gif)));

        // The data URI is PNG although the embedded part is GIF.
        var src = html.Split("src=\"data:image/png;base64,")[1].Split('"')[0];
        using var image = SKBitmap.Decode(Convert.FromBase64String(src));
        Assert.Equal(SKColors.Red, image.GetPixel(0, 0));
    }

    [Fact]
    public async Task GeneratePDFByDoc_PictureSkiaCannotEncodeTo_ThrowsFileFormatException()
    {
        var svg = System.Text.Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1\" height=\"1\"/>");

        // An SVG picture part ends in FileFormatException instead of an image in the output.
        await Assert.ThrowsAsync<FileFormatException>(() => Service().GeneratePDFByDoc(Stream(Docx(svg, ImagePartType.Svg))));
    }

    [Fact]
    public async Task CreateFiles_UnderTheContentRoot_PdfOverwrites_DeleteToleratesMissing()
    {
        var service = Service();

        // Folders under the content root are created as needed, since "out" does not exist
        // beforehand.
        Assert.True(await service.CreateHtmlFile("<p>saved</p>", "out", "page.html"));
        Assert.True(await service.CreatePDFFile(new byte[] { 1, 2, 3, 4 }, "out", "doc.pdf"));
        // Writing doc.pdf again replaces the four bytes with one.
        Assert.True(await service.CreatePDFFile(new byte[] { 9 }, "out", "doc.pdf"));

        Assert.Equal("<p>saved</p>", File.ReadAllText(Path.Combine(_root, "out", "page.html")));
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(_root, "out", "doc.pdf")));
        Assert.True(await service.DeletePDFFile("out", "doc.pdf"));
        Assert.False(File.Exists(Path.Combine(_root, "out", "doc.pdf")));
        // Deleting a file that is already gone still returns true, as does deleting from a folder
        // that doesn't exist.
        Assert.True(await service.DeletePDFFile("out", "doc.pdf"));
        Assert.True(await service.DeletePDFFile("missing", "doc.pdf"));
    }

    /// <summary>
    /// Writes the PDF to a temporary file and runs pdftotext on it; "-" sends the text to standard
    /// output, "-q" silences messages and "-bbox" gives HTML with page sizes and word boxes in
    /// points.
    /// </summary>
    private static string Text(byte[] pdf, string option = "-q")
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        using var process = Process.Start(new ProcessStartInfo("pdftotext") { ArgumentList = { option, file, "-" }, RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd();
        // Reading all output before waiting keeps the child from blocking on a full pipe.
        process.WaitForExit();
        File.Delete(file);
        return output;
    }

    /// <summary>
    /// The stream is returned with its position at the end of the written bytes.
    /// </summary>
    private static MemoryStream Stream(byte[] docx)
    {
        var stream = new MemoryStream();
        stream.Write(docx);
        return stream;
    }

    /// <summary>
    /// A 4 by 4 bitmap filled with one colour and encoded as PNG.
    /// </summary>
    private static byte[] Png(SKColor color)
    {
        using var bitmap = new SKBitmap(4, 4);
        bitmap.Erase(color);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    // A merge field the way Word writes it: begin, instruction, separate, one «Name» result run, end.
    private static IEnumerable<Run> Field(string name) => new[]
    {
        new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
        new Run(new FieldCode($" MERGEFIELD  {name}  \\* MERGEFORMAT ") { Space = SpaceProcessingModeValues.Preserve }),
        new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
        new Run(new Text($"«{name}»")),
        new Run(new FieldChar { FieldCharType = FieldCharValues.End })
    };

    /// <summary>
    /// Builds a DOCX in memory with the title "Invoice", a greeting paragraph holding the
    /// CustomerName field, a two-row table and an inline picture of the given type named "Logo".
    /// </summary>
    private static byte[] Docx(byte[] picture, PartTypeInfo pictureType)
    {
        var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            doc.PackageProperties.Title = "Invoice";
            var main = doc.AddMainDocumentPart();
            var image = main.AddImagePart(pictureType);
            image.FeedData(new MemoryStream(picture));
            // 914400 EMU is one inch, so the picture is shown one inch square.
            var drawing = new Drawing(new DW.Inline(
                new DW.Extent { Cx = 914400, Cy = 914400 },
                new DW.DocProperties { Id = 1U, Name = "Logo", Title = "Logo", Description = "logo" },
                new A.Graphic(new A.GraphicData(new PIC.Picture(
                    new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "logo" }, new PIC.NonVisualPictureDrawingProperties()),
                    new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(image) }, new A.Stretch(new A.FillRectangle())),
                    new PIC.ShapeProperties())) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
            main.Document = new Document(new Body(
                new Paragraph(new OpenXmlElement[] { new Run(new Text("Dear ") { Space = SpaceProcessingModeValues.Preserve }) }
                    .Concat(Field("CustomerName")).Append(new Run(new Text(", welcome.")))),
                // The heading row also holds a page-number field, which is no merge field.
                new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("Item")), new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                        new Run(new FieldCode(" PAGE \\* MERGEFORMAT ")), new Run(new FieldChar { FieldCharType = FieldCharValues.End })))),
                    new TableRow(new TableCell(new Paragraph(Field("TableStart:Items").Concat(Field("ItemName")).Concat(Field("TableEnd:Items")))))),
                new Paragraph(new Run(drawing))));
        }
        // The stream is read after the using block because the package is written out only when
        // the document is disposed.
        return stream.ToArray();
    }

    /// <summary>
    /// Minimal environment stub; only ContentRootPath is set by these tests.
    /// </summary>
    private class Env : IWebHostEnvironment
    {
        public string WebRootPath { get; set; }
        public IFileProvider WebRootFileProvider { get; set; }
        public string ApplicationName { get; set; }
        public IFileProvider ContentRootFileProvider { get; set; }
        public string ContentRootPath { get; set; }
        public string EnvironmentName { get; set; }
    }
}
