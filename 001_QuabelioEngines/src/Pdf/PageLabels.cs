/*
 * Converts between a per-page list of printed folios and a PDF page-label number tree, in both
 * directions. Write packs labels that share a text prefix and count up by one into a single
 * decimal range, and packs runs of unlabeled pages into lowercase roman ranges. Read opens a
 * finished file with PdfPig, gathers every range from the tree and expands the ranges back to one
 * string per page. Expected predicts what Write followed by Read returns, and Roman is shared by
 * all three.
 */
using System.Text;
using PdfPig = UglyToad.PdfPig;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Physical page numbering — i, ii, iii, 1, 2, 3 as the book prints them — carried in the catalog's
/// PageLabels number tree so viewers show the printed folio, not the sequence index.
/// </summary>
public static class PageLabels
{
    /// <summary>labels[i] is the printed folio of page i+1; null marks an unlabeled page, numbered in lowercase roman numerals.</summary>
    public static void Write(PdfSharp.Pdf.PdfDocument document, IReadOnlyList<string?> labels)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(labels);
        // An empty or all-null list writes nothing, so any existing /PageLabels in the catalog
        // stays untouched.
        if (labels.Count == 0 || labels.All(label => label is null))
        {
            return;
        }

        var nums = new PdfSharp.Pdf.PdfArray(document);
        // roman counts every unlabeled page seen so far, so a later run of unlabeled pages carries
        // on the numerals instead of restarting at i. prefix and number describe the decimal range
        // that is now open, and unlabeled says whether a roman range is open.
        int roman = 0;
        string? prefix = null;
        int number = -1;
        bool unlabeled = false;
        for (int index = 0; index < labels.Count; index++)
        {
            string? label = labels[index];
            var range = new PdfSharp.Pdf.PdfDictionary(document);
            if (label is null)
            {
                roman++;
                // A second null in a row extends the roman range already opened, so only the first
                // page of a run gets an entry. Example: [null, null, "1"] gives a roman range
                // starting at 1 at index 0 and a decimal range at index 2.
                if (unlabeled)
                {
                    continue;
                }

                range.Elements.SetName("/S", "/r");
                range.Elements.SetInteger("/St", roman);
                unlabeled = true;
                // Clearing prefix forces the next labeled page to open a new range, because head
                // is never null.
                prefix = null;
            }
            else
            {
                unlabeled = false;
                var (head, numeral) = Split(label);
                // A label continues the open decimal range only when its prefix matches and its
                // number is exactly one more. Example: "A-7" then "A-8" share one range with /P
                // "A-" and /St 7, while "A-10" after "A-8" opens a new one.
                if (numeral > 0 && head == prefix && numeral == number + 1)
                {
                    number = numeral;
                    continue;
                }

                if (numeral > 0)
                {
                    range.Elements.SetName("/S", "/D");
                    range.Elements.SetInteger("/St", numeral);
                    prefix = head;
                    number = numeral;
                }
                else
                {
                    // A label without a usable trailing number becomes a range with no /S, so the
                    // whole label is shown as a constant prefix on that page.
                    prefix = null;
                }

                if (head.Length > 0)
                {
                    range.Elements.SetString("/P", head);
                }
            }

            // The key is the zero-based index of the page where this range begins.
            nums.Elements.Add(new PdfSharp.Pdf.PdfInteger(index));
            nums.Elements.Add(range);
        }

