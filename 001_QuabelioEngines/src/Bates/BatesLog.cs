using System.Globalization;
using System.Text;
using System.Xml;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Email;

namespace Quabelio.Engines.Bates;

/// <summary>
/// The record a Bates run leaves behind: a row for each document, and in a
/// spreadsheet a row for each page too. A later run reads it to learn where
/// the numbering left off.
/// </summary>
public static class BatesLog
{
    /// <summary>The record's name, wherever it is written.</summary>
    public const string Name = "Production log";

    /// <summary>Its name before. Found still, to carry a run on.</summary>
    public const string FormerName = "Bates log";

    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    static readonly string[] Headings =
    [
        "Order", "Original file", "Stamped file", "Document ID", "Family",
        "Host ID", "First stamp", "Last stamp", "Pages", "First number",
        "Last number", "Attachments", "Pages shrunk",
        "Covered by the stamp's box", "Outcome", "Reason",
        "Original SHA-256", "Original unchanged", "Stamped file SHA-256"
    ];

    /// <summary>
    /// Writes the record, sorted as the documents are, beside the output it
    /// describes. A spreadsheet, formatted; or a comma separated file.
    /// </summary>
    public static string Write(BatesResult result, BatesOptions options)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(options);

        if (options.Log == LogFormat.Csv)
        {
            var text = OutputFiles.Unique(result.OutputFolder, Name + ".csv");

            var builder = new StringBuilder();

            builder.AppendLine(string.Join(",", Headings.Select(EmailConversionJob.Csv)));

            foreach (var document in result.Documents)
            {
                // Numbers are written bare so a spreadsheet opening the file reads them as
                // numbers; every other cell is quoted as the CSV rules need.
                builder.AppendLine(string.Join(",",
                    Cells(document).Select(cell => cell is int or long
                        ? Convert.ToString(cell, Culture)!
                        : EmailConversionJob.Csv(Convert.ToString(cell, Culture)!))));
            }

            // The byte order mark lets spreadsheet programs detect UTF-8 when opening the file.
            File.WriteAllText(text, builder.ToString(), new UTF8Encoding(true));

            return text;
        }

        // A spreadsheet: one sheet of documents, one of pages.
        var file = OutputFiles.Unique(result.OutputFolder, Name + ".xlsx");

        var headings = new List<object>
        {
            "Document", "Original file", "Page"
        };

        // One column per stamp, in the order the options list them, matching the order of each
        // page's texts added below.
        headings.AddRange(options.Stamps.Select(stamp => "Stamp (" + BatesJob.Slot(stamp.Slot) + ")"));

        headings.Add("Shrunk");
        headings.Add("Covered by the stamp's box");

        var rows = new List<IReadOnlyList<object>> { headings };

        // Documents not stamped have no page texts, so they appear on the documents sheet only.
        var stamped = result.Documents.Where(document => document.Stamped);

        foreach (var document in stamped)
        {
            for (var page = 0; page < document.Texts.Count; page++)
            {
                var row = new List<object>
                {
                    document.Order, Path.GetFileName(document.SourcePath!), page + 1
                };

                row.AddRange(document.Texts[page]);

                // Shrunk and Covered hold one-based page numbers, so the zero-based loop index is
                // raised by one.
                row.Add(document.Shrunk.Contains(page + 1) ? "Yes" : string.Empty);
                row.Add(document.Covered.Contains(page + 1) ? "Yes" : string.Empty);

                rows.Add(row);
            }
        }

        SimpleXlsx.Write(file,
        [
            // Column widths, one for each heading.
            new XlsxSheet("Documents",
                [
                    7, 38, 38, 18, 13, 18, 18, 18, 8, 18, 18, 40, 14, 18, 12, 50, 30, 12, 30
                ],
                [Headings.Cast<object>().ToList(), ..result.Documents.Select(Cells)]),
            new XlsxSheet("Pages",
                [
                    10, 38, 7, ..options.Stamps.Select(_ => 22d), 9, 18
                ],
                rows)
        ]);

