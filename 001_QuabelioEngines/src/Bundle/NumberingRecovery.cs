/*
 * Reads an index CSV saved with an earlier edition of a bundle and rebuilds the page labels that
 * edition gave each document and the dividers and blank pages before it. FromIndexFile finds the
 * columns by heading and turns each row into a Row keyed by the full source path plus any
 * attachment name. It also gathers the tab, content hash and withdrawn lists. It then walks the
 * documents in volume and PDF page order, calling Between for the pages before each document and
 * Own for the document's own pages. Parse and Format split a label into a prefix and a trailing
 * number and rebuild labels counted from it. Pages that cannot be rebuilt are left out, and a note
 * for each goes into the list returned with the numbering.
 */
namespace Quabelio.Engines.Bundle;

using System.Globalization;

/// <summary>
/// Reads back the page numbering of an earlier edition of a bundle from the index file saved with that edition.
///
/// Documents are matched to the ones in the bundle now by the file that made them, and by the attachment name where the
/// document was an email attachment.
/// </summary>
public static class NumberingRecovery
{
    /// <summary>
    /// Invariant culture, so parsing numbers and formatting dates and labels does not depend on the
    /// machine's settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Throws InvalidDataException when the file cannot be read, holds only a heading row or lacks
    /// a required column. Otherwise it returns the frozen numbering with its notes.
    /// </summary>
    public static RecoveredNumbering FromIndexFile(string path, BundleOptions options)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(options);

