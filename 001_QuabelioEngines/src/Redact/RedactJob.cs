/*
 * Blacks out parts of a PDF by turning every page that carries a box into a rendered picture with
 * the boxes painted solid, while other pages are copied over as text with their annotations
 * removed. WhyNot screens a path before a run. RunAsync then hashes and reads the file, asks
 * RedactFinder for boxes, applies the person's skips, labels and hand-drawn boxes, and paints the
 * rendered pages. It writes a PdfSharp copy to a scratch file, optionally makes it searchable,
 * checks it with Verify, and moves the copy, log and schedule workbook into place together. Pixels
 * is the one pixel mapping shared by Ink, Paint and Verify, and the checks, failures and notes
 * lists are filled by RunAsync and Verify before WriteLog reads them.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Tokens;
using Word = UglyToad.PdfPig.Content.Word;

namespace Quabelio.Engines.Redact;

/// Blacks information out of a PDF, for good.
///
/// A page that has anything to cover does not get boxes laid on top of it: it becomes a picture,
/// and the boxes are drawn into that picture. The copy then holds no text for those pages at all,
/// and the check in [Verify] searches the copy again after drawing, to say whether anything that
/// was to be redacted is still there.
///
/// A page with nothing to black out stays text, without its comments and links.
public static class RedactJob
{
    /// <summary>
    /// Invariant culture, so page numbers in progress text, failures and the log never pick up the
    /// machine's digit grouping or number style.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// Why a file is not something this job can redact, and how many pages it has.
    ///
    /// The problem is null when the file can be redacted.
    public static (string Problem, int Pages) WhyNot(string path)
    {
        // Only the file name goes into messages, so a problem text does not carry the folder the
        // file sits in.
        string name = Path.GetFileName(path);
        string extension = Path.GetExtension(path).ToLowerInvariant();

        // The extension alone decides the first test, compared lower-cased, so "Scan.PDF" passes
        // and a PDF saved under another extension is sent away before it is ever opened.
        if (extension != ".pdf")
        {
            string instead = extension switch
            {
                ".eml" or ".msg" or ".mbox" => "Mail makes emails into PDFs",
                ".doc" or ".docx" or ".rtf" or ".odt" => "Pages makes Word files into PDFs",
                ".xls" or ".xlsx" or ".xlsm" or ".ods" or ".csv" => "Sheets makes spreadsheets into PDFs",
                ".ppt" or ".pptx" => "Pages makes pictures and slides into PDFs",
                ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp" or ".gif" =>
                    "Pages makes pictures and slides into PDFs",
                _ => "make it into a PDF first",
            };

            // A non-PDF always reports zero pages, the same as every other refusal here.
            return (
                $"{name} is not a PDF. Redact works on PDFs only: {instead}; redact that PDF.", 0);
        }

        try
        {
            // Opening with PdfPig is both the readability test and the page count; the document is
            // disposed as soon as the count is taken.
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            // A file that opens with zero pages is refused too, so a null problem always comes
            // with at least one page.
            return document.NumberOfPages > 0
                ? (null, document.NumberOfPages)
                : ($"{name} has no pages to redact.", 0);
        }
        catch (Exception exception) when (exception is PdfDocumentEncryptedException
                                                       || FileProblems.NeedsPassword(exception.Message))
        {
            // This filter runs before the general one below, so a locked file gets the password
            // advice rather than the damaged-file advice, whether PdfPig throws its encrypted-file
            // exception or only a message FileProblems recognises.
            return (
                $"{name} is locked with a password, so it cannot be opened. Open it with the " +
                "password, save a copy without one, and redact that.",
                0
            );
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                                        and not OperationCanceledException)
        {
            // Out-of-memory and cancellation are left to propagate; any other failure to open is
            // reported as a damaged file.
            return (
                $"{name} looks damaged or is not really a PDF, so it cannot be opened. Try " +
                "opening it in a PDF reader and saving a fresh copy.",
                0
            );
        }
    }

    /// Redacts the PDF at <paramref name="source"/> into <paramref name="outputFolder"/>.
    public static async Task<RedactResult> RunAsync(string source, string outputFolder,
        RedactOptions options, IOcrEngine ocr = null,
        IProgress<string> progress = null, CancellationToken cancellationToken = default)
    {
        // A missing options object throws, but every problem with the file itself comes back as a
        // RedactResult with Problem set, never as an exception.
        ArgumentNullException.ThrowIfNull(options);

        if (!File.Exists(source))
        {
            return new RedactResult { Source = source, Problem = "The file is not there any more." };
        }

        // The renderer is checked before any reading, because every page with a box must be drawn
        // to a picture and there is no text-only path.
        if (!PdfRenderer.IsAvailable)
        {
            return new RedactResult
            {
                Source = source,
                Problem = "Pages cannot be drawn, so nothing can be redacted: "
                          + PdfRenderer.Problem,
            };
        }

        progress?.Report("Finding what to black out");

        string hash;
        byte[] bytes;

        try
        {
            // The hash is taken before the read so Unchanged can compare it after the copy is
            // written and catch an original that changed during the run.
            hash = FileHash.Sha256(source);
            // The bytes read here feed the finder, the renderer and the PdfSharp import, so all
            // three work from the same snapshot of the file.
            bytes = await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RedactResult { Source = source, Problem = FileProblems.Reading(exception, source) };
        }

        var search = await RedactFinder.FindAsync(bytes, options, ocr, cancellationToken)
            .ConfigureAwait(false);

        // Any non-empty problem from the finder ends the run with nothing written; a null or empty
        // one lets it continue.
        if (search.Problem is { Length: > 0 } cannotRead)
        {
            return new RedactResult { Source = source, Problem = cannotRead };
        }

        // What the person skipped or labelled in the preview, and the boxes they drew by hand.
        List<RedactBox> boxes = search.Found
            .Where(box => !options.Skipped.Any(skip => Overlaps(skip, box)))
            .Select(box =>
            {
                // Overlaps compares only page and lower-left corner, so a label entry applies to a
                // found box whose corner sits within one point of it, whatever their sizes; the
                // first such entry wins.
                RedactBox given = options.Labelled.FirstOrDefault(given => Overlaps(given, box));
                // A label entry with a null Label leaves the found box as it was.
                return given?.Label is null ? box : box with { Label = given.Label };
            })
            .ToList();

        // Hand-drawn boxes off the page range or no more than half a point across in either
        // direction are dropped; a 0.4-point sliver disappears without a message.
        List<RedactBox> drawn = options.Drawn
            .Where(box => box.Page >= 1 && box.Page <= search.Pages && box.Width > 0.5 && box.Height > 0.5)
            .Select(box => box with { Why = box.Why.Length > 0 ? box.Why : "drawn by hand" })
            .ToList();

        // Only the found boxes are merged; hand-drawn boxes are appended as they are, after them,
        // so they are never folded into a found box.
        var found = RedactFinder.Merge(boxes);
        List<RedactBox> final = drawn;
        var boxes2 = new List<RedactBox>(found.Count + final.Count);
        boxes2.AddRange(found);
        boxes2.AddRange(final);
        boxes = boxes2;

        // With EveryPage set the run goes on even with no boxes, because every page is still
        // turned into a picture.
        if (boxes.Count == 0 && !options.EveryPage)
        {
            string nothing = options.Terms.Count > 0 || options.Patterns != RedactPatterns.None
                ? "None of the words or details asked for are in it, and no boxes were drawn, so " +
                  "there is nothing to black out."
                : "There is nothing to black out: no boxes were drawn on it.";

            return new RedactResult
            {
                Source = source,
                Problem = nothing,
                NotSearchable = search.NotSearchable,
            };
        }

        // Every page that has something to cover comes out as a picture; pages none of the boxes
        // are on, and that nothing asked should be taken from, stay text.
        List<int> pictured = options.EveryPage
            ? Enumerable.Range(1, search.Pages).ToList()
            : boxes.Select(box => box.Page).Distinct().Order().ToList();

        var failures = new List<string>();
        var checks = new List<string>();
        var notes = new List<string>();

        // Points are 1/72 inch, so 150 dots per inch gives 150 / 72 ≈ 2.083 pixels per point.
        double pointsToPixels = options.DotsPerInch / 72.0;
        // Owns the rendered pages until the outer finally disposes them, on every way out of the
        // method after this line.
        var pictures = new PagePictures();

        string scratch;
        string logScratch;
        string bookScratch;
        string partial;
        var placed = new List<string>();
        try
        {
            using var drawer = PdfRenderer.Open(bytes);

            foreach (int number in pictured)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Blacking out page {number.ToString(Culture)} of "
                                 + search.Pages.ToString(Culture));

                // The renderer counts pages from zero, while boxes and the page list count from
                // one.
                RenderedPage picture = drawer.Render(number - 1, pointsToPixels);
                double width = picture.WidthPoints;
                double height = picture.HeightPoints;

                foreach (RedactBox box in boxes.Where(box => box.Page == number))
                {
                    // Only boxes with found text are tested for ink; a hand-drawn box with empty
                    // Found is painted without the test. A found box of 100 by 20 pixels (2000
                    // pixels) fails with fewer than 8 dark pixels (0.004 × 2000).
                    if (box.Found.Length > 0 && Ink(picture, box, width, height) < 0.004)
                    {
                        failures.Add(
                            $"Page {number.ToString(Culture)}: the box for {box.Why} does not sit " +
                            "on any printing, so it may not be over the words. Nothing was " +
                            "saved. Draw the box by hand instead.");
                    }

                    // Painting comes after the ink test of the same box, but earlier boxes on the
                    // page are already painted, so a box lying on a neighbour that was just
                    // blacked out reads as ink.
                    Paint(picture, box, width, height);
                }

                pictures.Add(number, picture);
            }

            // Failures here return before any file is made: the scratch paths are not named yet,
            // so nothing reaches the output folder.
            if (failures.Count > 0)
            {
                // Nothing is saved while a box is not over anything.
                return new RedactResult
                {
                    Source = source,
                    Boxes = boxes,
                    Failures = failures,
                    NotSearchable = search.NotSearchable,
                };
            }

            string stem = Path.GetFileNameWithoutExtension(source);
            // A hidden name with a fresh GUID keeps parallel runs into the same folder from
            // touching each other's scratch files; the log and workbook scratch names share its
            // stem.
            scratch = Path.Combine(outputFolder, $".quabelio-redact-{Guid.NewGuid():N}.pdf");
            logScratch = Path.ChangeExtension(scratch, ".txt");
            bookScratch = Path.ChangeExtension(scratch, ".xlsx");

            // The file the make-it-searchable step produces instead of [scratch]; it is split out
            // so a failure in either step removes whichever exists.
            partial = scratch;

            try
            {
                Directory.CreateDirectory(outputFolder);
                progress?.Report("Writing the redacted copy");

                PdfFonts.EnsureConfigured();

                using PdfSharp.Pdf.PdfDocument original = PdfReader.Open(new MemoryStream(bytes),
                    PdfDocumentOpenMode.Import);
                using PdfSharp.Pdf.PdfDocument copy = new PdfSharp.Pdf.PdfDocument();
                // The copy starts as a new document with only these two info entries, which is why
                // Verify can expect no author, subject or keywords.
                copy.Info.Title = "Redacted copy";
                copy.Info.Creator = "Quabelio";

                for (int number = 1; number <= original.PageCount; number++)
                {
                    // Every page of the original is walked in order, so the copy keeps the page
                    // count Verify compares against; pictured pages are rebuilt and the rest are
                    // imported.
                    if (pictures.TryGet(number, out var saved))
                    {
                        PdfPage page = copy.AddPage();
                        // The new page takes the rendered page's size in points, and the image is
                        // stretched over exactly that area, so box coordinates keep their meaning
                        // in the copy.
                        page.Width = XUnit.FromPoint(saved.Width);
                        page.Height = XUnit.FromPoint(saved.Height);

                        using XGraphics graphics = XGraphics.FromPdfPage(page);
                        using XImage image = XImage.FromFile(saved.Path);
                        graphics.DrawImage(image, 0, 0, saved.Width, saved.Height);

                        foreach (RedactBox box in boxes.Where(box => box.Page == number))
                        {
                            // Labels are drawn as PDF text over the image after it is placed; a
                            // box's own label takes precedence over the default one.
                            DrawLabel(graphics, box, saved.Height, box.Label ?? options.Label);
                        }
                    }
                    else
                    {
                        // Nothing on it is asked to be covered: it stays text, without its
                        // comments and links.
                        var sheet = copy.AddPage(original.Pages[number - 1]);
                        ((PdfDictionary)sheet).Elements.Remove("/Annots");
                    }
                }

                copy.Save(scratch);

                // Stays false unless the make-it-searchable step returns a valid file, and goes
                // into the result as Searchable.
                bool searchable = false;

                // Asking for a searchable copy without an OCR engine does not fail the run; it
                // only adds a note.
                if (options.MakeSearchable && ocr is not null)
                {
                    progress?.Report("Reading the redacted pages so the copy can be searched");

                    var made = await SearchablePdf.MakeAsync(scratch, outputFolder, ocr, progress,
                        cancellationToken).ConfigureAwait(false);

                    // Only a valid result with a path is adopted; from then on partial names its
                    // file and scratch is left for the finally to delete.
                    if (made is { Valid: true, Path: { } text })
                    {
                        partial = text;
                        searchable = true;
                    }
                    else
                    {
                        if (made.Path is not null)
                        {
                            // A file the step produced but did not mark valid is removed at once,
                            // so only the plain scratch copy goes on to be checked.
                            Scratch.TryDelete(made.Path);
                        }

                        // The note uses the step's Problem, or its failures joined by spaces when
                        // there is no Problem.
                        notes.Add("The redacted pages could not be made searchable ("
                                  + (made.Problem ?? string.Join(" ", made.Failures))
                                  + "). The copy is correct but those pages are pictures only.");
                    }
                }
                else if (options.MakeSearchable)
                {
                    notes.Add("The redacted pages are pictures only: text recognition is not " +
                              "available here, so they cannot be searched.");
                }

                // --- The check: read it back, as a person would. -------------------------------
                progress?.Report("Checking the redacted copy");
                // The check reads the file that will actually be published, the searchable one
                // when it was made, so text added by recognition is searched too.
                Verify(partial, search.Pages, boxes, [.. pictures.Pages], options, checks, failures);

                // True when the hash matches, false when the file changed, null when it could not
                // be read again; null and false both count as failures.
                bool? unchanged = Unchanged(source, hash);

                if (unchanged is true)
                {
                    checks.Add("The original read again afterwards: unchanged.");
                }
                else if (unchanged is false)
                {
                    failures.Add("The original changed while the copy was being made. Try again.");
                }
                else
                {
                    failures.Add("The original could not be read again afterwards to check it is " +
                                 "unchanged. Try again once nothing else has it open.");
                }

                // --- Save the copy, the log, and the schedule book, or none of it. --------------
                string destination = failures.Count == 0
                    ? stem + " (redacted)"
                    : stem + " (redacted) - FAILED CHECKS";

                // Each of the three names is made unique in the output folder, so an earlier run's
                // files are never overwritten.
                string path = OutputFiles.Unique(outputFolder,
                    OutputFiles.SafeStem(destination) + ".pdf");
                string log = OutputFiles.Unique(outputFolder,
                    OutputFiles.SafeStem(stem + " (redacted) - log") + ".txt");
                string book = OutputFiles.Unique(outputFolder,
                    OutputFiles.SafeStem(stem + " (redacted) - schedule") + ".xlsx");

                // The log is written with the final copy's name before the copy is moved, so it
                // can name a file that does not exist yet under that name.
                WriteLog(logScratch, source, path, boxes, [.. pictures.Pages], search, options,
                    checks, failures, notes);
                RedactSchedule.Write(bookScratch, RedactSchedule.Rows(source, boxes, options));

                // Each move is recorded as soon as it succeeds, so if a later move throws, the
                // catch blocks delete the files already placed and none of the three is left on
                // its own.
                File.Move(partial, path);
                placed.Add(path);
                File.Move(logScratch, log);
                placed.Add(log);
                File.Move(bookScratch, book);
                placed.Add(book);

                return new RedactResult
                {
                    Source = source,
                    Path = path,
                    LogPath = log,
                    LogWorkbookPath = book,
                    Boxes = boxes,
                    PagesRedacted = [.. pictures.Pages],
                    NotSearchable = search.NotSearchable,
                    Searchable = searchable,
                    Checks = checks,
                    Notes = notes,
                    Failures = failures,
                };
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // After a saving failure, every file already moved into place is deleted before
                // the problem is returned.
                foreach (string half in placed)
                {
                    Scratch.TryDelete(half);
                }

                return new RedactResult
                {
                    Source = source,
                    Boxes = boxes,
                    NotSearchable = search.NotSearchable,
                    Problem = FileProblems.Saving(exception, outputFolder),
                };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                                                            and not OperationCanceledException)
            {
                foreach (string half in placed)
                {
                    Scratch.TryDelete(half);
                }

                // Any other failure while building the copy, such as PdfSharp rejecting the
                // original, is reported as damage; out-of-memory and cancellation still propagate.
                return new RedactResult
                {
                    Source = source,
                    Boxes = boxes,
                    NotSearchable = search.NotSearchable,
                    Problem = Path.GetFileName(source) +
                              " looks damaged in a way Quabelio cannot copy from. Open it in a PDF " +
                              "reader, save a fresh copy, and redact that. Nothing was saved.",
                };
            }
            finally
            {
                // After a successful run these scratch paths have already been moved away; after a
                // failure they are what remains to be cleared.
                Scratch.TryDelete(scratch);

                // [partial] is the file the make-it-searchable step produced, and nothing else
                // removes it if this run never puts it into place.
                if (partial != scratch)
                {
                    Scratch.TryDelete(partial);
                }

                Scratch.TryDelete(logScratch);
                Scratch.TryDelete(bookScratch);
                // The workbook writer's ".writing" sibling of the scratch path is cleared as well.
                Scratch.TryDelete(bookScratch + ".writing");
            }
        }
        finally
        {
            pictures.Dispose();
        }
    }

    /// <summary>
    /// Rereads and rehashes the whole original; an I/O or access error gives null rather than an
    /// answer.
    /// </summary>
    private static bool? Unchanged(string source, string hash)
    {
        try
        {
            return FileHash.Sha256(source) == hash;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Two boxes match when they are on the same page and both left and bottom edges are under one
    /// point apart: corners (100.4, 50.2) and (100.9, 50.9) match, and width and height are never
    /// compared.
    /// </summary>
    internal static bool Overlaps(RedactBox a, RedactBox b) =>
        a.Page == b.Page
        && Math.Abs(a.Left - b.Left) < 1d
        && Math.Abs(a.Bottom - b.Bottom) < 1d;

    /// Where a box falls in the picture of its page, as pixel starts and ends (end exclusive), so
    /// painting and every check below measure the same rectangle.
    private static (int Left, int Top, int Right, int Bottom) Pixels(RenderedPage picture, RedactBox box,
        double width, double height)
    {
        // Scales are taken from the real picture size over the page size in points, not from the
        // requested resolution, so rounding in the renderer does not shift the boxes.
        double scaleX = picture.Width / width;
        double scaleY = picture.Height / height;

        // Floor on the start and ceiling on the end widen the rectangle to whole pixels: with
        // scale 2.083, Left 100 and Right 200 give pixels 208 to 417.
        int left = Math.Clamp((int)Math.Floor(box.Left * scaleX), 0, picture.Width);
        int right = Math.Clamp((int)Math.Ceiling(box.Right * scaleX), 0, picture.Width);

        // PDF coordinates run up from the bottom of the page, pictures run down from the top.
        int top = Math.Clamp((int)Math.Floor((height - box.Top) * scaleY), 0, picture.Height);
        // Top and bottom flip from the bottom origin: on a 792-point page at 2.083, Top 700 gives
        // floor(92 × 2.083) = 191 and Bottom 690 gives ceil(102 × 2.083) = 213, both clamped to
        // the picture.
        int bottom = Math.Clamp((int)Math.Ceiling((height - box.Bottom) * scaleY), 0, picture.Height);

        return (left, top, right, bottom);
    }

    private static double Ink(RenderedPage picture, RedactBox box, double width, double height)
    {
        var (left, top, right, bottom) = Pixels(picture, box, width, height);

        long dark = 0;
        long pixels = 0;

        for (int y = top; y < bottom; y++)
        {
            for (int x = left; x < right; x++)
            {
                // Each pixel is four bytes and rows are Stride bytes apart; only the first three
                // bytes are averaged for darkness.
                int at = (y * picture.Stride) + (x * 4);
                pixels++;
                // A pixel counts as printing when its average over the first three bytes is below
                // 170 out of 255.
                if ((picture.Pixels[at] + picture.Pixels[at + 1] + picture.Pixels[at + 2]) / 3 < 170)
                {
                    dark++;
                }
            }
        }

        // A box clamped entirely off the picture has no pixels and reports zero ink, so a found
        // box like that fails the ink test.
        return pixels == 0 ? 0d : dark / (double)pixels;
    }

    private static void Paint(RenderedPage picture, RedactBox box, double width, double height)
    {
        var (left, top, right, bottom) = Pixels(picture, box, width, height);

        for (int y = top; y < bottom; y++)
        {
            int row = y * picture.Stride;
            for (int x = left; x < right; x++)
            {
                int at = row + (x * 4);
                // The first three bytes go to zero and the fourth to 255, painting every byte of
                // the box in the picture itself, not as a layer above it.
                picture.Pixels[at] = 0;
                picture.Pixels[at + 1] = 0;
                picture.Pixels[at + 2] = 0;
                picture.Pixels[at + 3] = 255;
            }
        }
    }

    // --- The written note over a box ------------------------------------------------------------

    /// The note over a box, when there is a note.
    ///
    /// White, centred, and only when it fits across the box; a short box gets nothing on it.
    private static void DrawLabel(XGraphics graphics, RedactBox box, double pageHeight, string label)
    {
        // The trimmed text decides whether anything is drawn, so a label of spaces draws nothing.
        label = label.Trim();

        if (label.Length == 0 || box.Height < 7d)
        {
            return;
        }

        // The font is capped at 9 points and otherwise scales with the box: a 10-point-high box
        // gets 6.2-point text, and a 20-point box gets 9.
        double size = Math.Min(9d, box.Height * 0.62);
        var font = PdfFonts.Make("Arial", size, XFontStyleEx.Bold);
        double needed = PdfFonts.MeasureText(graphics, label, font).Width;

        // The label needs two points of margin on each side; if it is wider than that, nothing is
        // written on the box at all.
        if (needed > box.Width - 4d)
        {
            return;
        }

        double left = box.Left + ((box.Width - needed) / 2d);
        // XGraphics measures down from the top, so the box's bottom edge lies at pageHeight minus
        // Bottom: for page height 792, Bottom 100, Height 20 and size 9 the baseline is 792 − 100
        // − (20 − 6.48)/2 = 685.24.
        double baseline = pageHeight - box.Bottom - ((box.Height - size * 0.72) / 2d);

        PdfFonts.DrawText(graphics, label, font, XBrushes.White, left, baseline);
    }

    /// The space a note takes, as a box of its own, so the check of a box's blackness can leave
    /// it out.
    private static RedactBox LabelArea(RedactBox box, string label)
    {
        // Uses the same trim, 7-point minimum and font size as DrawLabel, so a box gets an area
        // here exactly when it could have a label drawn on it.
        label = label.Trim();
        if (label.Length == 0 || box.Height < 7d)
        {
            return null;
        }

        double size = Math.Min(9d, box.Height * 0.62);
        // The width is estimated at 0.62 of the font size per character rather than measured:
        // "PRIVATE" at 9 points is 39.06 points, plus 3 on each side.
        double needed = size * 0.62 * label.Length;
        double centre = (box.Left + box.Right) / 2d;
        double middle = (box.Bottom + box.Top) / 2d;

        // The area runs a full font size above and below the box's middle, so it stays taller than
        // the text drawn inside it.
        return box with
        {
            Left = centre - (needed / 2d) - 3d,
            Right = centre + (needed / 2d) + 3d,
            Bottom = middle - size,
            Top = middle + size,
        };
    }

    // --- The check: the copy is read back with the same care as the writing was done with -------

    private static void Verify(string path, int pageCount, IReadOnlyList<RedactBox> boxes,
        IReadOnlyList<int> pictured, RedactOptions options, List<string> checks, List<string> failures)
    {
        // What is still there, read by the same reader that found it: the terms and details asked
        // for, and anything still standing under a box.
        using (UglyToad.PdfPig.PdfDocument verified = UglyToad.PdfPig.PdfDocument.Open(path))
        {
            // A page-count mismatch ends the whole check at once, skipping the search, catalog,
            // property and blackness checks below.
            if (verified.NumberOfPages != pageCount)
            {
                failures.Add(
                    $"The copy has {verified.NumberOfPages} pages; the original has {pageCount}.");
                return;
            }
            else
            {
                checks.Add(Counts.Of(pageCount, "page") + ", as in the original.");
            }

            var patterns = RedactFinder.Patterns(options);
            var stillThere = new List<string>();

            for (int number = 1; number <= verified.NumberOfPages; number++)
            {
                Page page = verified.GetPage(number);
                // Words are rebuilt as letter bounding boxes in the same PageWord form the finder
                // takes, so the copy is searched by the same matching that found the boxes.
                var words = page.GetWords().Where(word => word.Text.Trim().Length > 0)
                    .Select(word =>
                    {
                        string text = word.Text;
                        var boxes = new List<(double Left, double Bottom, double Right, double Top)>();
                        boxes.AddRange(word.Letters.Select(letter =>
                            (letter.BoundingBox.Left, letter.BoundingBox.Bottom,
                             letter.BoundingBox.Right, letter.BoundingBox.Top)));
                        return new RedactFinder.PageWord(text, boxes);
                    })
                    .ToList();

                foreach (RedactBox hit in RedactFinder.Find(number, words, patterns))
                {
                    // A hit the person chose to skip in the preview is expected to remain and is
                    // not counted.
                    if (!options.Skipped.Any(skip => skip.Overlaps(hit)))
                    {
                        stillThere.Add($"page {number.ToString(Culture)} ({hit.Why})");
                    }
                }

                if (pictured.Contains(number))
                {
                    // The allowed notes on a page are each box's label or the default, plus the
                    // default once more, squeezed and upper-cased the same way as the words read
                    // back, with empty and repeated entries dropped.
                    var covered = boxes.Where(box => box.Page == number)
                        .Select(box => box.Label ?? options.Label)
                        .Append(options.Label).Select(text => RedactFinder.Squeeze(text).ToUpperInvariant())
                        .Where(text => text.Length > 0).Distinct().ToList();

                    // Any word read back from under a box, other than the note written on it,
                    // means something was left standing.
                    foreach (var word in page.GetWords())
                    {
                        string squeezed = RedactFinder.Squeeze(word.Text).ToUpperInvariant();

                        // A word passes when it is part of a note, such as "REDACT" inside
                        // "REDACTED", or made only of copies of one, such as "REDACTEDREDACTED";
                        // any other word whose box, shrunk by one point on every side, meets a box
                        // counts as left standing.
                        if (squeezed.Length > 0 && !covered.Any(label =>
                                label.Contains(squeezed, StringComparison.Ordinal)
                                || squeezed.Replace(label, string.Empty, StringComparison.Ordinal).Length == 0)
                            && boxes.Any(box => box.Page == number
                                                && box.Overlaps(new RedactBox(number, word.BoundingBox.Left + 1,
                                                    word.BoundingBox.Bottom + 1, word.BoundingBox.Right - 1,
                                                    word.BoundingBox.Top - 1))))
                        {
                            stillThere.Add($"page {number.ToString(Culture)} (text under a box)");
                        }
                    }

                    // Any annotation on a pictured page is a failure, since nothing there should
                    // have come across.
                    if (page.GetAnnotations().Any())
                    {
                        stillThere.Add($"page {number.ToString(Culture)} (a comment or link)");
                    }
                }
            }

            if (stillThere.Count == 0)
            {
                checks.Add(patterns.Count > 0
                    ? "Searched the copy again for " + Counts.Of(patterns.Count, "term and detail")
                      + " asked for: none found anywhere in its text."
                    : "No text is left under any box on the pages that became pictures.");
            }
            else
            {
                // Each hit is listed once and only the first eight distinct ones are named, to
                // keep the message short.
                failures.Add("What was to be redacted can still be found in the copy: "
                             + string.Join("; ", stillThere.Distinct().Take(8)) + ".");
            }

            // Nothing of the original rides along with what was kept: no bookmarks, no form
            // fields, no hidden requests, and none of the file's own details.
            DictionaryToken catalog = verified.Structure.Catalog.CatalogDictionary;
            // These catalog keys are failures if present at all, whatever they contain.
            var extras = new[] { "Outlines", "AcroForm", "Names", "OpenAction", "AA" }
                .Where(key => catalog.ContainsKey(NameToken.Create(key))).ToList();

            if (extras.Count > 0)
            {
                failures.Add("The copy carries parts of the original besides its pages: "
                             + string.Join(", ", extras) + ".");
            }
            else
            {
                checks.Add("No bookmarks, form fields, attachments, scripts or hidden properties " +
                           "came across from the original.");
            }

            string title = verified.Information.Title ?? string.Empty;
            var xmp = verified.TryGetXmpMetadata(out var found)
                ? Encoding.UTF8.GetString(found.GetXmlBytes().ToArray())
                : string.Empty;
            // The options are rebuilt with Patterns set to None and the resulting patterns are
            // matched against the title and the XMP text; author, subject and keywords fail
            // whenever they are non-empty.
            bool amountsStillInDetails = RedactFinder.Patterns(
                    options with { Patterns = RedactPatterns.None })
                .Any(pattern => pattern.Expression.IsMatch(title) || pattern.Expression.IsMatch(xmp));

            if (amountsStillInDetails
                || (verified.Information.Author ?? string.Empty).Length > 0
                || (verified.Information.Subject ?? string.Empty).Length > 0
                || (verified.Information.Keywords ?? string.Empty).Length > 0)
            {
                failures.Add("The copy's document properties carry details from the original.");
            }
        }

        // The copy is drawn again: every box must still be solid black, apart from the space its
        // note takes.
        using var document = PdfRenderer.Open(File.ReadAllBytes(path));

        var blank = new List<string>();
        foreach (int number in pictured)
        {
            // Drawn again at a fixed 100 / 72 scale, independent of the resolution used for
            // painting; Pixels uses this render's own sizes, so the boxes still line up.
            RenderedPage page = document.Render(number - 1, 100 / 72.0);

            foreach (RedactBox box in boxes.Where(box => box.Page == number))
            {
                RedactBox space = LabelArea(box, box.Label ?? options.Label);
                var (left, top, right, bottom) = Pixels(page, box, page.WidthPoints, page.HeightPoints);
                int noteLeft = 0, noteTop = 0, noteRight = 0, noteBottom = 0;

                if (space is not null)
                {
                    var area = Pixels(page, space, page.WidthPoints, page.HeightPoints);
                    noteLeft = area.Left;
                    noteTop = area.Top;
                    noteRight = area.Right;
                    noteBottom = area.Bottom;
                }

                long dark = 0, pixels = 0;
                // One pixel is skipped on each edge, so anti-aliasing where the box meets the page
                // does not count against it.
                for (int y = top + 1; y < bottom - 1; y++)
                {
                    for (int x = left + 1; x < right - 1; x++)
                    {
                        // Pixels under the label's estimated area are skipped and counted in
                        // neither total, so white label text does not make a box fail.
                        if (y >= noteTop && y < noteBottom && x >= noteLeft && x < noteRight)
                        {
                            continue;
                        }

                        int at = (y * page.Stride) + (x * 4);
                        pixels++;
                        // This test is stricter than Ink: the three bytes must sum below 90, an
                        // average under 30.
                        if (page.Pixels[at] + page.Pixels[at + 1] + page.Pixels[at + 2] < 90)
                        {
                            dark++;
                        }
                    }
                }

                // At least 97% of the counted pixels must be dark: 96 dark out of 100 fails. A box
                // whose inner area is all label, or too thin to have an inner area, is not judged.
                if (pixels > 0 && dark < pixels * 0.97)
                {
                    blank.Add("page " + number.ToString(Culture));
                }
            }
        }

        if (blank.Count == 0)
        {
            checks.Add(Counts.Of(boxes.Count, "box")
                       + " drawn again from the copy: each is solid black.");
        }
        else
        {
            failures.Add("Some boxes are not solid black in the copy: "
                         + string.Join(", ", blank.Distinct()) + ".");
        }

        // This line is added whatever the other results were, and counts the pictured pages, not
        // the boxes.
        checks.Add(Counts.Of(pictured.Count, "page")
                   + " turned into pictures, so nothing of the original's text or drawing is left "
                   + "on " + (pictured.Count == 1 ? "it" : "them") + ".");
    }

    /// The log: what was covered and why, and what was checked.
    private static void WriteLog(string log, string source, string path,
        IReadOnlyList<RedactBox> boxes, IReadOnlyList<int> pictured, RedactSearch search,
        RedactOptions options, IReadOnlyList<string> checks, IReadOnlyList<string> failures,
        IReadOnlyList<string> notes)
    {
        // Whether the person asked for terms or patterns changes the log's second line and whether
        // unsearched pages are listed.
        bool amountsAsked = options.Terms.Count > 0 || options.Patterns != RedactPatterns.None;
        var text = new StringBuilder();

        text.AppendLine("REDACTION LOG — KEEP THIS; DO NOT SEND IT WITH THE REDACTED COPY.");
        text.AppendLine(amountsAsked
            ? "It lists every box and the ground for it, and names the words that were searched " +
              "for and blacked out."
            : "It lists every box and the ground for it.");
        text.AppendLine();
        text.AppendLine($"Original: {Path.GetFileName(source)}");
        if (options.DocumentId.Trim().Length > 0)
        {
            text.AppendLine($"Document ID: {options.DocumentId.Trim()}");
        }
        text.AppendLine($"Redacted copy: {Path.GetFileName(path)}");
        // The local time and offset of writing go into the log.
        text.AppendLine($"Written: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine(failures.Count == 0
            ? "Result: PASSED every check."
            : "Result: FAILED. Do not use the copy.");
        text.AppendLine();

        text.AppendLine("Blacked out, box by box");
        // Rows come from the same RedactSchedule.Rows call that feeds the workbook, so the log and
        // schedule describe the same boxes; boxes are numbered from 1 again on each page.
        foreach (var group in RedactSchedule.Rows(source, boxes, options).GroupBy(row => row.Box.Page))
        {
            int number = 0;
            foreach (RedactScheduleRow row in group)
            {
                number++;
                // The code is shown in parentheses only when it is not blank after trimming.
                string code = row.Box.Code.Trim().Length > 0 ? " (" + row.Box.Code.Trim() + ")" : string.Empty;

                text.AppendLine($"  Page {group.Key.ToString(Culture)}, box {number.ToString(Culture)}: {
                    row.Box.Why}. Ground: {row.Ground}{code}. Printed: {row.PrintedLine}.");
            }
        }

        text.AppendLine("  Pages turned into pictures: "
                        + string.Join(", ", pictured.Order()));

        // Pages without text could only be covered by hand-drawn boxes, which is worth saying only
        // when a search was actually asked for.
        if (amountsAsked && search.NotSearchable.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Not searched, because they have no text: pages "
                            + string.Join(", ", search.NotSearchable)
                            + ". Only boxes drawn by hand cover anything on them.");
        }

        text.AppendLine();
        text.AppendLine("Checked");
        foreach (string check in checks)
        {
            text.AppendLine("  " + check);
        }

        // Notes follow the checks in the same section; failures get a section of their own only
        // when there are any.
        foreach (string note in notes)
        {
            text.AppendLine("  Note: " + note);
        }

        if (failures.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Failed");
            foreach (string problem in failures)
            {
                text.AppendLine("  " + problem);
            }
        }

        // Written with a UTF-8 byte order mark, so editors that look for one read the dash in the
        // heading correctly.
        File.WriteAllText(log, text.ToString(), new UTF8Encoding(true));
    }
}
