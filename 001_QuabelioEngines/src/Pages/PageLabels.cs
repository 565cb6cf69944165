/*
 * Reads a PDF catalog's /PageLabels number tree into ranges, formats the label of a page from
 * them, merges the labels of a sequence of source pages into new ranges, and writes ranges back.
 * Read walks /Nums leaves and /Kids children recursively. It then drops ranges whose start lies
 * outside the page count, keeps the first range seen for each start, and sorts by start. Label and
 * Carry both go through Spec, which takes the last range starting at or before the page, so it
 * needs ranges sorted by Start. In Carry's output the range starts are positions in the new
 * sequence, in the form Write stores.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Quabelio.Engines.Pages;

/// <summary>One entry of the catalog's page-label tree: pages from Start use this definition.</summary>
public sealed record PageLabelRange(int Start, string Style, string Prefix, int First);

/// <summary>Reads a document's PDF page labels — the printed numbering, independent of position.</summary>
public static class PageLabelRanges
{
    public static IReadOnlyList<PageLabelRange> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var ranges = new List<PageLabelRange>();
        try
        {
            var root = document.Internals.Catalog.Elements.GetDictionary("/PageLabels");
            if (root != null)
            {
                Walk(root, ranges, 0);
            }
        }
        catch (Exception error) when (error is InvalidCastException or InvalidOperationException or ArgumentException)
        {
            // Any cast or lookup failure in a malformed tree yields no labels at all rather than a
            // partial list.
            return [];
        }
        IReadOnlyList<PageLabelRange> valid =
        [
            .. ranges
                .Where(range => range.Start >= 0 && range.Start < document.PageCount)
                .DistinctBy(range => range.Start)
                .OrderBy(range => range.Start),
        ];
        return valid;
    }

    private static void Walk(PdfDictionary node, List<PageLabelRange> ranges, int depth)
    {
        // The depth cap ends recursion on cyclic or very deep /Kids chains. Nodes past it are
        // skipped without notice.
        if (depth > 20)
        {
            return;
        }

        var leaves = node.Elements.GetArray("/Nums");
        if (leaves is not null)
        {
            // /Nums holds key/value pairs, so a trailing unpaired key is ignored. Pairs whose key
            // isn't an integer or whose value isn't a dictionary are skipped.
            for (var index = 0; index + 1 < leaves.Elements.Count; index += 2)
            {
                if (Resolve(leaves.Elements[index]) is not PdfInteger key)
                {
                    continue;
                }
                if (Resolve(leaves.Elements[index + 1]) is not PdfDictionary spec)
                {
                    continue;
                }
                var style = spec.Elements.GetName("/S");
                // Names carry a leading slash, so "/R" becomes "R". Any other style becomes empty,
                // which makes the label the prefix alone.
                var normalized = style is { Length: > 1 } ? style[1..] : string.Empty;
                var prefix = spec.Elements.GetString("/P") ?? string.Empty;
                // A /St below 1 is raised to 1, and a missing /St means numbering starts at 1.
                var first = spec.Elements.ContainsKey("/St") ? Math.Max(1, spec.Elements.GetInteger("/St")) : 1;
                ranges.Add(new(key.Value, normalized is "D" or "R" or "r" or "A" or "a" ? normalized : string.Empty, prefix, first));
            }
        }

        var kids = node.Elements.GetArray("/Kids");
        if (kids is not null)
        {
            foreach (var kid in kids.Elements)
            {
                if (Resolve(kid) is PdfDictionary child)
                {
                    Walk(child, ranges, depth + 1);
                }
            }
        }
    }

    private static PdfItem? Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;

    public static string Label(IReadOnlyList<PageLabelRange> ranges, int page)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        // Without a covering range the label falls back to the 1-based position, so page 0 shows
        // "1".
        return Spec(ranges, page) is var spec && spec is not null
            ? spec.Value.Prefix + Number(spec.Value.Style, spec.Value.Number)
            : (page + 1).ToString(Culture);
    }

    // The spec of the covering range.
    internal static (string Style, string Prefix, int Number)? Spec(IReadOnlyList<PageLabelRange> ranges, int page)
    {
        // With ranges starting at 0 (style r) and 4 (style D, First 1), page 6 picks the start-4
        // range and gets number 1 + (6 - 4) = 3.
        var range = ranges.LastOrDefault(each => each.Start <= page);
        return range is null ? null : (range.Style, range.Prefix, range.First + (page - range.Start));
    }

    /// <summary>
    /// Each entry pairs a source page's ranges with its index. The result is null if any entry is
    /// null, has no ranges, or has no covering range. A new range opens at an output position when
    /// the style or prefix changes, or when a numbered style doesn't step by one. Empty-style pages
    /// continue regardless of number. Source labels iii, iv, 1 give ranges at 0 (r, First 3) and 2
    /// (D, First 1).
    /// </summary>
    internal static IReadOnlyList<PageLabelRange>? Carry(IReadOnlyList<(IReadOnlyList<PageLabelRange> Ranges, int Page)?> pages)
    {
        var result = new List<PageLabelRange>();
        (string Style, string Prefix, int Number)? previous = null;
        for (var position = 0; position < pages.Count; position++)
        {
            if (pages[position] is not ({ Count: > 0 } ranges, var page))
            {
                return null;
            }
            var current = Spec(ranges, page);
            if (current is null)
            {
                return null;
            }
            var continues = previous is { } last
                && last.Style == current.Value.Style
                && last.Prefix == current.Value.Prefix
                && (current.Value.Style.Length == 0 || current.Value.Number == last.Number + 1);
            if (!continues)
            {
                result.Add(new(position, current.Value.Style, current.Value.Prefix, current.Value.Number));
            }
            previous = current;
        }
        return result;
    }

    public static void Write(PdfDocument document, IReadOnlyList<PageLabelRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(ranges);

        // An empty list removes the labels entry entirely.
        if (ranges.Count == 0)
        {
            document.Internals.Catalog.Elements.Remove("/PageLabels");
            return;
        }

        var nums = new PdfArray(document);
        foreach (var range in ranges.OrderBy(range => range.Start))
        {
            var spec = new PdfDictionary(document);
            // Default values are left out: no /S, no /P, and /St only when the first number isn't
            // 1.
            if (range.Style.Length > 0)
            {
                spec.Elements.SetName("/S", "/" + range.Style);
            }
            if (range.Prefix.Length > 0)
            {
                spec.Elements.SetString("/P", range.Prefix);
            }
            if (range.First != 1)
            {
                spec.Elements.SetInteger("/St", range.First);
            }
            nums.Elements.Add(new PdfInteger(range.Start));
            nums.Elements.Add(spec);
        }
        // Writes one flat node with no /Kids, replacing any existing tree.
        var labels = new PdfDictionary(document);
        labels.Elements["/Nums"] = nums;
        document.Internals.Catalog.Elements["/PageLabels"] = labels;
    }

    private static string Number(string style, int value) => style switch
    {
        "D" => value.ToString(Culture),
        "R" => Roman(value),
        "r" => Roman(value).ToLowerInvariant(),
        "A" => Letters(value),
        "a" => Letters(value).ToLowerInvariant(),
        _ => string.Empty,
    };

    private static string Roman(int value)
    {
        var result = new StringBuilder();
        // Greedy subtraction, largest unit first: 14 takes X, then IV, giving XIV. Zero or
        // negative values give an empty string.
        foreach (var (unit, symbol) in new (int, string)[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
        {
            while (value >= unit)
            {
                result.Append(symbol);
                value -= unit;
            }
        }
        return result.ToString();
    }

    private static string Letters(int value)
    {
        if (value < 1)
        {
            return string.Empty;
        }
        // Letters repeat rather than carry: 1 is A, 26 is Z, 27 is AA, 28 is BB.
        var letter = (char)('A' + ((value - 1) % 26));
        return new string(letter, (value - 1) / 26 + 1);
    }

    /// <summary>
    /// The invariant culture keeps digit formatting the same on every machine locale.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
}