        var name = Path.GetFileName(path);
        List<List<string>> rows;
        try
        {
            rows = BundleIndexCsv.ReadRows(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
        {
            // Each of these read failures reaches the caller as InvalidDataException naming the
            // file, with the first exception kept as the inner one.
            throw new InvalidDataException($"{name} could not be read: {e.Message}", e);
        }

        // The first row is the headings, so fewer than two rows means there are no documents.
        if (rows.Count < 2)
        {
            throw new InvalidDataException($"{name} has no documents in it.");
        }

        var headings = rows[0].Select(heading => heading.Trim()).ToList();

        // When a heading appears more than once, Tab and Section use its first column and every
        // other heading uses its last.
        int First(string heading) => headings.FindIndex(cell => string.Equals(cell, heading, StringComparison.OrdinalIgnoreCase));
        int Last(string heading) => headings.FindLastIndex(cell => string.Equals(cell, heading, StringComparison.OrdinalIgnoreCase));

        // A missing column (index -1) or a short row reads as an empty string, so optional columns
        // that are absent behave as blank.
        static string Cell(List<string> row, int column) =>
            column < 0 || column >= row.Count ? string.Empty : row[column].Trim();

        // NumberStyles.None takes plain digits only, so blank, signed, spaced or overflowing cells
        // give 0.
        static int Number(List<string> row, int column) =>
            int.TryParse(Cell(row, column), NumberStyles.None, Culture, out var n) ? n : 0;

        var tabColumn = First("Tab");
        var sectionColumn = First("Section");
        var outcomeColumn = Last("Outcome");
        var volumeColumn = Last("Volume");
        var firstLabelColumn = Last("First page");
        var lastLabelColumn = Last("Last page");
        var pagesColumn = Last("Pages");
        var pdfFirstColumn = Last("PDF first page");
        var pdfLastColumn = Last("PDF last page");
        var madeByColumn = Last("Made by");
        var sourceColumn = Last("Source");
        var hashColumn = Last("SHA-256");
        var subColumn = Last("Sub-section");
        var attachmentColumn = Last("Attachment");
        // Only these five columns are required. Any other column may be missing and then reads as
        // blank or 0.
        if (tabColumn < 0 || firstLabelColumn < 0 || lastLabelColumn < 0 || pdfFirstColumn < 0 || sourceColumn < 0)
        {
            throw new InvalidDataException(
                $"{name} is not an index file saved with a bundle by Quabelio: it has no Tab, First page, PDF first page and Source columns.");
        }

        var notRecovered = new List<string>();
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        var contents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var withdrawn = new List<string>();
        var documents = new List<Row>();
        // Rows whose cells are all blank are skipped.
        foreach (var row in rows.Skip(1).Where(row => row.Any(cell => cell.Trim().Length > 0)))
        {
            var sourcePath = Cell(row, sourceColumn);
            var madeBy = Cell(row, madeByColumn);
            if (sourcePath.Length == 0)
            {
                notRecovered.Add($"Tab {Cell(row, tabColumn)}: the index file does not say which file it was, so it cannot be matched to a document now.");
                continue;
            }

            // Lowercasing makes paths that differ only in case, such as Letter.PDF and letter.pdf
            // in one folder, give the same key. The attachment name appended below keeps its case.
            var key = SafeFullPath(sourcePath).ToLowerInvariant();
            var attachmentName = Cell(row, attachmentColumn);
            if (attachmentName.Length == 0)
            {
                // When the Attachment column is blank, the name is taken from a Made by value that
                // begins "Email attachment ".
                if (madeBy.StartsWith("Email attachment ", StringComparison.Ordinal))
                {
                    attachmentName = madeBy["Email attachment ".Length..].Trim();
                }
            }

            if (attachmentName.Length > 0)
            {
                key += "#" + attachmentName;
            }

            var document = new Row(key, Cell(row, tabColumn), Cell(row, sectionColumn), Cell(row, subColumn), Cell(row, outcomeColumn),
                Number(row, volumeColumn), Cell(row, firstLabelColumn), Cell(row, lastLabelColumn), Number(row, pagesColumn),
                Number(row, pdfFirstColumn), Number(row, pdfLastColumn));
            if (document.Tab.Length > 0)
            {
                // TryAdd keeps the tab of the first row for a repeated key.
                sources.TryAdd(key, document.Tab);
            }

            if (Cell(row, hashColumn).Length > 0)
            {
                // Hashes are matched ignoring case, and the first key seen for a hash is kept.
                contents.TryAdd(Cell(row, hashColumn), key);
            }

            if (string.Equals(document.Outcome, "Withdrawn", StringComparison.OrdinalIgnoreCase))
            {
                withdrawn.Add(key);
            }

            // Tabs, hashes and withdrawn keys come from every row with a source. Only rows with a
            // positive volume and PDF first page go on to numbering.
            if (document.Volume > 0 && document.PdfFirst > 0)
            {
                documents.Add(document);
            }
        }

        // True when every kept document has an empty First page. The loop below then runs over no
        // documents, and only the tab, hash and withdrawn lists are returned.
        var numbered = documents.Count > 0 && documents.All(document => document.FirstLabel.Length == 0);
        var pages = new List<FrozenPage>();
        if (numbered)
        {
            notRecovered.Add("That edition’s pages were not numbered, so only its tabs are kept.");
        }

        Row? previous = null;
        foreach (var document in numbered
                     ? new List<Row>()
                     : documents.OrderBy(document => document.Volume).ThenBy(document => document.PdfFirst).ToList())
        {
            // A previous document is passed only when it is in the same volume, so the first
            // document of each volume is handled as an opening document.
            var before = previous?.Volume == document.Volume ? previous : null;
            pages.AddRange(Between(before, document, options, notRecovered));
            pages.AddRange(Own(document, notRecovered));
            previous = document;
        }

        if (!numbered && options.NumberPages && options.NumberFrom != NumberFrom.Documents)
        {
            notRecovered.Add("The numbers on the cover and the index are not in the index file, so they are numbered as new pages.");
        }

        if (!numbered && options.BackPages.Count > 0)
        {
            notRecovered.Add("The numbers on your own pages at the end are not in the index file, so they are numbered as new pages.");
        }

        // The edition text is the file's last write time as "d MMMM yyyy" in invariant culture,
        // followed by the file name in brackets.
        var edition = $"{new DateTimeOffset(File.GetLastWriteTime(path)).ToString("d MMMM yyyy", Culture)} (from {name})";
        return new RecoveredNumbering(new FrozenNumbering
        {
            Edition = edition,
            Pages = pages,
            Tabs = sources,
            Contents = contents,
            Withdrawn = withdrawn,
        }, notRecovered);
    }

    /// <summary>
    /// The pages a document's own file gave it, numbered on from its first label.
    /// </summary>
    private static IEnumerable<FrozenPage> Own(Row document, List<string> notRecovered)
    {
        // A document with no first label or no page count gives no pages and adds no note.
        if (document.FirstLabel.Length == 0 || document.Pages <= 0)
        {
            yield break;
        }

        // A single page takes the First page label as it is, without parsing it.
        if (document.Pages == 1)
        {
            yield return new FrozenPage("page/" + document.Key + "/0", document.FirstLabel);
            yield break;
        }

        var first = Parse(document.FirstLabel);
        var last = Parse(document.LastLabel);
        // For example, A010 to A014 with Pages 5 passes. A010 to B014, or A010 to A020 with 5
        // pages, does not.
        if (first is null || last is null || first.Value.Prefix != last.Value.Prefix ||
            last.Value.Number - first.Value.Number != document.Pages - 1)
        {
            notRecovered.Add($"Tab {document.Tab}: its pages ran from {document.FirstLabel} to {document.LastLabel}, " +
                             "with numbers between that cannot be worked out, so its pages are numbered as new ones.");
            yield break;
        }

        for (var part = 0; part < document.Pages; part++)
        {
            // The identity is "page/{key}/{index}" with a zero-based index. Between builds the
            // same form to refer to the previous document's last page.
            yield return new FrozenPage("page/" + document.Key + "/" + part.ToString(Culture), Format(first.Value, first.Value.Number + part));
        }
    }

    /// <summary>
    /// The pages that stand between one document and the one before it in the bundle: the dividers, and the blank pages
    /// double sided printing put there.
    /// </summary>
    private static List<FrozenPage> Between(Row? before, Row document, BundleOptions options, List<string> notRecovered)
    {
        var pages = new List<FrozenPage>();
        // When before is null, newSection is true, so the null-forgiving access on the next line
        // is never reached for null.
        var newSection = before is null || before.Section != document.Section;
        var newSub = newSection || before!.Sub != document.Sub;
        var wanted = new List<string>();
        if (newSection && options.SectionDividers && document.Section.Length > 0)
        {
            wanted.Add("section/" + document.Section);
        }

        if (newSub && options.SubsectionDividers && document.Sub.Length > 0)
        {
            wanted.Add($"subsection/{document.Section}/{document.Sub}");
        }

        if (options.TabDividers)
        {
            wanted.Add("tab/" + document.Key);
        }

        var stream = new List<(string Identity, bool Divider)>();
        if (before is null)
        {
            if (wanted.Count == 0)
            {
                return pages;
            }

            // For an opening document, the wanted dividers are taken to be the pages just before
            // it. That cannot hold with double-sided printing, or when fewer PDF pages come before
            // it than there are dividers.
            if (options.DoubleSided || document.PdfFirst - wanted.Count < 1)
            {
                notRecovered.Add($"Tab {document.Tab}: the dividers before it cannot be told apart from the pages before them, " +
                                 "so they are numbered as new pages.");
                return pages;
            }

            stream.AddRange(wanted.Select(identity => (identity, true)));
        }
        else
        {
            // placed counts PDF pages up to the last one filled. For example, previous PdfLast 7
            // with double-sided printing and one tab divider: a blank goes at 8, the divider at 9
            // and a blank at 10, so the document must start at 11.
            var placed = before.PdfLast;
            var lastOne = "page/" + before.Key + "/" + Math.Max(0, before.Pages - 1).ToString(Culture);
            var lastPlaced = false;
            foreach (var identity in wanted)
            {
                if (options.DoubleSided && placed % 2 == 1)
                {
                    lastOne = "blank/" + lastOne;
                    // A blank takes the identity of the page it follows. It is flagged as a
                    // divider only when it follows a divider, so blanks after the previous
                    // document's last page are counted on from that document's label.
                    stream.Add((lastOne, lastPlaced));
                    placed++;
                }

                stream.Add((identity, true));
                lastOne = identity;
                lastPlaced = true;
                placed++;
            }

            if (options.DoubleSided && placed % 2 == 1)
            {
                stream.Add(("blank/" + lastOne, lastPlaced));
                placed++;
            }

            // If the pages rebuilt here don't fill the gap exactly, none of them are kept.
            if (placed != document.PdfFirst - 1)
            {
                notRecovered.Add($"Tab {document.Tab}: the pages between it and tab {before.Tab} don’t match the dividers set now, " +
                                 "so they are numbered as new pages. Check the divider settings are as they were for that edition.");
                return pages;
            }
        }

        if (stream.Count == 0)
        {
            return pages;
        }

        var opening = Parse(document.FirstLabel);
        var closing = before is null ? null : Parse(before.LastLabel);
        // Divider-flagged pages count back from the document's first label, and the rest count on
        // from the previous document's last label. For example, with opening 45 and two
        // divider-flagged pages, they get 43 and 44. A blank after a previous last label of 40
        // gets 41.
        int beforeFirst = stream.Count(page => page.Divider), beforeLast = 0;
        foreach (var (identity, divider) in stream)
        {
            string? label = null;
            if (divider && opening is not null)
            {
                var start = opening.Value;
                var number = start.Number - beforeFirst;
                // A number below FirstNumber, or below 0, cannot be a label, so it gives null.
                label = number >= Math.Max(0, options.FirstNumber) ? Format(start, number) : null;
                beforeFirst--;
            }
            else if (!divider && closing is not null)
            {
                var end = closing.Value;
                label = Format(end, end.Number + ++beforeLast);
            }

            if (label is null)
            {
                notRecovered.Add($"Tab {document.Tab}: the numbers of the dividers before it cannot be worked out, so they are numbered as new pages.");
                // One label that cannot be worked out drops every page in the stream, not just
                // that one.
                return new List<FrozenPage>();
            }

            pages.Add(new FrozenPage(identity, label));
        }

        return pages;
    }

    /// <summary>
    /// The run of digits at the end of a label.
    /// </summary>
    private static (string Prefix, long Number, int Width)? Parse(string label)
    {
        // For example, "B-12" gives prefix "B-", number 12 and width 2. A label with no trailing
        // digits gives null.
        var digits = label.Length;
        while (digits > 0 && char.IsAsciiDigit(label[digits - 1]))
        {
            digits--;
        }

        var widths = label.Length - digits;
        // Fewer than 18 digits always fit in a long.
        return widths > 0 && widths < 18 && long.TryParse(label.AsSpan(digits), NumberStyles.None, Culture, out var number)
            ? (label[..digits], number, widths)
            : null;
    }

    /// <summary>
    /// The label for a number, with the width and padding of the label it is counted from.
    /// </summary>
    private static string Format((string Prefix, long Number, int Width) like, long number)
    {
        var digits = number.ToString(Culture);
        // Zero padding is used only if the source label had leading zeros. For example, A007 and
        // 12 give A012, but A123 and 99 give A99.
        if (like.Number.ToString(Culture).Length < like.Width)
        {
            digits = digits.PadLeft(like.Width, '0');
        }

        return like.Prefix + digits;
    }

    /// <summary>
    /// Falls back to the path as written when it cannot be made absolute, so a bad path still gives
    /// a key.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>
    /// One index row reduced to the values used for numbering. Number columns that are missing or
    /// cannot be parsed hold 0.
    /// </summary>
    private sealed record Row(
        string Key,
        string Tab,
        string Section,
        string Sub,
        string Outcome,
        int Volume,
        string FirstLabel,
        string LastLabel,
        int Pages,
        int PdfFirst,
        int PdfLast);
}