        var tree = new PdfSharp.Pdf.PdfDictionary(document);
        tree.Elements["/Nums"] = nums;
        ((PdfSharp.Pdf.PdfDictionary)document.Internals.Catalog).Elements["/PageLabels"] = tree;
    }

    private static (string Head, int Numeral) Split(string label)
    {
        // Walks back over trailing ASCII digits. The label stays whole with numeral 0 when there
        // are no digits, when the digits start with 0, or when there are more than nine of them. A
        // /D range prints no leading zeros, so "07" would read back as "7", and nine digits always
        // fit in an int. Example: "p12" gives ("p", 12).
        int split = label.Length;
        while (split > 0 && char.IsAsciiDigit(label[split - 1]))
        {
            split--;
        }

        return split == label.Length || label[split] == '0' || label.Length - split > 9
            ? (label, 0)
            : (label[..split], int.Parse(label[split..], Culture));
    }

    /// <summary>
    /// The /PageLabels of a finished PDF as one label per page in document order, or null when it has none. Arabic numbers
    /// and capital numerals stay as written; lowercase styles print in lowercase.
    /// </summary>
    public static IReadOnlyList<string>? Read(string path)
    {
        using var document = PdfPig.PdfDocument.Open(path);
        // Values in a dictionary may be indirect references.
        PdfPig.Tokens.IToken Resolve(PdfPig.Tokens.IToken value) => value is PdfPig.Tokens.IndirectReferenceToken reference ? document.Structure.GetObject(reference.Data).Data : value;

        // Returns null only when the catalog has no /PageLabels entry; a tree without usable
        // ranges still yields one label per page.
        if (!document.Structure.Catalog.CatalogDictionary.TryGet(PdfPig.Tokens.NameToken.Create("PageLabels"), out var tree))
        {
            return null;
        }

        var ranges = new List<(int From, string? Numbering, string Head, int Start)>();
        // Descends the number tree recursively. Key/value pairs in /Nums become ranges and /Kids
        // are followed, and pairs whose key isn't numeric or whose value isn't a dictionary are
        // skipped. A missing /S leaves the style empty, a missing /P gives no prefix, and a
        // missing /St starts at 1.
        void Walk(PdfPig.Tokens.IToken node)
        {
            if (Resolve(node) is not PdfPig.Tokens.DictionaryToken dictionary)
            {
                return;
            }

            if (dictionary.TryGet(PdfPig.Tokens.NameToken.Create("Nums"), out var nums) && Resolve(nums) is PdfPig.Tokens.ArrayToken array)
            {
                for (int index = 0; index + 1 < array.Data.Count; index += 2)
                {
                    if (Resolve(array.Data[index]) is not PdfPig.Tokens.NumericToken key || Resolve(array.Data[index + 1]) is not PdfPig.Tokens.DictionaryToken range)
                    {
                        continue;
                    }

                    string numbering = range.TryGet(PdfPig.Tokens.NameToken.Create("S"), out var style) && Resolve(style) is PdfPig.Tokens.NameToken name ? name.Data : string.Empty;
                    string head = range.TryGet(PdfPig.Tokens.NameToken.Create("P"), out var prefix) && Resolve(prefix) is PdfPig.Tokens.StringToken text ? text.Data : string.Empty;
                    int start = range.TryGet(PdfPig.Tokens.NameToken.Create("St"), out var startToken) && Resolve(startToken) is PdfPig.Tokens.NumericToken startNumber ? startNumber.Int : 1;
                    ranges.Add((key.Int, numbering, head, start));
                }
            }

            if (dictionary.TryGet(PdfPig.Tokens.NameToken.Create("Kids"), out var kids) && Resolve(kids) is PdfPig.Tokens.ArrayToken children)
            {
                foreach (var child in children.Data)
                {
                    Walk(child);
                }
            }
        }

        Walk(tree);
        ranges.Sort((a, b) => a.From.CompareTo(b.From));
        var labels = new List<string>();
        for (int index = 0; index < document.NumberOfPages; index++)
        {
            // The range governing this page is the last one starting at or before it.
            var range = ranges.LastOrDefault(range => range.From <= index);
            // Numbering is null only in the default tuple, returned when no range starts at or
            // before this page, so pages ahead of the first range fall back to their one-based
            // index.
            if (range.Numbering is null)
            {
                labels.Add((index + 1).ToString(Culture));
                continue;
            }

            // Example: for a range from index 4 with /St 1, page index 6 gets the number 3.
            int number = range.Start + (index - range.From);
            // An unknown or absent style prints the prefix alone.
            labels.Add(range.Head + range.Numbering switch
            {
                "D" => number.ToString(Culture),
                "r" => Roman(number).ToLowerInvariant(),
                "R" => Roman(number),
                "a" => Alpha(number).ToLowerInvariant(),
                "A" => Alpha(number),
                _ => string.Empty,
            });
        }

        return labels;
    }

    /// <summary>What Write then Read should reproduce for these labels: unlabeled pages read back as lowercase roman numerals counted across all of them.</summary>
    public static IReadOnlyList<string> Expected(IReadOnlyList<string?> labels)
    {
        // The counter is shared across all nulls, matching the running roman count in Write. For
        // example, [null, "1", null] gives ["i", "1", "ii"].
        int roman = 0;
        return [.. labels.Select(label => label ?? Roman(++roman).ToLowerInvariant())];
    }

    public static string Roman(int number)
    {
        // Greedy conversion with subtractive pairs: 14 takes X and then IV to give "XIV". Zero or
        // a negative number gives an empty string.
        int[] values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] symbols = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
        var text = new StringBuilder();
        for (int index = 0; index < values.Length; index++)
        {
            while (number >= values[index])
            {
                text.Append(symbols[index]);
                number -= values[index];
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Letters repeat rather than carry: 1 is A, 26 is Z, 27 is AA and 28 is BB.
    /// </summary>
    private static string Alpha(int number) => new((char)('A' + ((number - 1) % 26)), ((number - 1) / 26) + 1);

    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;
}
