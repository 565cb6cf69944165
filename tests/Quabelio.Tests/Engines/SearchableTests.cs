/*
 * Checks text recognition on scanned pages and pictures. HelloWorld draws "Hello world" on a PDF
 * page and renders it to a PNG at 300 dpi. Scan wraps that PNG in a one-page PDF sized so it stays
 * at 300 dpi. SearchablePdf.MakeAsync and MakeFromPictureAsync then run a WindowsOcrEngine over
 * the result, and PdfPig reads the words back. The tests need the recognition helper beside the
 * test binaries, and the last one reads the error for a language that is not installed.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pdf;

namespace Quabelio.Tests.Engines;

public class SearchableTests
{
    /// <summary>A PNG of the words "Hello world", drawn at 300 dpi.</summary>
    private static byte[] HelloWorld()
    {
        PdfFonts.EnsureConfigured();
        using var document = new PdfDocument();
        var page = document.AddPage();
        // A 300 by 100 point page, just large enough for the one line drawn on it.
        page.Width = XUnit.FromPoint(300);
        page.Height = XUnit.FromPoint(100);
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            // Fills the page white first so the rendered picture has a plain background behind the
            // black text.
            graphics.DrawRectangle(XBrushes.White, 0, 0, 300, 100);
            graphics.DrawString("Hello world", PdfFonts.Make("Arial", 36, XFontStyleEx.Regular), XBrushes.Black, 30, 62);
        }
        using var stream = new MemoryStream();
        document.Save(stream);
        // A scale of 300/72 turns points into 300 dpi pixels, so the 300 point width becomes 1250
        // pixels.
        return PngWriter.Encode(PdfRenderer.Render(stream.ToArray(), [0], 300 / 72d)[0]);
    }

    /// <summary>A one-page PDF holding only the picture, at 300 dpi.</summary>
    private static string Scan(string folder, byte[] png)
    {
        using var image = XImage.FromStream(new MemoryStream(png));
        using var document = new PdfDocument();
        var page = document.AddPage();
        // Dividing pixels by 300 and multiplying by 72 turns them back into points; for example,
        // 1250 pixels gives 300 points. The picture therefore fills the page at exactly 300 dpi.
        page.Width = XUnit.FromPoint(image.PixelWidth * 72 / 300d);
        page.Height = XUnit.FromPoint(image.PixelHeight * 72 / 300d);
        using (var graphics = XGraphics.FromPdfPage(page))
            graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        var path = Path.Combine(folder, "scan.pdf");
        document.Save(path);
        return path;
    }

    /// <summary>
    /// Fails with a clear message when FindHelper finds nothing, instead of failing later inside
    /// the engine.
    /// </summary>
    private static WindowsOcrEngine Engine() => new(WindowsOcrEngine.FindHelper() ?? throw new InvalidOperationException("The text-recognition helper is not beside the tests."));

    private static string Words(string pdf)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return string.Join(" ", document.GetPage(1).GetWords().Select(word => word.Text));
    }

    [Fact]
    public async Task A_scanned_page_gets_an_invisible_layer_of_its_words()
    {
        var folder = TestFiles.Folder("ocr");
        var scan = Scan(folder, HelloWorld());
        var output = Path.Combine(folder, "out");

        var result = await SearchablePdf.MakeAsync(scan, output, Engine(), cancellationToken: TestContext.Current.CancellationToken);

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.Equal(Path.Combine(output, "scan (searchable).pdf"), result.Path);
        // Page 1 yields two recognised words, "Hello" and "world".
        Assert.Equal(new Dictionary<int, int> { [1] = 2 }, result.WordsByPage);
        Assert.Contains("Hello world", Words(result.Path!));
        using var before = UglyToad.PdfPig.PdfDocument.Open(scan);
        using var after = UglyToad.PdfPig.PdfDocument.Open(result.Path!);
        // The picture's raw bytes must match before and after, so the engine adds a text layer
        // without touching the scan.
        Assert.Equal(before.GetPage(1).GetImages().Single().RawBytes.ToArray(), after.GetPage(1).GetImages().Single().RawBytes.ToArray());
    }

    [Fact]
    public async Task A_PDF_that_has_text_already_is_left_alone()
    {
        var folder = TestFiles.Folder("ocr");
        var pdf = TestFiles.TextPdf(Path.Combine(folder, "typed.pdf"), "This page was typed and already has its words.");
        var output = Path.Combine(folder, "out");

        var result = await SearchablePdf.MakeAsync(pdf, output, Engine(), cancellationToken: TestContext.Current.CancellationToken);

        // A page that already has text needs no recognition. It is listed in HadText, and no
        // output folder is made.
        Assert.True(result.NothingToDo);
        Assert.Equal([1], result.HadText);
        Assert.False(Directory.Exists(output));
    }

    [Fact]
    public async Task A_picture_is_made_into_a_searchable_PDF()
    {
        var folder = TestFiles.Folder("ocr");
        var picture = Path.Combine(folder, "note.png");
        File.WriteAllBytes(picture, HelloWorld());

        var result = await SearchablePdf.MakeFromPictureAsync(picture, folder, Engine(), cancellationToken: TestContext.Current.CancellationToken);

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.Equal(Path.Combine(folder, "note (searchable).pdf"), result.Path);
        Assert.Contains("Hello world", Words(result.Path!));
    }

    [Fact]
    public async Task Reading_in_a_language_that_is_not_installed_says_so()
    {
        var folder = TestFiles.Folder("ocr");
        var picture = Path.Combine(folder, "note.png");
        File.WriteAllBytes(picture, HelloWorld());

        // The helper is taken as found here, since only the language lookup is under test.
        var batch = await new WindowsOcrEngine(WindowsOcrEngine.FindHelper()!) { Language = "xx-YY" }
            .ReadAsync([picture], TestContext.Current.CancellationToken);

        Assert.StartsWith("Text recognition for “xx-YY” is not installed", batch.Problem);
        // A failed language lookup gives a problem message and no pages at all.
        Assert.Empty(batch.Pages);
    }
}
