using System.Globalization;

namespace Quabelio.Engines.Ocr;

/// <summary>
///     Reads the requested pages of a PDF, in batches: each batch is drawn, handed to the
///     recogniser, and its drawings are deleted before the next batch is drawn.
/// </summary>
public static class PageReading
{
    /// <summary>
    ///     The number of pages drawn and read at once.
    /// </summary>
    public const int BatchSize = 25;

    /// <summary>
    ///     Reads the chosen pages, one batch after another, reporting as it goes, and returns what
    ///     was read (<see cref="OcrBatch" />) and what was drawn for it
    ///     (<see cref="Quabelio.Engines.Pdf.RenderedPage" />, keyed by page, with its pixels removed).
    ///     The language is the first one a batch reported.
    ///     A batch whose answer has a problem, or does not hold one page for every page sent,
    ///     stops the reading and is returned instead.
    /// </summary>
    public static async Task<(OcrBatch Reading,
        IReadOnlyDictionary<int, Quabelio.Engines.Pdf.RenderedPage> Rendered)> ReadAsync(
        IOcrEngine engine,
        byte[] pdf,
        IReadOnlyList<int> pages,
        double pixelsPerPoint,
        int pageCount,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(pages);

        CultureInfo culture = CultureInfo.CurrentCulture;

        // Every call uses the same folder name, and the whole folder is deleted at the end.
        string folder = Workspace.Scratch.PathFor("reading", "");
        Directory.CreateDirectory(folder);

        var everything = new List<OcrPage>(pages.Count);
        var rendered = new Dictionary<int, Quabelio.Engines.Pdf.RenderedPage>();
        string language = string.Empty;
        try
        {
            using Quabelio.Engines.Pdf.PdfRenderer.PdfPages drawn = Quabelio.Engines.Pdf.PdfRenderer.Open(pdf);

            // Chunk leaves the last batch short: 60 pages give batches of 25, 25 and 10. An empty
            // page list draws nothing and returns no pages.
            foreach (int[] batch in pages.Chunk(BatchSize))
            {
                var inputs = new List<string>(batch.Length);
                foreach (int page in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report("Drawing page " + page.ToString(culture) + " of " +
                                     pageCount.ToString(culture));
                    // Pages arrive numbered from one; the renderer counts from zero, so page 1 is
                    // drawn as index 0.
                    Quabelio.Engines.Pdf.RenderedPage picture = drawn.Render(page - 1, pixelsPerPoint);
                    // Five-digit padding keeps the file names in page order when sorted as text,
                    // so page 7 becomes page-00007.bmp.
                    string path = Path.Combine(folder, $"page-{page:D5}.bmp");
                    GreyBitmap.Write(path, picture);
                    inputs.Add(path);

                    // The picture itself is on disk for the recogniser; what is kept is the
                    // rest of the drawing, without its pixels.
                    rendered[page] = picture with { Pixels = Array.Empty<byte>() };
                }

                // With more than one batch the count shows pages already read, so the first of
                // three batches of 25 reports 0 of 60 done.
                progress?.Report(pages.Count > BatchSize
                    ? "Reading pages: " + everything.Count.ToString(culture) + " of " +
                      pages.Count.ToString(culture) + " done"
                    : "Reading " + Counts.Of(pages.Count, "page"));
                OcrBatch reading = await engine.ReadAsync(inputs, cancellationToken).ConfigureAwait(false);
                if (reading.Problem is not null)
                    return (reading, rendered);

                // Every page sent must have come back.
                if (reading.Pages.Count != inputs.Count)
                    return (new OcrBatch
                    {
                        Problem = "The recogniser answered for " +
                                  Counts.Of(reading.Pages.Count, "page") + "; " +
                                  inputs.Count.ToString(culture) + " were sent."
                    }, rendered);

                // The first language any batch reports is kept; later batches cannot replace it,
                // and an empty report leaves it open for the next batch.
                language = language.Length > 0 ? language : reading.Language;
                everything.AddRange(reading.Pages);

                // Only one batch's worth of drawings is kept on disk at a time.
                foreach (string input in inputs)
                    Workspace.Scratch.TryDelete(input);
            }
        }
        finally
        {
            // Best effort: a folder that cannot be deleted is left behind.
            try
            {
                // The folder goes on every exit, including an early return or cancellation, taking
                // with it any drawings the loop did not delete.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return (new OcrBatch { Pages = everything, Language = language }, rendered);
    }
}
