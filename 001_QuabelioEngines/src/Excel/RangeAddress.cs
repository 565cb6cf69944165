namespace Quabelio.Engines.Excel;

/// <summary>Turns cell coordinates into A1 addresses Excel will obey, and reads them back.</summary>
/// <remarks>
/// Building addresses here from numbers means Excel never has to guess anything
/// about the locale they were written in.
/// </remarks>
internal static class RangeAddress
{
    /// <summary>The A1 letters for a one-based column index.</summary>
    public static string ColumnLetter(int column)
    {
        if (column < 1)
        {
            // Zero and negative columns are clamped to the first column rather than rejected.
            return "A";
        }

        Stack<char> letters = new();

        // This is bijective base 26, which has no zero digit, hence the minus one on each step.
        // For example, 28 gives (27 % 26) = 1, so B, then (27 / 26) = 1, which gives A, so the
        // result is AB.
        for (int remaining = column; remaining > 0; remaining = (remaining - 1) / 26)
        {
            int index = (remaining - 1) % 26;
            letters.Push((char)('A' + index));
        }

        // The stack pushes the least significant letter first, so popping via ToArray returns the
        // letters in reading order.
        return new string(letters.ToArray());
    }

    /// <summary>An absolute A1 reference for a rectangle of cells, coordinates given in any order.</summary>
    public static string Format(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        // Corners are normalised and clamped to 1, so reversed or non-positive input still yields
        // a valid top-left to bottom-right reference.
        int top = Math.Max(1, Math.Min(firstRow, lastRow));
        int bottom = Math.Max(1, Math.Max(firstRow, lastRow));
        int left = Math.Max(1, Math.Min(firstColumn, lastColumn));
        int right = Math.Max(1, Math.Max(firstColumn, lastColumn));

        return $"${ColumnLetter(left)}${top}:${ColumnLetter(right)}${bottom}";
    }

    /// <summary>True when an inner rectangle lies entirely within an outer one.</summary>
    public static bool Contains(
        int outerFirstRow,
        int outerFirstColumn,
        int outerLastRow,
        int outerLastColumn,
        int innerFirstRow,
        int innerFirstColumn,
        int innerLastRow,
        int innerLastColumn)
        => innerFirstRow >= outerFirstRow
            && innerFirstColumn >= outerFirstColumn
            && innerLastRow <= outerLastRow
            && innerLastColumn <= outerLastColumn;

    /// <summary>Parses an A1 region, returned as row and column numbers rather than letters.</summary>
    public static bool TryParse(string address, out RangeBounds bounds)
    {
        bounds = default;

        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        string trimmed = address.Trim();

        /// Sheet qualifiers, which users often paste verbatim: 'Sheet One'! or Sheet1!.
        int quote = trimmed.LastIndexOf('\'');
        // The search for ! starts after the last quote, so a ! inside a quoted sheet name is not
        // taken as the separator.
        int separator = trimmed.IndexOf('!', quote + 1 < trimmed.Length ? quote + 1 : 0);

        if (separator >= 0)
        {
            trimmed = trimmed[(separator + 1)..];
        }

        /// Excel accepts several references in one address, but only a single
        /// rectangle is read here.
        if (trimmed.Contains(',') || trimmed.Contains(';'))
        {
            return false;
        }

        string[] ends = trimmed.Split(':');

        // Split always returns at least one element, so in practice this rejects three or more
        // ends, such as A1:B2:C3.
        if (ends.Length is < 1 or > 2)
        {
            return false;
        }

        if (!TryParseCell(ends[0], out int firstRow, out int firstColumn))
        {
            return false;
        }

        int lastRow = firstRow;
        int lastColumn = firstColumn;

        if (ends.Length == 2 && !TryParseCell(ends[1], out lastRow, out lastColumn))
        {
            return false;
        }

        // The corners are stored in normalised order, so B5:A1 reads the same as A1:B5.
        bounds = new RangeBounds(
            Math.Min(firstRow, lastRow),
            Math.Min(firstColumn, lastColumn),
            Math.Max(firstRow, lastRow),
            Math.Max(firstColumn, lastColumn));

        return true;
    }

    /// <summary>Reads one A1 cell reference, tolerating the absolute $ markers Excel writes.</summary>
    private static bool TryParseCell(string cell, out int row, out int column)
    {
        row = 0;
        column = 0;

        /// $ only marks a reference as absolute; it never changes which cell is meant,
        /// so it is dropped wherever it sits rather than parsed positionally.
        string body = cell.Replace("$", string.Empty, StringComparison.Ordinal).Trim();

        if (body.Length == 0)
        {
            return false;
        }

        int index = 0;

        // Whole-row and whole-column forms such as 1:3 or A:C are rejected, because each end needs
        // both letters and a row number.
        while (index < body.Length && char.IsLetter(body[index]))
        {
            // char.IsLetter also accepts non-Latin letters, which then give out-of-range digits; a
            // very long run of letters can overflow int silently.
            column = (column * 26) + (char.ToUpperInvariant(body[index]) - 'A' + 1);
            index++;
        }

        if (column == 0 || index == body.Length)
        {
            return false;
        }

        // int.TryParse uses the current culture, so a leading sign is accepted and then turned
        // away by the positive check.
        return int.TryParse(body[index..], out row) && row > 0;
    }
}
