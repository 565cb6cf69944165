namespace Quabelio.Engines.Excel;

/// <summary>What a column should be after the decision, as the numbers a window takes off its own ruler.</summary>
internal readonly record struct ColumnDecision(double WidthCharacters, bool Wrap, ColumnAction Action);

/// <summary>
/// The part of the decision that needs nothing from Excel: given what the column holds and what the author left it
/// as, what should it be. Kept out of the ColumnFitter so it can be tested on any machine.
/// </summary>
internal static class ColumnFitting
{
    /// <summary>
    /// <paramref name="authorWidthCharacters"/> and <paramref name="fittedWidthCharacters"/> are what the window
    /// reports, in character units, and <paramref name="capCharacters"/> is the widest the column may be made before
    /// it wraps instead.
    /// </summary>
    public static ColumnDecision Decide(
        double authorWidthCharacters,
        double fittedWidthCharacters,
        double capCharacters,
        bool? authorWraps,
        bool showsHashes,
        ColumnWidthPolicy policy)
    {
        // Staying as left, a column with mixed wrapping reports Wrap as true; the action stays
        // Unchanged, so nothing is applied.
        var left = new ColumnDecision(authorWidthCharacters, authorWraps ?? true, ColumnAction.Unchanged);

        if (policy == ColumnWidthPolicy.LeaveAlone)
        {
            return left;
        }

        // A column that already wraps limits its own width: making it wider is the one thing that is never needed.
        if (authorWraps == true)
        {
            return left;
        }

        if (authorWraps is null)
        {
            // Mixed wrapping: only the widest policy makes the whole column wrap to match; the others leave it.
            return policy == ColumnWidthPolicy.WidenToFit
                ? left with { Wrap = true, Action = ColumnAction.WrappedToMatch }
                : left;
        }

        // Under the narrower policy only a column showing hashes is widened.
        if (policy == ColumnWidthPolicy.WidenOverflowingNumbers && !showsHashes)
        {
            return left;
        }

        if (fittedWidthCharacters <= authorWidthCharacters)
        {
            return left;
        }

        // The cap never drops below the author's width, so a column the author made wider than the
        // cap is never narrowed. For example, author 12, cap 10 and fitted 30 gives width 12 and
        // wrapping.
        var cap = Math.Max(authorWidthCharacters, capCharacters);
        if (fittedWidthCharacters <= cap)
        {
            return new ColumnDecision(fittedWidthCharacters, false, ColumnAction.Widened);
        }

        return new ColumnDecision(cap, true, ColumnAction.WidenedAndWrapped);
    }

    /// <summary>
    /// The 1-based columns and rows of the cells in <paramref name="values"/> that could hold a number: every cell
    /// that is neither blank nor text, counted from the array's own lower bounds, so the columns that hold nothing
    /// but text are left out.
    /// </summary>
    public static IReadOnlyList<(int Column, IReadOnlyList<int> Rows)> CellsThatCouldHash(object? values, int rows, int columns)
    {
        var couldHash = new List<(int Column, IReadOnlyList<int> Rows)>();
        if (values is not object?[,] cells)
        {
            // Only a single value that is not text counts, and it is read as row 1, column 1.
            if (rows >= 1 && columns >= 1 && values is not null and not string)
            {
                couldHash.Add((1, [1]));    // a one-cell range may come back as its bare value
            }

            return couldHash;
        }

        // The lower bounds are read from the array itself, so the 1-based row and column numbers
        // hold true whether it starts at 0 or at 1.
        var firstRow = cells.GetLowerBound(0);
        var firstColumn = cells.GetLowerBound(1);
        // The range's size is clamped to the array's own size, so a mismatch between the two never
        // throws.
        for (var column = 1; column <= Math.Min(columns, cells.GetLength(1)); column++)
        {
            List<int>? couldBeNumbers = null;
            for (var row = 1; row <= Math.Min(rows, cells.GetLength(0)); row++)
            {
                var cell = cells[row - 1 + firstRow, column - 1 + firstColumn];
                if (cell is not null and not string)
                {
                    (couldBeNumbers ??= []).Add(row);
                }
            }

            if (couldBeNumbers is not null)
            {
                couldHash.Add((column, couldBeNumbers));
            }
        }

        return couldHash;
    }

    /// <summary>
    /// Whether the already-formatted text of a cell is one Excel showed as hashes, as it does once a number in it is
    /// wider than its width and more than one character wide: the thing this feature is about.
    /// </summary>
    public static bool LooksLikeHashes(string? displayedText)
    {
        if (string.IsNullOrEmpty(displayedText))
        {
            return false;
        }

        foreach (var c in displayedText)
        {
            if (c != '#')
            {
                return false;
            }
        }

        // A single "#" is treated as real text, so only a run of two or more counts as hashes.
        return displayedText.Length > 1;
    }
}
