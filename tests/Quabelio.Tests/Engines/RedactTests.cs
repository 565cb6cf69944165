/*
 * Checks redaction from search to output. RedactFinder.FindAsync finds an email address, and the
 * test tags the found box with a ground name and code taken from RedactGround.Common.
 * RedactJob.RunAsync then redacts it. The result is checked in four ways: the redacted page is
 * reduced to one image with no text; the untouched page keeps its words; the box area renders
 * dark; and the log files and schedule row exist.
 */
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Redact;
using UglyToad.PdfPig;

namespace Quabelio.Tests.Engines;

public class RedactTests
{
    [Fact]
    public async Task An_address_found_and_boxed_becomes_black_on_a_picture_of_its_page()
    {
        var folder = TestFiles.Folder();
        var source = TestFiles.TextPdf(Path.Combine(folder, "Letter.pdf"), "Write to john@example.com about the claim", "Second page stays as text");

        var search = await RedactFinder.FindAsync(source, new RedactOptions { Patterns = RedactPatterns.EmailAddresses }, cancellationToken: TestContext.Current.CancellationToken);
        var found = Assert.Single(search.Found);
        Assert.Equal("john@example.com", found.Found);
        var ground = RedactGround.Common.Single(item => item.Code == "PI");
        // The found record is copied with `with`, so only Ground and Code change and its page and
        // position stay as found.
        var options = new RedactOptions { Drawn = [found with { Ground = ground.Name, Code = ground.Code }] };

        var result = await RedactJob.RunAsync(source, Path.Combine(folder, "out"), options, cancellationToken: TestContext.Current.CancellationToken);

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.Equal("Letter (redacted).pdf", Path.GetFileName(result.Path));
        // Only the page holding a box is listed as redacted.
        Assert.Equal([1], result.PagesRedacted);
        using (var copy = PdfDocument.Open(result.Path))
        {
            var first = copy.GetPage(1);
            Assert.DoesNotContain("example", first.Text);
            // The redacted page is now a single picture, which is why its words can no longer be
            // extracted.
            Assert.Single(first.GetImages());
            Assert.Equal("Second page stays as text", string.Join(" ", copy.GetPage(2).GetWords().Select(word => word.Text)));
        }
        // Renders page index 0 at scale 1, so one pixel stands for one point and the box
        // coordinates can be used directly.
        var drawn = PdfRenderer.Render(File.ReadAllBytes(result.Path), [0], 1)[0];
        // x is 4 points inside the box's left edge. y is the box's vertical middle, flipped
        // because PDF y counts up from the bottom while bitmap rows count down from the top.
        var (x, y) = ((int)found.Left + 4, (int)(drawn.Height - (found.Bottom + found.Top) / 2));
        // Each pixel is 4 bytes, so the offset is row × stride + x × 4. A first byte under 60
        // means the spot is dark.
        Assert.True(drawn.Pixels[y * drawn.Stride + x * 4] < 60);
        Assert.True(File.Exists(result.LogPath));
        var row = Assert.Single(RedactSchedule.Rows(source, result.Boxes, options));
        Assert.Equal(("Personal information", "PI", 1), (row.Ground, row.Box.Code, row.Box.Page));
        Assert.True(File.Exists(result.LogWorkbookPath));
    }
}
