namespace Quabelio.Engines.Bundle;

/// <summary>Turns a list of values into the value for each document of a bundle.</summary>
/// <remarks>
/// <para>
///     A row of the list is matched by its file, its document number, its tab or its title,
///     and only when exactly one of the documents stands out by that &mdash; every row that cannot
///     be used is given a note instead.
/// </para>
/// </remarks>
public static class BundleValues
{
    /// <summary>Which row of the table goes with each document, with notes on the rows that were not used.</summary>
    public static ValueMatch Match(ValueTable table, int column, MatchBy by, IReadOnlyList<DocumentKey> documents)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(documents);
        var rowOf = new Dictionary<int, int>();
        var notes = new List<string>();
        for (var r = 0; r < table.Rows.Count; r++)
        {
            var value = table.Cell(r, column);
            if (value.Length == 0)
            {
                // A wholly blank row says nothing; a row with other values but no name gets a
                // note.
                if (table.Rows[r].Any(cell => cell.Length > 0))
                {
                    // Data rows start on line two of the list, after the heading row, so row r is
                    // reported as r + 2.
                    notes.Add($"Row {r + 2}: the {table.Headings[column]} column is empty, so it names no document.");
                }

                continue;
            }

            var matched = documents.Where(document => Same(document, value, by)).ToList();
            if (matched.Count == 0)
            {
                notes.Add($"Row {r + 2}: no document in the list matches “{value}”.");
                continue;
            }

            // A value that fits two or more documents is left unused rather than guessed between.
            if (matched.Count > 1)
            {
                notes.Add($"Row {r + 2}: “{value}” matches {matched.Count} documents, so it was not used for any of them.");
                continue;
            }

            // The first row to name a document keeps it; later rows naming the same one are only
            // noted.
            if (rowOf.ContainsKey(matched[0].Index))
            {
                notes.Add($"Row {r + 2}: “{value}” was matched by an earlier row too; the earlier row was used.");
                continue;
            }

            rowOf[matched[0].Index] = r;
        }

        // Documents that no row reached are reported by index so they can be left without a value.
        var emptyIndexes = documents.Where(document => !rowOf.ContainsKey(document.Index)).Select(document => document.Index).ToList();
        return new ValueMatch(rowOf, notes, emptyIndexes);
    }

    /// <summary>The column where the list seems to keep the documents' names, with how they match.</summary>
    public static (int Column, MatchBy By) Guess(ValueTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var heads = table.Headings.Select(heading => heading.Trim().ToLowerInvariant()).ToList();
        (string[] Heads, MatchBy By)[] ways = [(FileHeads, MatchBy.FileName), (IdHeads, MatchBy.DocumentId), (TabHeads, MatchBy.Tab), (TitleHeads, MatchBy.Description)];
        foreach (var (wanted, by) in ways)
        {
            // Each kind of heading is tried in turn, so a file column wins over an id column, then
            // tab, then title, whatever their places.
            var found = heads.FindIndex(heading => wanted.Contains(heading));
            if (found >= 0)
            {
                return (found, by);
            }
        }

        // With no known heading, the first column is taken as file names.
        return (0, MatchBy.FileName);
    }

    /// <summary>Reads the list. Nothing here cares why a cell sits where it does.</summary>
    public static ValueTable ReadTable(string path)
    {
        // Rows with only blank cells are dropped before the count, so a list of headings and blank
        // lines has no data.
        var rows = BundleIndexCsv.ReadRows(path).Where(row => row.Any(cell => cell.Trim().Length > 0)).ToList();
        if (rows.Count < 2)
        {
            throw new InvalidDataException("It has no rows under its headings.");
        }

        // Rows can be ragged; the widest row sets the column count and missing headings become
        // "Column n", one-based.
        var columns = rows.Max(row => row.Count);
        var headings = Enumerable.Range(0, columns).Select(column =>
        {
            var heading = rows[0].ElementAtOrDefault(column)?.Trim();
            return string.IsNullOrEmpty(heading) ? $"Column {column + 1}" : heading;
        }).ToList();
        var data = new List<IReadOnlyList<string>>();
        data.AddRange(rows.Skip(1).Select<List<string>, IReadOnlyList<string>>(row => [.. row.Select(cell => cell.Trim())]));
        return new ValueTable(headings, data);
    }

    /// <summary>Whether this list's value names the document, in the way that column is being used.</summary>
    private static bool Same(DocumentKey document, string value, MatchBy by) => by switch
    {
        MatchBy.FileName => string.Equals(Leafname(document.SourcePath), Leafname(value), StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(Leafname(document.SourcePath)), Leafname(value), StringComparison.OrdinalIgnoreCase),
        MatchBy.DocumentId => document.DocumentId.Length > 0 && string.Equals(document.DocumentId.Trim(), value, StringComparison.OrdinalIgnoreCase),
        MatchBy.Tab => string.Equals(Bare(document.Tab), Bare(value), StringComparison.OrdinalIgnoreCase),
        _ => Key(document.Title).Length > 0 && Key(document.Title) == Key(value)
    };

    /// <summary>A tab without the word "tab" in front of it.</summary>
    private static string Bare(string tab) => tab.Trim().StartsWith("tab ", StringComparison.OrdinalIgnoreCase) ? tab.Trim()[4..].Trim() : tab.Trim();

    /// <summary>
    /// Titles match on letters and digits alone, so "Letter, 3 May" and "letter 3 may" give the
    /// same key.
    /// </summary>
    private static string Key(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The headings that sit over a document's name, for each way of being matched.</summary>
    private static readonly string[] FileHeads = ["file", "filename", "file name", "path", "file path", "document file", "source"];

    private static readonly string[] IdHeads = ["document id", "doc id", "id", "document no", "doc no", "document number", "bates", "bates number"];
    private static readonly string[] TabHeads = ["tab", "tab no", "tab number", "no", "number", "#"];
    private static readonly string[] TitleHeads = ["document", "description", "title", "document description", "name"];

    /// <summary>A file name taken out of however the list wrote a value, slashes included.</summary>
    private static string Leafname(string value) => Path.GetFileName(value.Replace('\\', '/').Split('/').Last());
}
