/*
 * Finds the boxes to black out in a PDF. PdfPig reads every page's words with a box for each
 * letter, and recognition reads pages with fewer than ten visible letters when it can. The user's
 * terms and chosen patterns become regular expressions that are matched against each page's text.
 * Each match's letter boxes are padded and then merged where they mostly overlap. Pages that had
 * no text and were not recognised are reported as not searchable instead of being silently
 * skipped.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Quabelio.Engines.Redact;

/// <summary>
/// Finds, in a PDF, the places where somebody asked for something to be blacked out.
/// </summary>
public static partial class RedactFinder
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The boxes to be covered because the user asked for whole pages. These need no search and no picture.
    /// </summary>
    public static IReadOnlyList<RedactBox> WholePages(string path, IEnumerable<int> pages)
    {
        // Requested numbers are de-duplicated and sorted, and numbers outside the document are
        // dropped without error; for example {3, 1, 3, 99} on a five-page file gives full-size
        // boxes for pages 1 and 3.
        ArgumentNullException.ThrowIfNull(pages);
        using var document = PdfDocument.Open(path);
        return [.. pages
            .Distinct()
            .Order()
            .Where(number => number >= 1 && number <= document.NumberOfPages)
            .Select(number => { var page = document.GetPage(number); return new RedactBox(number, 0, 0, page.Width, page.Height) { Why = "whole page" }; })];
    }

    /// <summary>
    /// Only read failures (IO or access) are turned into a Problem here; the bytes then go through
    /// the same search as an already-read document.
    /// </summary>
    public static async Task<RedactSearch> FindAsync(
        string path,
        RedactOptions options,
        IOcrEngine? ocr = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RedactSearch { Problem = FileProblems.Reading(ex, path) };
        }
        return await FindAsync(bytes, options, ocr, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds every place to be blacked out in a document that has already been read.
    /// </summary>
    public static async Task<RedactSearch> FindAsync(
        byte[] bytes,
        RedactOptions options,
        IOcrEngine? ocr = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(options);
        // Words are keyed by page number, while sizes are kept in page order, so page n's size is
        // sizes[n - 1].
        var words = new Dictionary<int, List<PageWord>>();
        var sizes = new List<(double Width, double Height)>();
        var noText = new List<int>();
        try
        {
            using var document = PdfDocument.Open(bytes);
            for (int number = 1; number <= document.NumberOfPages; number++)
            {
                var page = document.GetPage(number);
                sizes.Add((page.Width, page.Height));
                if (!HasText(page)) noText.Add(number);
                words[number] = WordsOf(page);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            bool password = FileProblems.NeedsPassword(ex.Message);
            return new RedactSearch
            {
                Problem = password
                    ? "It needs a password. Save an unprotected copy and use that."
                    : $"It could not be read as a PDF: {ex.Message}",
            };
        }

        // Pages that have no text are read by recognition, so that they can be searched too.
        var readByRecognition = new List<int>();
        // Recognition runs only when there are pages without text, an engine was given, pages can
        // be rendered, and there is at least one term or pattern to look for.
        if (noText.Count > 0 && ocr is not null && PdfRenderer.IsAvailable
            && (options.Terms.Count > 0 || options.Patterns != RedactPatterns.None))
        {
            var (reading, _) = await PageReading.ReadAsync(
                ocr, bytes, noText, 4.166666666666667,
                sizes.Count, progress: null, cancellationToken).ConfigureAwait(false);
            // The results are used only when there was no problem and there is one entry per
            // requested page, so that index i lines up with noText[i]; otherwise every page
            // without text stays unsearchable.
            if (reading.Problem is null && reading.Pages.Count == noText.Count)
            {
                for (int index = 0; index < noText.Count; index++)
                {
                    // A page recognition returned nothing for keeps its empty PDF word list and
                    // ends up in NotSearchable.
                    if (reading.Pages[index] is not { } page) continue;
                    int number = noText[index];
                    var (pageWidth, pageHeight) = sizes[number - 1];
                    // Scale factors from the recognised picture's units to points; the picture's y
                    // runs downward, so it is flipped against the page height below.
                    double sx = pageWidth / page.Width, sy = pageHeight / page.Height;
                    // Spread the characters evenly across the recognised word.
                    words[number] = [.. page.Words.Where(word => word.Text.Trim().Length > 0).Select(word =>
                    {
                        // Each letter gets an equal share of the word's width; for a word "abc" at
                        // X 100 with width 60, step is 20 and the second letter spans 120 to 140
                        // before scaling.
                        var step = word.Width / Math.Max(1, word.Text.Length);
                        return new PageWord(word.Text, [.. Enumerable.Range(0, word.Text.Length).Select(at =>
                            (Left: (word.X + at * step) * sx,
                             Bottom: pageHeight - (word.Y + word.Height) * sy,
                             Right: (word.X + (at + 1) * step) * sx,
                             Top: pageHeight - word.Y * sy))]);
                    })];
                    readByRecognition.Add(number);
                }
            }
        }

        var patterns = Patterns(options);
        var boxes = new List<RedactBox>();
        // Pages are searched in number order, so boxes come out grouped by page before merging.
        foreach (var (number, pageWords) in words.OrderBy(pair => pair.Key))
            boxes.AddRange(Find(number, pageWords, patterns));

        return new RedactSearch
        {
            Pages = sizes.Count,
            Sizes = sizes,
            Found = Merge(boxes),
            ReadByRecognition = readByRecognition,
            // The pages without text that recognition did not read, and that could therefore not be searched.
            NotSearchable = [.. noText.Except(readByRecognition)],
        };
    }

    /// <summary>
    /// A page counts as having text only with at least ten letters that are not whitespace; a page
    /// with a few stray characters is still sent to recognition.
    /// </summary>
    internal static bool HasText(Page page)
        => page.Letters.Count(letter => !string.IsNullOrWhiteSpace(letter.Value)) >= 10;

    /// <summary>
    /// A word's letters in one coordinate system, with its own text.
    /// The two have to line up letter for letter, which is why they travel together.
    /// </summary>
    /// <remarks>
    /// Coordinates are in points, measured up from the bottom of the page.
    /// This is the same system the recognised-text path uses, so one finder reads both.
    /// </remarks>
    internal sealed record PageWord(string Text, IReadOnlyList<(double Left, double Bottom, double Right, double Top)> Letters);

    internal static List<PageWord> WordsOf(Page page)
    {
        // Rotated pages keep PdfPig's raw letter coordinates; only unrotated pages are shifted so
        // the crop box corner becomes the origin.
        var rotation = page.Rotation.Value;
        // On an unrotated page the letters are measured from the crop box's bottom left corner.
        var cropLeft = rotation == 0 ? page.CropBox.Bounds.Left : 0;
        var cropBottom = rotation == 0 ? page.CropBox.Bounds.Bottom : 0;
        return [.. page.GetWords()
            .Where(word => word.Text.Trim().Length > 0)
            .Select(word => new PageWord(
                word.Text,
                [.. word.Letters.Select(letter => (
                    letter.BoundingBox.Left - cropLeft,
                    letter.BoundingBox.Bottom - cropBottom,
                    letter.BoundingBox.Right - cropLeft,
                    letter.BoundingBox.Top - cropBottom))]))];
    }

    /// <summary>
    /// Each term is trimmed, split on whitespace, escaped, and rejoined with \s+, so "John Smith"
    /// also matches across a line break or double space. The whole-word guards reject a letter or
    /// digit on either side. Terms come first, then email, phone and long-number patterns.
    /// </summary>
    internal static List<(Regex Expression, string Reason)> Patterns(RedactOptions options)
    {
        var expressions = new List<(Regex, string)>();
        foreach (RedactTerm term in options.Terms.Where(term => term.Text.Trim().Length > 0))
        {
            string body = string.Join(@"\s+", term.Text.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
            string pattern = term.WholeWord ? @"(?<![\p{L}\p{N}])" + body + @"(?![\p{L}\p{N}])" : body;
            expressions.Add((new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), $"“{term.Text.Trim()}”"));
        }
        if (options.Patterns.HasFlag(RedactPatterns.EmailAddresses)) expressions.Add((Email(), "email address"));
        if (options.Patterns.HasFlag(RedactPatterns.PhoneNumbers)) expressions.Add((Phone(), "phone number"));
        if (options.Patterns.HasFlag(RedactPatterns.LongNumbers)) expressions.Add((LongNumber(), "long number"));
        return expressions;
    }

    /// <summary>
    /// The words are joined into one searchable text that keeps each character's box, and a match
    /// may give several rectangles, for example when it wraps onto another line; each becomes its
    /// own padded box with the same reason.
    /// </summary>
    internal static List<RedactBox> Find(int page, IReadOnlyList<PageWord> words, IReadOnlyList<(Regex Expression, string Reason)> patterns)
    {
        var text = new PageText([.. words.Select(word => (word.Text, (IReadOnlyList<(double Left, double Bottom, double Right, double Top)>)word.Letters))]);

        var boxes = new List<RedactBox>();
        foreach ((Regex expression, string reason) in patterns)
        {
            foreach (Match match in expression.Matches(text.Text))
            {
                foreach ((double left, double bottom, double right, double top) in text.Boxes(match.Index, match.Length))
                {
                    // Padding is 18% of the letter height, with heights under 4 counted as 4 and
                    // never less than 1 point; a height of 10 gives 1.8, a height of 3 gives 1.
                    var margin = Math.Max(1, Math.Max(top - bottom, 4) * 0.18);
                    boxes.Add(new RedactBox(page, left - margin, bottom - margin, right + margin, top + margin)
                    {
                        Why = reason,
                        Found = match.Value,
                    });
                }
            }
        }
        return boxes;
    }

    /// <summary>
    /// Each box is merged into the first kept box it overlaps by more than half of the smaller
    /// box's area; a 10-wide box and a same-height one shifted by 6 overlap 4/10 and stay apart. A
    /// kept box that has grown is not re-checked against the other kept boxes, so results depend on
    /// input order. Reasons are joined without repeats, the longer found text wins, and the earlier
    /// box's label, ground and code are kept when present.
    /// </summary>
    internal static List<RedactBox> Merge(IEnumerable<RedactBox> boxes)
    {
        var merged = new List<RedactBox>();
        foreach (var box in boxes)
        {
            int at = merged.FindIndex(other => other.Overlaps(box)
                && (Math.Min(other.Right, box.Right) - Math.Max(other.Left, box.Left))
                  * (Math.Min(other.Top, box.Top) - Math.Max(other.Bottom, box.Bottom))
                  > 0.5 * Math.Min(other.Width * other.Height, box.Width * box.Height));
            if (at < 0)
            {
                merged.Add(box);
                continue;
            }
            var existing = merged[at];
            merged[at] = existing with
            {
                Left = Math.Min(existing.Left, box.Left), Bottom = Math.Min(existing.Bottom, box.Bottom),
                Right = Math.Max(existing.Right, box.Right), Top = Math.Max(existing.Top, box.Top),
                Why = existing.Why.Split(", ").Contains(box.Why) ? existing.Why : $"{existing.Why}, {box.Why}",
                Found = existing.Found.Length >= box.Found.Length ? existing.Found : box.Found,
                Label = existing.Label ?? box.Label,
                Ground = existing.Ground.Length > 0 ? existing.Ground : box.Ground,
                Code = existing.Code.Length > 0 ? existing.Code : box.Code,
            };
        }
        return merged;
    }

    /// <summary>
    /// Case-insensitive, and the last dot part must be at least two letters.
    /// </summary>
    [GeneratedRegex(@"[A-Z0-9._%+'-]+@[A-Z0-9-]+(?:\.[A-Z0-9-]+)*\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    /// <summary>
    /// Accepts three forms, each not touching other digits: a +61 or 0-prefixed area digit of 2, 3,
    /// 4, 7 or 8 followed by eight digits; 1300 or 1800 with six more; or 13 with four more. A
    /// single space or hyphen may sit between digits.
    /// </summary>
    [GeneratedRegex(@"(?<![\d+])(?:\+61[\s-]?\(?0?[2-478]\)?|\(0[2-478]\)|0[2-478])(?:[\s-]?\d){8}(?!\d)|(?<!\d)1[38]00(?:[\s-]?\d){6}(?!\d)|(?<!\d)13(?:[\s-]?\d){4}(?!\d)")]
    private static partial Regex Phone();

    /// <summary>
    /// Six or more digits, each optionally separated from the next by one space or hyphen, with no
    /// letter or digit on either side.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])\d(?:[\s-]?\d){5,}(?![\p{L}\p{N}])")]
    private static partial Regex LongNumber();

    /// <summary>
    /// Removes every whitespace character, including those inside the text.
    /// </summary>
    internal static string Squeeze(string text) => new(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
}
