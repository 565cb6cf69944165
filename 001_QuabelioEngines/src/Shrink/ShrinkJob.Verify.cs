using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;

namespace Quabelio.Engines.Shrink;

public static partial class ShrinkJob
{
    /// <summary>Opens the original and the copy and checks, page by page, that the pictures
    /// are all that changed: the same number of pages, the same words on each, and each page,
    /// drawn again at half size, looking the same as it did before. What differs is added to
    /// the failures; the original is never touched.</summary>
    private static void Verify(
        byte[] original,
        string copy,
        List<string> checks,
        List<string> failures,
        CancellationToken cancellationToken)
    {
        using var before = PdfDocument.Open(original);
        using var after = PdfDocument.Open(copy);

        if (before.NumberOfPages != after.NumberOfPages)
        {
            failures.Add($"The copy has {after.NumberOfPages} pages; the original has {before.NumberOfPages}.");
            // With a different number of pages, no page can be compared with its counterpart, so
            // nothing else is checked.
            return;
        }

        // The words, in PdfPig's reading order.
        var changed = new List<int>();
        for (var page = 1; page <= before.NumberOfPages; page++)
        {
            // Text is compared exactly; any change in order or spacing counts as a change.
            if (before.GetPage(page).Text != after.GetPage(page).Text) changed.Add(page);
        }
        if (changed.Count == 0)
            checks.Add($"{before.NumberOfPages.ToString(Culture)} pages, each with exactly the words it had.");
        else
            failures.Add($"The words changed on page {string.Join(", ", changed.Take(10))}.");

        // Every page drawn again at half size and compared with the original's drawing.
        using var beforeDocument = PdfRenderer.Open(original);
        using var afterDocument = PdfRenderer.Open(File.ReadAllBytes(copy));
        var differs = new List<int>();
        for (var index = 0; index < before.NumberOfPages; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var a = beforeDocument.Render(index, 0.5);
            var b = afterDocument.Render(index, 0.5);
            // A page fails if its size differs, or if its mean difference per colour channel is
            // over 10 on the 0 to 255 scale.
            if (a.Width != b.Width || a.Height != b.Height || Difference(a, b) > 10) differs.Add(index + 1);
        }
        if (differs.Count == 0)
            checks.Add("Every page drawn again and compared with the original: each looks the same.");
        else
            failures.Add($"Page {string.Join(", ", differs.Take(10))} looks different from the original.");
    }

    private static double Difference(RenderedPage a, RenderedPage b)
    {
        long total = 0;
        for (var y = 0; y < a.Height; y++)
            for (var x = 0; x < a.Width; x++)
            {
                // Pixels are four bytes each; only the first three are compared, and the fourth is
                // skipped.
                var i = y * a.Stride + x * 4;
                total += Math.Abs(a.Pixels[i] - b.Pixels[i]) + Math.Abs(a.Pixels[i + 1] - b.Pixels[i + 1]) + Math.Abs(a.Pixels[i + 2] - b.Pixels[i + 2]);
            }
        // Averaged over every channel of every pixel, so a 100 by 100 page with a total of 60,000
        // gives 2.
        return total / (3.0 * a.Width * a.Height);
    }
}
