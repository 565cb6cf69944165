using System.Globalization;

namespace Quabelio.Engines.Bundle;

/// <summary>How to put one set of documents in the order of another.</summary>
public enum DocumentOrder
{
    /// <summary>The files in alphabetical order, as a folder lists them.</summary>
    Folder,

    /// <summary>The words of the file's name - for files whose date leads their name.</summary>
    FileName,

    /// <summary>A reference number written into the document - A1, B2, and so on.</summary>
    DocumentId,

    /// <summary>The date written into the document.</summary>
    Date
}

/// <summary>
/// Puts a set of documents in order: by file name, by the reference number written
/// into each of them, by a date read out of each of them, or alphabetically.
/// </summary>
public static class DocumentSort
{
    /// <summary>Sorted as asked, in the name's own words where the order is by name.</summary>
    public static IReadOnlyList<BundleItem> Sorted(IEnumerable<BundleItem> items, DocumentOrder order)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Items are copied once so an enumerable that can only be read once is not read twice.
        var all = items.ToList();
        return order switch
        {
            DocumentOrder.FileName => new List<BundleItem>(all.OrderBy(item => Path.GetFileNameWithoutExtension(item.SourcePath), NaturalOrder.Instance)),
            DocumentOrder.DocumentId => new List<BundleItem>(all.OrderBy(item => item.DocumentId.Trim().Length == 0)
                .ThenBy(item => item.DocumentId.Trim(), NaturalOrder.Instance)),
            DocumentOrder.Date => new List<BundleItem>(all.Select(item => (item, date: DocumentDetails.FindDate(item.Date)))
                .OrderBy(pair => pair.date is null)
                .ThenBy(pair => pair.date)
                .Select(pair => pair.item)),
            _ => BundlePlanner.Alphabetical(all)
        };
    }

    /// <summary>How many of the documents have nothing to be ordered by - worth saying.</summary>
    public static int Unplaced(IEnumerable<BundleItem> items, DocumentOrder order) => order switch
    {
        DocumentOrder.DocumentId => items.Count(item => item.DocumentId.Trim().Length == 0),
        DocumentOrder.Date => items.Count(item => DocumentDetails.FindDate(item.Date) is null),
        _ => 0
    };
}

/// <summary>
/// Names in the order a person reads them: digits as numbers rather than by their
/// characters, so that "B2" comes before "B10" - without the caller having to pad
/// the numbers first.
/// </summary>
public sealed class NaturalOrder : IComparer<string>
{
    /// <summary>Compared as asked.</summary>
    public int Compare(string? x, string? y)
    {
        // A null name sorts as an empty one, before every other name.
        x ??= string.Empty;
        y ??= string.Empty;
        int at = 0, other = 0;
        while (at < x.Length && other < y.Length)
        {
            if (char.IsDigit(x[at]) && char.IsDigit(y[other]))
            {
                // A run of digits is a number; the run that is the shorter number of
                // digits stripped of its zeroes is the smaller - so "9" before "10",
                // and "010" the same number as "10".
                string left = Run(x, ref at), right = Run(y, ref other);
                string a = left.TrimStart('0'), b = right.TrimStart('0');
                // Digit runs are compared by length after dropping leading zeroes, then digit by
                // digit, so numbers of any length never overflow.
                int bySize = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                if (bySize != 0)
                {
                    return bySize;
                }

                // Equal numbers such as "010" and "10" go on to the following characters.
                continue;
            }

            // Other characters are compared one at a time, ignoring case.
            int letter = string.Compare(x[at].ToString(), y[other].ToString(), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
            if (letter != 0)
            {
                return letter;
            }

            at++;
            other++;
        }

        int shorter = (x.Length - at).CompareTo(y.Length - other);
        // After equal prefixes, the one with less left over comes first; fully equal text falls
        // back to ordinal order so "b1" and "B1" still compare as different and the order is
        // total.
        return shorter != 0 ? shorter : string.Compare(x, y, StringComparison.Ordinal);
    }

    private static string Run(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && char.IsDigit(text[at]))
        {
            at++;
        }

        return text[start..at];
    }

    /// <summary>The comparer itself.</summary>
    public static readonly NaturalOrder Instance = new();
}