        return file;
    }

    /// <summary>
    /// The log left by an earlier run in the folder the output was to go to,
    /// or null. A spreadsheet or a comma separated file, under the record's
    /// name or its former one.
    /// </summary>
    public static string? Earlier(string folder)
    {
        try
        {
            // Only the first match in enumeration order is returned, so with several records in
            // the folder which one is read is not fixed.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder)
                    .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".csv")
                    .FirstOrDefault(path => Path.GetFileName(path)
                        .StartsWith(Name, StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(path)
                            .StartsWith(FormerName, StringComparison.OrdinalIgnoreCase))
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a file in the output folder is one a run here left behind,
    /// rather than something a member put there. Judged by its name and
    /// extension.
    /// </summary>
    public static bool IsOwnRecord(string path)
    {
        var stem = Path.GetFileName(path);

        // The production list's name counts too.
        return Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".csv"
            && (stem.StartsWith(Name, StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith(FormerName, StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("Production list", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every place a run of Bates numbering has left off, read from one
    /// earlier record, in the order each series first appears. More than one
    /// where the record holds stamps of more than one series: each one's own
    /// prefix, its own next number, the number of documents under it.
    /// <see cref="BatesCarryOn.IsLatest"/> marks the series of the record's
    /// last numbered row.
    /// </summary>
    /// <remarks>
    /// Read on the record's own cells, not the output's content.
    /// </remarks>
    public static IReadOnlyList<BatesCarryOn> CarryOnSeries(string logPath)
    {
        List<List<string>> rows;

        try
        {
            rows = BundleIndexCsv.ReadRows(logPath);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or XmlException)
        {
            // An unreadable or malformed record is treated as no record, so a run starts fresh
            // rather than failing.
            return Array.Empty<BatesCarryOn>();
        }

        // A heading row with nothing under it carries nothing on.
        if (rows.Count < 2)
        {
            return Array.Empty<BatesCarryOn>();
        }

        // Rows whose last number holds no number, such as those of documents
        // not stamped, are skipped below.

        int Column(string name) => rows[0].FindIndex(heading =>
            string.Equals(heading.Trim(), name, StringComparison.OrdinalIgnoreCase));

        var number = Column("Last number");
        var stamp = Column("Last stamp");

        // The last number, or failing that column the last stamp.
        number = number < 0 ? stamp : number;

        if (number < 0)
        {
            return Array.Empty<BatesCarryOn>();
        }

        // Grouped by the prefix's series key and the suffix, so that stamps
        // written alike carry on one series. The last row read marks the
        // latest.
        var entries = new List<(string Key, BatesCarryOn Carry)>();
        string? latest = null;

        foreach (var row in rows.Skip(1))
        {
            var last = number < row.Count ? row[number].Trim() : string.Empty;

            if (last.Length > 0)
            {
                // A last number of digits alone is read as the last stamp
                // where that stamp ends in the same number, so that its
                // prefix and suffix are kept.
                if (last.All(char.IsAsciiDigit) && stamp >= 0 && stamp < row.Count)
                {
                    var carried = row[stamp].Trim();
                    var from = System.Text.RegularExpressions.Regex.Matches(carried, "\\d+").LastOrDefault();

                    if (from is not null
                        && long.TryParse(from.Value, NumberStyles.None, Culture, out var shown)
                        && long.TryParse(last, NumberStyles.None, Culture, out var within)
                        && shown == within)
                    {
                        last = carried;
                    }
                }
            }

            // The last run of digits is the number; everything before is the prefix and after is
            // the suffix. For "ABC-001-0042" the prefix is "ABC-001-", the number 42 with 4
            // digits, and the next 43.
            var match = System.Text.RegularExpressions.Regex.Matches(last, "\\d+").LastOrDefault();

            if (match is null || !long.TryParse(match.Value, NumberStyles.None, Culture, out var started))
            {
                // Nothing to carry on from.
                continue;
            }

            var prefix = last[..match.Index];
            var suffix = last[(match.Index + match.Length)..];

            // The control character joins key and suffix so that no prefix or suffix text can make
            // two different pairs read as one key.
            var key = SeriesKey(prefix) + '\u0001' + suffix;

            // Set for every row that yields a number, so the series of the record's last numbered
            // row ends up as the latest, whatever order the series first appear in.
            latest = key;

            var index = entries.FindIndex(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));

            var carry = new BatesCarryOn(prefix, started + 1, match.Length, suffix)
            {
                Last = last, Documents = 1
            };

            if (index < 0)
            {
                entries.Add((key, carry));
            }
            else
            {
                // Of two stamps in one series the later in natural order is
                // kept, and the count of documents runs on.
                var prior = entries[index].Carry;

                // A row whose stamp sorts at or before the one kept adds to the count without
                // replacing it, so rows out of order still leave the highest stamp of the series.
                var wins = NaturalOrder.Instance.Compare(last, prior.Last) <= 0;

                var chosen = wins
                    ? prior with { Documents = prior.Documents + 1 }
                    : carry with { Documents = prior.Documents + 1 };

                entries[index] = (key, chosen);
            }
        }

        var found = new List<BatesCarryOn>();

        found.AddRange(entries.Select(entry => entry.Carry with
        {
            IsLatest = string.Equals(entry.Key, latest, StringComparison.OrdinalIgnoreCase)
        }));

        return found;
    }

    /// <summary>
    /// The carry-on a record names, its latest: the one a run resuming from
    /// the whole of it carries on from.
    /// </summary>
    public static BatesCarryOn? CarryOn(string logPath)
    {
        var series = CarryOnSeries(logPath);

        // Falls back to the last series found where none is marked latest, and gives null for a
        // record with no numbered rows.
        return series.FirstOrDefault(carry => carry.IsLatest) ?? series.LastOrDefault();
    }

    /// <summary>
    /// The key a series is grouped by. Where the stem ends in a separator
    /// and is made of enough groups, the last of them all digits, that last
    /// group is left out, so that stamps differing only in it are one series.
    /// </summary>
    static string SeriesKey(string stem)
    {
        // A stem not ending in one of the separators has no groups to drop and is its own key.
        if (stem.Length == 0 || !".-_ ".Contains(stem[^1], StringComparison.Ordinal))
        {
            return stem;
        }

        var groups = stem[..^1].Split(stem[^1]);

        var box = groups[0].Any(char.IsLetter);

        // A stem with fewer than four groups stays whole, except one of exactly three whose first
        // group holds no letter; and the last group must be all digits. "ABC.001.002." stays
        // whole, "001.002.003." keys as "001.002.", "ABC.001.002.003." as "ABC.001.002.".
        if (groups.Length < 4 && (groups.Length != 3 || box) || !groups[^1].All(char.IsAsciiDigit))
        {
            return stem;
        }

        return string.Join(stem[^1], groups[..^1]) + stem[^1];
    }

    /// <summary>
    /// A full record of one document: the cells the report carries, in the
    /// order its headings sit in.
    /// </summary>
    internal static List<object> Cells(StampedDocument document)
    {
        return
        [
            document.Order,
            Path.GetFileName(document.SourcePath!),
            document.OutputPath is not null
                ? Path.GetFileName(document.OutputPath)
                : document.SetAside is not null
                    ? Path.GetFileName(document.SetAside)
                    : string.Empty,
            document.DocumentId,
            document.FamilyId,
            document.HostId,
            document.FirstStamp,
            document.LastStamp,
            document.Pages > 0 ? (object)document.Pages : null,
            document.FirstNumber,
            document.LastNumber,
            document.Attachments,
            document.Shrunk.Count == 0 ? string.Empty : Ranges(document.Shrunk),
            document.Covered.Count == 0 ? string.Empty : Ranges(document.Covered),
            document.Stamped ? "Stamped" : "Not stamped",
            document.Problem ?? string.Empty,
            document.Sha256,
            document.SourceUnchanged ? "Yes" : "NO",
            document.OutputSha256
        ];
    }

    /// <summary>
    /// Page numbers written as ranges: 3, 4, 5, 9 as "3-5, 9".
    /// </summary>
    public static string Ranges(IReadOnlyList<int> pages)
    {
        var ranges = new List<string>();

        // Pages are expected in ascending order without duplicates; a repeated or out-of-order
        // number starts a new range. An empty list gives an empty string.
        for (var i = 0; i < pages.Count; i++)
        {
            var start = pages[i];

            while (i + 1 < pages.Count && pages[i + 1] == pages[i] + 1)
            {
                i++;
            }

            ranges.Add(start == pages[i]
                ? start.ToString(Culture)
                : start.ToString(Culture) + "-" + pages[i].ToString(Culture));
        }

        return string.Join(", ", ranges);
    }
}

/// <summary>
/// Where a run of Bates numbering left off in a record made earlier, which
/// is what lets a later run carry the numbering on on its own.
/// </summary>
public sealed record BatesCarryOn(string Prefix, long Next, int Digits, string Suffix)
{
    /// <summary>The last number a run stamped: the evidence the carry-on is read from.</summary>
    public string Last { get; init; } = string.Empty;

    /// <summary>How many documents the run stamped under the one prefix.</summary>
    public int Documents { get; init; }

    /// <summary>Whether this is the latest of a record's carry-ons: where a run that is being stamped now continues.</summary>
    public bool IsLatest { get; init; }

    /// <summary>
    /// The numbering to use for a run that was asked to carry on from this
    /// record, and the start to resume at where one is known. A prefix that
    /// ends in a separator is read as its groups and carried on in the
    /// numbering's parts; any other is carried on as a plain prefix.
    /// </summary>
    public (BatesNumbering Numbering, int? ResumedStart) Continue(BatesNumbering current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Only a prefix ending in a separator is split into groups; an empty prefix or any other
        // goes to the plain prefix at the end.
        if (Prefix.Length > 0 && ".-_ ".Contains(Prefix[^1], StringComparison.Ordinal))
        {
            // The prefix, less its separator, split into its groups.
            var pieces = Prefix[..^1].Split(Prefix[^1]).ToList();

            // Empty pieces, as from a doubled separator, and a single group where the run has no
            // parts, fall back to a plain prefix.
            if (pieces.Count > 0 && !pieces.Any(piece => piece.Length == 0)
                && (pieces.Count > 1 || current.Parts is not null))
            {
                // A first group holding any letter is taken as the letter prefix; groups of digits
                // only are all numbering parts.
                var letter = pieces[0].Any(char.IsLetter) ? pieces[0] : string.Empty;

                var groups = letter.Length > 0 ? pieces.Skip(1).ToList() : pieces;

                string? box = null, folder = null, document = null;

                var recorded = current.Parts;
                // True where the run numbers documents but not pages; then the document number
                // itself is the carried number, not a group of the prefix.
                var documented = recorded is not null
                    && recorded.UseDocument && !recorded.UsePage;

                // The parts the run's numbering uses, in order: which part
                // each group of the record is read as.
                var made = new List<string>();

                if (recorded is not null)
                {
                    made.AddRange(new[]
                    {
                        recorded.UseBox ? (string?)"box" : null,
                        recorded.UseFolder ? "folder" : null,
                        recorded.UseDocument && recorded.UsePage ? "document" : null
                    }.OfType<string>());
                }

                var names = new[] { "box", "folder", "document" };

                // The run's own parts are used only where their count matches the groups;
                // otherwise groups are read as box, folder, document in that order.
                var parts = made.Count == groups.Count
                    ? made
                    : names.Take(groups.Count).ToList();

                // More groups than there are parts, or a document group where
                // the run numbers documents: carried on as a plain prefix.
                if (groups.Count > names.Length
                    || documented && parts.Contains("document"))
                {
                    return (current with { Prefix = Prefix, Start = Next, Digits = Digits,
                        Suffix = Suffix, Parts = null }, null);
                }

                for (var index = 0; index < parts.Count; index++)
                {
                    switch (parts[index])
                    {
                        case "box":
                            box = groups[index];
                            break;
                        case "folder":
                            folder = groups[index];
                            break;
                        // Only "document" reaches the default, since parts holds nothing but the
                        // three names.
                        default:
                            document = groups[index];
                            break;
                    }
                }

                // The run's own parts, or the defaults, for what the record
                // does not give.
                var made_ = recorded ?? new NumberParts();

                var parts_ = new NumberParts
                {
                    UsePrefix = letter.Length > 0,
                    UseBox = box is not null,
                    Box = box ?? made_.Box,
                    UseFolder = folder is not null,
                    Folder = folder ?? made_.Folder,
                    UseDocument = document is not null || documented,
                    DocumentDigits = document?.Length ?? (documented ? Digits : made_.DocumentDigits),
                    UsePage = !documented,
                    // The record's own separator, so that the run carries on
                    // under the same one.
                    Separator = Prefix[^1].ToString(CultureInfo.InvariantCulture)
                };

                var carried = current with
                {
                    Prefix = letter.Length > 0 ? letter : current.Prefix,
                    Suffix = Suffix, Parts = parts_,
                    // Where documents are numbered the run keeps its own
                    // start; otherwise it carries on from the record's next
                    // number.
                    Start = documented ? current.Start : Next,
                    Digits = documented ? current.Digits : Digits
                };

                // The start to resume at: the record's next number where
                // documents are numbered, otherwise the document group's
                // number plus one, where there is one.
                int? resumed = documented
                    ? (int)Math.Min(Next, int.MaxValue)
                    : document is null
                        || !int.TryParse(document, NumberStyles.None, CultureInfo.InvariantCulture, out var within)
                            ? null
                            : within + 1;

                return (carried, resumed);
            }
        }

        // A prefix not made of groups is carried on as it stands.
        return (current with { Prefix = Prefix, Start = Next, Digits = Digits, Suffix = Suffix, Parts = null },
            null);
    }
}
