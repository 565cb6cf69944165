using System.Text.RegularExpressions;

namespace Quabelio.Engines.Redact;

/// <summary>A place on a page where the key says to cover something up.</summary>
public sealed record RedactMatch(int Page, string Text, IReadOnlyList<RedactBox> Boxes);

/// <summary>The words of a PDF held open once — so finding them costs nothing to reopen.</summary>
public sealed class RedactPageWords : IDisposable
{
    /// <summary>
    /// Kept open for the life of this object, so later calls on any page read from the same parse;
    /// Dispose closes it.
    /// </summary>
    private readonly UglyToad.PdfPig.PdfDocument _document;
    private readonly string[] _text;
    private readonly bool[] _hasText;
    /// <summary>
    /// Every read and write of the two page arrays goes through this lock, so pages read from
    /// several threads are read once each.
    /// </summary>
    private readonly object _gate = new();

    private RedactPageWords(UglyToad.PdfPig.PdfDocument document)
    {
        _document = document;
        // A null entry means the page has not been read yet; an empty string means it was read and
        // held no words.
        _text = new string[document.NumberOfPages];
        _hasText = new bool[document.NumberOfPages];
    }

    /// <summary>Open the words of the document <paramref name="bytes"/> hold.</summary>
    public static RedactPageWords Open(byte[] bytes) =>
        new(UglyToad.PdfPig.PdfDocument.Open(bytes));

    /// <summary>How many pages the document has.</summary>
    public int Pages => _text.Length;

    /// <summary>Whether a page reads any text at all.</summary>
    public bool HasText(int page)
    {
        lock (_gate)
        {
            // Reading fills _hasText as well, so this answer is never the array's default false
            // for an unread page.
            Read(page);
            return _hasText[page - 1];
        }
    }

    /// <summary>Whereabouts each of it is, for the redactor to draw its box in front of it.</summary>
    /// <remarks>
    /// The words are joined as the text tool joins them, so the pattern that found a code finds it here
    /// as well.
    /// </remarks>
    /// <remarks>
    /// Each box reaches a little past the match on every side: 0.18 of its height, at least one point.
    /// </remarks>
    public IReadOnlyList<RedactMatch> Find(string words, CancellationToken cancellationToken = default)
    {
        List<RedactMatch> matches = [];
        // A blank or null key yields no pattern, and then no page is read at all.
        Regex? expression = Expression(words);
        if (expression is not (null))
            for (int page = 1; page <= Pages; page++)
            {
                // Checked once per page, so a cancel stops between pages rather than partway
                // through one.
                cancellationToken.ThrowIfCancellationRequested();
                matches.AddRange(Find(page, expression));
            }

        return matches;
    }

    /// <summary>The pages the document reads no text from at all.</summary>
    public IReadOnlyList<int> WithoutText()
    {
        lock (_gate)
        {
            List<int> pages = [];
            for (int page = 1; page <= Pages; page++)
            {
                Read(page);
                if (!_hasText[page - 1])
                    pages.Add(page);
            }

            return pages;
        }
    }

    /// <summary>
    /// Whereabouts, on one page, the words are.
    /// </summary>
    /// <remarks>
    /// The page is read where it is asked for, and its reading is all that is kept of it: a caller
    /// reading from wherever it has got to does not pay to be walked through from the first page.
    /// </remarks>
    public IReadOnlyList<RedactMatch> FindOnPage(int page, string words)
    {
        Regex? expression = Expression(words);
        return expression is null ? [] : Find(page, expression);
    }

    private static Regex? Expression(string words)
    {
        // Null is treated the same as empty, so a missing key finds nothing instead of throwing.
        string key = (words ?? string.Empty).Trim();
        return key.Length is 0
            ? null
            : RedactFinder.Patterns(new RedactOptions
            {
                Terms = [new RedactTerm(key) { WholeWord = false }],
            })[0].Expression;
    }

    private List<RedactMatch> Find(int page, Regex expression)
    {
        lock (_gate)
        {
            Read(page);
            List<RedactMatch> found = [];
            // The cheap joined text is tested first, so word positions are built only for pages
            // that can hold a match.
            if (!expression.IsMatch(_text[page - 1]))
                return found;

            List<(string, IReadOnlyList<(double Left, double Bottom, double Right, double Top)>)> words = [];
            words.AddRange(
                RedactFinder.WordsOf(_document.GetPage(page))
                    .Select(word => (word.Text, word.Letters)));
            Pdf.PageText text = new(words);
            foreach (Match hit in expression.Matches(text.Text))
            {
                List<RedactBox> boxes =
                    text.Boxes(hit.Index, hit.Length)
                        .Select(line =>
                        {
                            (double left, double bottom, double right, double top) = line;
                            // A floor of 4 points keeps a flat line from getting a sliver of a
                            // box; a 10-point line grows by 1.8 on every side, a 3-point line by
                            // 1.
                            double height = Math.Max(top - bottom, 4);
                            double over = Math.Max(1, height * 0.18);
                            return new RedactBox(page, left - over, bottom - over, right + over, top + over)
                            {
                                Why = "drawn by hand",
                            };
                        })
                        .ToList();
                // A match whose boxes come back empty is dropped rather than reported with nothing
                // to draw.
                if (boxes.Count > 0)
                    found.Add(new RedactMatch(page, hit.Value, boxes));
            }

            return found;
        }
    }

    private void Read(int page)
    {
        // Pages count from 1; any number outside 1 to Pages throws before either array is touched.
        if (page < 1 || page > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(page));

        if (_text[page - 1] is not null)
            return;
        UglyToad.PdfPig.Content.Page read = _document.GetPage(page);
        _hasText[page - 1] = RedactFinder.HasText(read);
        // Words are joined by single spaces so the pre-check in Find sees the same spacing as the
        // pattern expects.
        _text[page - 1] = string.Join(
            ' ',
            RedactFinder.WordsOf(read).Select(word => word.Text));
    }

    /// <inheritdoc/>
    public void Dispose() => _document.Dispose();
}
