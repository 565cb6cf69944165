using Area = Quabelio.Engines.Links.ExcelLinker.Area;

namespace Quabelio.Engines.Links;

/// <summary>Converts between the <see cref="Area"/> parser and plain numbers: a range is
/// four numbers over a 1-based grid, so the rest of Links talks only in numbers.</summary>
public static class AreaText
{
    /// <summary>Parses <c>A1:C10</c>, a lone cell, or a comma separated list of those,
    /// returning inclusive <c>(firstRow, firstColumn, lastRow, lastColumn)</c> tuples in
    /// the order given. False leaves <paramref name="areas"/> empty; reporting the problem
    /// is the caller's.</summary>
    public static bool TryParse(
        string? text,
        out IReadOnlyList<(int FirstRow, int FirstColumn, int LastRow, int LastColumn)> areas)
    {
        if (Area.TryParseList(text ?? string.Empty, out var parsed))
        {
            List<(int, int, int, int)> collected = [];
            collected.AddRange(parsed.Select(area =>
                (area.FirstRow, area.FirstColumn, area.LastRow, area.LastColumn)));
            areas = collected;

            return true;
        }

        areas = [];

        return false;
    }

    /// <summary>Writes one range in the form a person would type it: a single cell alone, a
    /// row or column band as a bare band, anything else as <c>A1:C10</c>. An end of range
    /// of <c>int.MaxValue</c> means through the whole sheet.</summary>
    public static string Format(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        // Corners may come in either order; taking the min and max makes C10:A1 print the same as
        // A1:C10.
        int top = Math.Min(firstRow, lastRow);
        int bottom = Math.Max(firstRow, lastRow);
        int left = Math.Min(firstColumn, lastColumn);
        int right = Math.Max(firstColumn, lastColumn);

        // A range that starts at row 1 and runs to int.MaxValue covers every row, so it prints as
        // a column band such as B:D. This is tested before the row band, so the whole sheet prints
        // as A:XFD, the last column Excel has.
        if (top <= 1 && bottom == int.MaxValue)
        {
            return Column(left) + ":" + Column(Math.Min(right, 16384));
        }
        if (left <= 1 && right == int.MaxValue)
        {
            return $"{top}:{bottom}";
        }
        // A single cell is checked only after both bands, so a one-column band with every row
        // still prints as B:B, not as a cell.
        if (top == bottom && left == right)
        {
            return $"{Column(left)}{top}";
        }

        return $"{Column(left)}{top}:{Column(right)}{bottom}";
    }

    /// <summary>Column number to letters, 1 to A, 27 to AA.</summary>
    public static string Column(int column)
    {
        Stack<char> letters = new();
        // This is bijective base 26: there is no zero digit, so 1 is subtracted before each
        // division. For example, 28 gives (27 % 26) = 1, which is B, then 27 / 26 = 1, which is A,
        // giving AB.
        for (; column > 0; column = (column - 1) / 26)
        {
            int within = (column - 1) % 26;
            letters.Push((char)('A' + within));
        }

        // The stack hands letters back most significant first, so copying them in order gives the
        // right spelling.
        char[] result = new char[letters.Count];
        int index = 0;
        foreach (char letter in letters)
        {
            result[index++] = letter;
        }

        return new string(result);
    }
}
