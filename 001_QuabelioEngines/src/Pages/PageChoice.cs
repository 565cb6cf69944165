namespace Quabelio.Engines.Pages;

// <summary>
// The engine's own reading of a written description of pages — "1-3, 7" or
// "all", "odd", "even" — and the writing of a set of pages back in the same
// form.
// </summary>
public static class PageChoice
{
    // <summary>
    // The pages a written description names, in ascending order, each once,
    // drawn from `pageCount` pages; or else nothing, with `problem` saying
    // what is wrong with the writing in a form the user can act on. An empty
    // description is a problem too.
    // </summary>
    public static IReadOnlyList<int>? Parse(string? text, int pageCount, out string? problem)
    {
        problem = null;
        text = (text ?? string.Empty).Trim();
        if (pageCount < 1)
        {
            // Checked before the text, so an empty document always reports this message.
            problem = "There are no pages to choose from.";
            return null;
        }

        // Nothing written is not a selection.
        if (text.Length == 0)
        {
            problem = "Type the pages, for example 1-3, 7.";
            return null;
        }

        switch (text.ToLowerInvariant())
        {
            case "all":
                // The keywords are matched case-insensitively and only as the whole text.
                return Enumerable.Range(1, pageCount).ToList();
            case "odd":
                return Enumerable.Range(1, pageCount).Where(page => page % 2 == 1).ToList();
            case "even":
                return Enumerable.Range(1, pageCount).Where(page => page % 2 == 0).ToList();
        }

        var pages = new SortedSet<int>();
        // Commas and semicolons both separate parts. Empty parts such as ",," are skipped, and the
        // empty-set check below catches text that held only separators.
        foreach (string part in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            // En and em dashes and " to " all become a plain dash, so "1 to 3" and "1–3" read as
            // 1-3. This is also what lets Describe's output be read back.
            string piece = part.Trim().Replace('–', '-').Replace('—', '-').Replace(" to ", "-", StringComparison.OrdinalIgnoreCase);
            if (piece.Length == 0)
            {
                continue;
            }

            // Only the first dash splits, so "1-2-3" fails as a number on the right side.
            int dash = piece.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0)
            {
                // A leading sign, blanks inside, or a value too large for int fails here as "not a
                // page number".
                if (!Number(piece, out int page))
                {
                    problem = "“" + part.Trim() + "” is not a page number.";
                    return null;
                }

                if (!Inside(page, pageCount, out problem))
                {
                    return null;
                }

                pages.Add(page);
                continue;
            }

            string first = piece[..dash].Trim();
            string last = piece[(dash + 1)..].Trim();
            // A missing side means the first or last page: "-3" is 1..3 and "5-" is 5 to the end.
            int low = 1, high = pageCount;
            if ((first.Length > 0 && !Number(first, out low))
                || (last.Length > 0 && !Number(last, out high)))
            {
                problem = "“" + part.Trim() + "” is not a range of pages.";
                return null;
            }

            // A bare dash is not a range.
            if (first.Length == 0 && last.Length == 0)
            {
                problem = "“" + part.Trim() + "” is not a range of pages.";
                return null;
            }

            if (low > high)
            {
                problem = "“" + part.Trim() + "” runs backwards; write the lower page first.";
                return null;
            }

            // Both ends are range-checked; the reverse check above has already run, so "0-2"
            // reports the lower bound.
            if (!Inside(low, pageCount, out problem) || !Inside(high, pageCount, out problem))
            {
                return null;
            }

            for (int page = low; page <= high; page++)
            {
                pages.Add(page);
            }
        }

        if (pages.Count == 0)
        {
            problem = "Type the pages, for example 1-3, 7.";
            return null;
        }

        // The SortedSet already gives ascending order with duplicates removed, so overlapping
        // parts are merged.
        return pages.ToArray();
    }

    // <summary>
    // `pages` written as a description: each run of following pages as a
    // range, the rest as single pages, in ascending order.
    // </summary>
    public static string Describe(IReadOnlyList<int> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Input may be unsorted or repeated. An empty list gives an empty string.
        var sorted = pages.Distinct().Order().ToList();
        var parts = new List<string>();
        for (int at = 0; at < sorted.Count; at++)
        {
            int low = sorted[at], high = low;
            while (at + 1 < sorted.Count && sorted[at + 1] == high + 1)
            {
                at++;
                high = sorted[at];
            }

            // Ranges use an en dash, which Parse accepts. Example: 1, 2, 3, 7 becomes "1–3, 7".
            parts.Add(low == high ? low.ToString(System.Globalization.CultureInfo.InvariantCulture) : low.ToString(System.Globalization.CultureInfo.InvariantCulture) + "–" + high.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// NumberStyles.None allows digits only: no sign, blanks or separators.
    /// </summary>
    private static bool Number(string text, out int value) => int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);

    private static bool Inside(int page, int pageCount, out string? problem)
    {
        // Below 1 and above the count get different messages; the singular form is used when there
        // is one page.
        problem = page < 1
            ? "Pages are counted from 1."
            : page > pageCount
                ? "There is no page "
                  + page.ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + ": it has "
                  + pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + (pageCount == 1 ? " page" : " pages") + "."
                : null;
        return problem is null;
    }
}
