/*
 * Checks that ShrinkJob makes photo-heavy PDFs smaller, or splits them under a size limit, without
 * losing pages or text. PhotoPdf makes pages that each hold a large grainy JPEG and one line of
 * text. Text joins the text of every page with "|", so comparing those strings confirms that page
 * count, order and words all survived.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Shrink;

namespace Quabelio.Tests.Engines;

public class ShrinkTests
{
    /// <summary>A PDF with a photograph-like picture (soft colours and grain) stored at high resolution on each page.</summary>
    static string PhotoPdf(string path, int pages, int width, int height)
    {
        PdfFonts.EnsureConfigured();
        using var document = new PdfDocument();
        // A fixed seed gives the same grain on every run, so file sizes and limits are repeatable.
        var random = new Random(7);
        for (var number = 1; number <= pages; number++)
        {
            var samples = new byte[width * height * 3];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    for (var channel = 0; channel < 3; channel++)
                        samples[(y * width + x) * 3 + channel] = (byte)Math.Clamp(60 + 120 * x / width + 40 * channel * y / height + random.Next(-12, 13), 0, 255);
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            using var photo = XImage.FromStream(new MemoryStream(JpegWriter.Encode(samples, width, height, 3, 97)));
            // Drawn 288 points wide, with height kept in proportion. A 2400 by 1600 picture fills
            // 288 by 192 points, so its pixels far outnumber what the page shows.
            graphics.DrawImage(photo, 72, 150, 288, 288.0 * height / width);
            graphics.DrawString($"Photograph {number}", PdfFonts.Make("Arial", 14, XFontStyleEx.Regular), XBrushes.Black, 72, 100);
        }
        document.Save(path);
        return path;
    }

    static string Text(string path) => string.Join("|", UglyToad.PdfPig.PdfDocument.Open(path).GetPages().Select(page => page.Text));

    [Fact]
    public void A_pdf_with_a_large_photograph_gives_a_smaller_copy_with_the_same_pages_and_text()
    {
        var folder = TestFiles.Folder();
        var source = PhotoPdf(Path.Combine(folder, "photo.pdf"), 1, 2400, 1600);

        var result = ShrinkJob.Run(source, Path.Combine(folder, "out"), new ShrinkOptions());

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.Equal(1, result.PicturesMade);
        var copy = Assert.Single(result.Paths);
        // The copy must come in under a quarter of the source's size, not merely smaller.
        Assert.True(new FileInfo(copy).Length < new FileInfo(source).Length / 4);
        Assert.Equal(Text(source), Text(copy));
    }

    [Fact]
    public void With_a_size_limit_under_its_size_it_comes_back_in_parts_each_under_the_limit()
    {
        var folder = TestFiles.Folder();
        var source = PhotoPdf(Path.Combine(folder, "album.pdf"), 3, 900, 600);
        // The limit is 60% of the source's size in bytes, so the whole file cannot fit in one
        // part.
        var limit = new FileInfo(source).Length * 0.6;

        var result = ShrinkJob.Run(source, Path.Combine(folder, "out"),
            new ShrinkOptions { KeepPictures = true, SplitMegabytes = limit / 1_048_576 });

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.True(result.Paths.Count >= 2);
        Assert.All(result.Paths, path => Assert.True(new FileInfo(path).Length <= limit));
        // The parts' text, joined in order, must equal the source's, so no page is lost or
        // reordered across parts.
        Assert.Equal(Text(source), string.Join("|", result.Paths.Select(Text)));
    }
}
