using System.Globalization;
using System.Text.RegularExpressions;

namespace Quabelio.Engines.Bates;

/// <summary>
/// Plans where a Bates block will be placed, without touching any file.
///
/// The layout is decided once, up front, so the numbers a preview shows and the numbers that are
/// stamped come from the same plan.
/// </summary>
public static partial class BatesPlanner
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    private static readonly string[] Months =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>The tokens a stamp line may use, in the order the picker lists them.</summary>
    public static readonly IReadOnlyList<StampToken> Tokens =
    [
        new("{bates}", "Production number", "The running number: prefix, padded number and suffix, such as ABC000123."),
        new("{id}", "Document ID", "The document’s own ID, typed or imported for it."),
        new("{idon}", "Document ID, counted on", "The ID on its first page, then counted on page by page: ABC.001.001.0004, ABC.001.001.0005 …"),
        new("{conf}", "Confidentiality", "The document’s own marking, such as CONFIDENTIAL, taken from a spreadsheet of IDs."),
        new("{page}", "Page in document", "1, 2, 3 … starting again in each document. {page:4} pads it to 0001."),
        new("{pages}", "Pages in document", "How many pages the document has."),
        new("{doc}", "Document number", "1, 2, 3 … one per document, padded as set."),
        new("{n}", "Running page count", "1, 2, 3 … through every page of every document, without a prefix."),
        new("{total}", "Total pages", "How many pages there are in all the documents together."),
        new("{file}", "File name", "The document’s file name, without .pdf."),
        new("{date}", "Today’s date", "Such as 27 September 2026."),
    ];

    /// <summary>
    /// Plans the production.
    ///
    /// Every document with no problem gets its numbers; a document with a problem gets none at all
    /// and keeps its page count, so every page after it is still measured. The caller stamps exactly
    /// the documents that can be.
    /// </summary>
    public static IReadOnlyList<PlannedDocument> Plan(
        IReadOnlyList<(BatesDocument Document, int PageCount, string? Problem)> documents,
        BatesOptions options,
        DateTime? today = null)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(options);

        var now = today ?? DateTime.Today;
        var date = now.Day.ToString(Culture) + " "
            + Months[now.Month - 1] + " "
            + now.Year.ToString(Culture);

        // Only documents without a problem count toward {total}. Documents with zero pages still
        // pass this filter but add nothing. The sum is taken as long so that many large page
        // counts cannot overflow an int.
        var total = documents.Where(d => d.Problem is null).Sum(d => (long)d.PageCount);
        var planned = new List<PlannedDocument>();
        long running = 0;
        var number = options.Numbering.Start;
        var docNumber = options.FirstDocument;
        var hasBates = options.Stamps.Any(s => s.Text.Contains("{bates}", StringComparison.OrdinalIgnoreCase));
        // Where each segment's counter next begins, kept between the documents that share it.
        var matrix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < documents.Count; i++)
        {
            var (document, pages, problem) = documents[i];
            // A document with a problem, or with zero or fewer pages, is listed with no texts or
            // numbers. It does not move the running count, the Bates number or the document
            // number, so the documents after it are numbered as if it were absent.
            if (problem is not null || pages <= 0)
            {
                planned.Add(new PlannedDocument
                {
                    Order = i + 1,
                    Document = document,
                    Pages = Math.Max(0, pages),
                    Texts = [],
                    FirstNumber = string.Empty,
                    LastNumber = string.Empty,
                    FirstRunning = running + 1,
                    Problem = problem ?? "It has no pages.",
                });
                continue;
            }

            // The segment the document is numbered within. Empty values fall back to the numbering's
            // own parts.
            var box = document.Box.Trim().Length > 0 ? document.Box.Trim() : options.Numbering.Parts?.Box.Trim() ?? string.Empty;
            var folder = document.Folder.Trim().Length > 0 ? document.Folder.Trim() : options.Numbering.Parts?.Folder.Trim() ?? string.Empty;
            // Box "A" with folder "B" gives the key "A/B". The dictionary ignores case, so "a/b"
            // shares the same counter.
            var segment = box + "/" + folder;

            // Restarting ignores the segment memory, so each document starts again at Start. With
            // no parts set, the counter just carries on from the previous document, whatever its
            // box or folder.
            if (options.Numbering.RestartEachDocument)
                number = options.Numbering.Start;
            else if (options.Numbering.Parts is not null)
                number = matrix.TryGetValue(segment, out var remembered) ? remembered : options.Numbering.Start;

            var firstRunning = running + 1;
            var firstNumber = number;
            // A step of zero or a negative step is treated as 1, so numbers always rise within a
            // segment.
            var step = Math.Max(1L, options.Numbering.Step);
            var numberBeforeDocument = number;
            var texts = new List<IReadOnlyList<string>>();
            var numbers = new List<string>();

            for (var page = 1; page <= pages; page++)
            {
                running++;

                var values = new Values(
                    Bates: options.Numbering.Format(number, docNumber, document.Box, document.Folder),
                    Id: document.DocumentId,
                    Page: page,
                    Pages: pages,
                    Doc: docNumber,
                    DocDigits: options.DocumentDigits,
                    Running: running,
                    Total: total,
                    File: FileStem(document.SourcePath),
                    Date: date,
                    Conf: document.Confidentiality.Trim());

                texts.Add([.. options.Stamps.Select(s => Fill(s.Text, values))]);
                // Page numbers are collected only when some stamp line uses {bates}. Otherwise
                // Numbers stays empty and First and Last are blank.
                if (hasBates)
                    numbers.Add(values.Bates);
                // Records the number this page used before the step, so after the loop it holds
                // the number of the last page. That is what LastNumber formats.
                numberBeforeDocument = number;
                number += step;
            }

            // Stored after the page loop, so this is the number the next page would have taken. A
            // later document in the same box and folder picks up exactly there.
            matrix[segment] = number;

            planned.Add(new PlannedDocument
            {
                Order = i + 1,
                Document = document,
                Pages = pages,
                Texts = texts,
                Numbers = numbers,
                FirstNumber = hasBates ? options.Numbering.Format(firstNumber, docNumber, document.Box, document.Folder) : string.Empty,
                LastNumber = hasBates ? options.Numbering.Format(numberBeforeDocument, docNumber, document.Box, document.Folder) : string.Empty,
                FirstRunning = firstRunning,
            });
            docNumber++;
        }

        return planned;
    }

    /// <summary>One planned line, filled in for the first page of the production, for the preview.</summary>
    public static string Example(string text, BatesOptions options, string documentId = "ABC.001.001.0001", string file = "Statement of claim")
        => Fill(text, new Values(
            Bates: options.Numbering.Format(options.Numbering.Start, options.FirstDocument),
            Id: documentId,
            Page: 1,
            Pages: 12,
            Doc: options.FirstDocument,
            DocDigits: options.DocumentDigits,
            Running: 1,
            Total: 240,
            File: file,
            Date: "27 September 2026",
            Conf: "CONFIDENTIAL"));

    /// <summary>Any token in a line the app does not know, so it can be flagged rather than printed.</summary>
    public static IReadOnlyList<string> UnknownTokens(string text)
        => [..TokenPattern().Matches(text)
            .Select(match => match.Groups["name"].Value.ToLowerInvariant())
            .Where(name => name is not ("bates" or "pages" or "total" or "id" or "idon" or "conf"
                or "page" or "file" or "date" or "doc" or "n"))
            .Distinct().Select(name => "{" + name + "}")];

    private sealed record Values(
        string Bates,
        string Id,
        int Page,
        int Pages,
        int Doc,
        int DocDigits,
        long Running,
        long Total,
        string File,
        string Date,
        string Conf);

    private static string Fill(string text, Values values) => TokenPattern().Replace(text, match =>
    {
        var token = match.Groups["name"].Value.ToLowerInvariant();
        // A width set in braces, such as {page:4}; otherwise the document's own digit count.
        var width = match.Groups["width"].Success && int.TryParse(match.Groups["width"].Value, NumberStyles.None, Culture, out var w)
            ? Math.Clamp(w, 1, 12) : 0;

        return token switch
        {
            "bates" => values.Bates,
            "id" => values.Id,
            "idon" => CountOn(values.Id, values.Page - 1),
            "conf" => values.Conf,
            "page" => Pad(values.Page, 0),
            "pages" => Pad(values.Pages, 0),
            "doc" => Pad(values.Doc, values.DocDigits),
            "n" => Pad(values.Running, 0),
            "total" => Pad(values.Total, 0),
            "file" => values.File,
            "date" => values.Date,
            _ => match.Value,
        };

        // PadLeft never shortens anything. 123 padded to 2 stays 123, and 5 padded to 4 becomes
        // 0005.
        string Pad(long number, int fallback)
            => number.ToString(Culture).PadLeft(width > 0 ? width : fallback, '0');
    });

    /// <summary>
    /// The width part allows only one or two digits, so {page:123} does not match and is printed as
    /// it stands.
    /// </summary>
    [GeneratedRegex(@"\{(?<name>[A-Za-z]+)(?::(?<width>\d{1,2}))?\}")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// An ID counted on by <paramref name="by"/> pages, keeping its prefix and padding:
    /// ABC.001.001.0004 by 3 is ABC.001.001.0007. An ID with no number in it is just repeated.
    /// </summary>
    public static string CountOn(string id, long by)
    {
        id = id.Trim();
        if (id.Length == 0)
            return string.Empty;

        // The last run of digits is the one counted, whatever comes after it. In
        // ABC.001.001.0004-A, the 0004 becomes 0007 and "-A" is kept.
        var end = id.Length;
        while (end > 0 && !char.IsAsciiDigit(id[end - 1]))
            end--;
        var start = end;
        while (start > 0 && char.IsAsciiDigit(id[start - 1]))
            start--;

        if (start == end)
            // No number in the ID at all, so there is nothing to count on.
            return by == 0 ? id : id + " " + (by + 1).ToString(Culture);

        var digits = id[start..end];
        // A long run of digits can overflow long.Parse and throw.
        var number = long.Parse(digits, Culture) + by;
        // The original digit width is kept as a minimum. 0999 counted on by 1 gives 1000, and 99
        // counted on by 1 gives 100, which grows longer than the digits it replaced.
        return id[..start] + number.ToString(Culture).PadLeft(digits.Length, '0') + id[end..];
    }

    /// <summary>
    /// IDs that appear against more than one document.
    ///
    /// Two documents can carry the same ID — a repeated exhibit is the usual reason — but once an ID
    /// is counted on, the second one’s own number no longer matches what is printed. This is not a
    /// validation but a warning to show before the stamping.
    /// </summary>
    public static IReadOnlyList<(string Id, IReadOnlyList<int> Documents)> DuplicateIds(
        IReadOnlyList<BatesDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // IDs are trimmed and compared without case, and blank IDs are skipped. The IDs reported
        // are the 1-based positions of the documents. The first spelling seen is the one shown for
        // the group.
        return documents
            .Select((document, index) => (Id: document.DocumentId.Trim(), Index: index + 1))
            .Where(pair => pair.Id.Length > 0)
            .GroupBy(pair => pair.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => (Id: group.First().Id, Documents: (IReadOnlyList<int>)group.Select(pair => pair.Index).ToList()))
            .ToList();
    }

    /// <summary>
    /// Documents whose ID sorts before the one before it, so the bundle does not read correctly
    /// from top to bottom.
    /// </summary>
    public static IReadOnlyList<(int Order, string Id, string Previous)> OutOfOrderIds(
        IReadOnlyList<BatesDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var order = new List<(int, string, string)>();
        string? previous = null;
        for (var i = 0; i < documents.Count; i++)
        {
            var id = documents[i].DocumentId.Trim();
            // Blank IDs are skipped without resetting the previous ID, so each ID is compared with
            // the last non-blank one before it.
            if (id.Length == 0)
                continue;
            if (previous is not null && Quabelio.Engines.Bundle.NaturalOrder.Instance.Compare(id, previous) < 0)
                order.Add((i + 1, id, previous));
            // Moves forward even after an out-of-order ID, so a single misplaced document is
            // reported once, not for every document after it.
            previous = id;
        }
        return order;
    }

    /// <summary>
    /// Counted-on IDs that overlap the document after them.
    ///
    /// Counting on by page runs past the end of a document as soon as its last page's ID reaches the ID
    /// of the next document: ABC.DIR.01 on a two-page document ends on ABC.DIR.02, and a document right
    /// after it that begins on ABC.DIR.02 then repeats an ID already printed.
    ///
    /// Only documents that can be stamped and carry an ID are compared, each with the next such one.
    /// </summary>
    public static IReadOnlyList<(int Order, string Id, string Next)> CountOnOverlaps(IReadOnlyList<PlannedDocument> planned)
    {
        ArgumentNullException.ThrowIfNull(planned);
        var overlaps = new List<(int, string, string)>();

        // Documents that cannot be stamped, and those with no ID, are dropped before pairing. This
        // lets a document be compared with the next stampable one across any gap.
        var stampable = planned.Where(document => document.CanStamp && document.Document.DocumentId.Trim().Length > 0).ToList();
        for (var i = 0; i + 1 < stampable.Count; i++)
        {
            var first = stampable[i].Document.DocumentId.Trim();
            var next = stampable[i + 1].Document.DocumentId.Trim();
            // The ID of the document's last page, counted on from its first.
            var counted = CountOn(first, stampable[i].Pages - 1);
            if (SameStem(counted, next, out var number, out var nextNumber) && number >= nextNumber)
                overlaps.Add((stampable[i].Order, counted, next));
        }

        return overlaps;
    }

    /// <summary>The two numbers two IDs carry, when they carry numbers in the same series.</summary>
    private static bool SameStem(string a, string b, out long aNumber, out long bNumber)
    {
        aNumber = bNumber = 0;
        var left = Split(a);
        var right = Split(b);
        if (left is null || right is null
            || !string.Equals(left.Value.Stem, right.Value.Stem, StringComparison.OrdinalIgnoreCase)
            || left.Value.Suffix != right.Value.Suffix)
            return false;
        // NumberStyles.None accepts the digits and nothing else. A run too long for a long returns
        // false, so that pair is simply not flagged.
        return long.TryParse(left.Value.Digits, NumberStyles.None, Culture, out aNumber)
            && long.TryParse(right.Value.Digits, NumberStyles.None, Culture, out bNumber);
    }

    /// <summary>An ID split into its letters, its digits and the letters and punctuation after them.</summary>
    internal static (string Stem, string Digits, string Suffix)? Split(string id)
    {
        var end = id.Length;
        while (end > 0 && !char.IsAsciiDigit(id[end - 1]))
            end--;
        var start = end;
        while (start > 0 && char.IsAsciiDigit(id[start - 1]))
            start--;
        // No number in the ID at all, so there is no series for it to clash in.
        return start == end ? null : (id[..start], id[start..end], id[end..]);
    }

    private static string FileStem(string path)
    {
        var name = path.Replace('\\', '/').Split('/').Last();
        var dot = name.LastIndexOf('.');
        // A leading dot, as in ".pdf", is not treated as an extension, so the name is kept whole.
        // Only the last extension is removed.
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>The text with characters not allowed in a file name replaced by underscores.</summary>
    internal static string Safe(string text)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var c in text)
            builder.Append(Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '_' : c);
        return builder.ToString().Trim();
    }
}
