using System.Globalization;
using System.Linq;

namespace Quabelio.Desktop.Tools;


public static class Words
{
    // The invariant read of a figure: every decimal separator the rest of the
    // product speaks is a point whatever the machine says, and the size
    // vocabulary is English as everywhere else (NFR-020).
    public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    // The English name of a measure, with its plural: "2 documents",
    // "1 page". The noun is given singular; the plural appends an "s".
    public static string Plural(int count, string noun) => count.ToString(Culture) + " " + noun + (count == 1 ? "" : "s");

    // Words where "s" looks wrong: "2 policies" is right, "2 policys" is not.
    // A counter factory passes the plural it wants explicitly, and the one
    // choice that follows is visible beside the call rather than buried here.
    public static string Plural(int count, string noun, string nouns) => count.ToString(Culture) + " " + (count == 1 ? noun : nouns);


    // Three shapes: no item is empty, one item stands alone, and two or more
    // are joined by commas with "and" before the last. Used instead of
    // <see cref="string.Join"/> where a list is ever read aloud or shown.
    public static string JoinWords(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => string.Empty,
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
    };

    // Path strings are built by appending a name to a folder, and the
    // separator is the one the folder already used: a forward slash only when
    // the folder has forward slashes and no backslash (NFR-014).
    public static string JoinPath(string parent, string child) =>
        parent.Length == 0 ? child
            : parent + (parent.Contains('/', StringComparison.Ordinal) && !parent.Contains('\\', StringComparison.Ordinal) ? "/" : "\\") + child;

    // The folder part of a path, separator-blind: both separators are offered
    // and whichever comes last wins. Empty when there is no folder, which is
    // the honest answer for a bare name.
    public static string ParentOf(string path)
    {
        // A separator at index 0 counts as no folder, so "/x" gives an empty parent rather than
        // "/".
        var cut = path.LastIndexOfAny(['\\', '/']);
        return cut <= 0 ? string.Empty : path[..cut];
    }

    // The deepest folder every one of the given paths sits within, or empty
    // when they share none. Case-blind like the rest of these helpers,
    // because Windows is, and the folder is shown rather than compared
    // afterwards.
    public static string CommonFolder(IEnumerable<string> files)
    {
        // Null until the first path, so one file yields its own folder. No files yields empty.
        string? common = null;

        foreach (var folder in files.Select(ParentOf))
        {
            common ??= folder;

            // The common folder is trimmed one level at a time until it equals the next folder or
            // is a prefix of it ending at a separator. The separator check keeps "C:\Data" from
            // matching "C:\Database".
            while (common.Length > 0 && !folder.Equals(common, StringComparison.OrdinalIgnoreCase) &&
                   !folder.StartsWith(common + "\\", StringComparison.OrdinalIgnoreCase) &&
                   !folder.StartsWith(common + "/", StringComparison.OrdinalIgnoreCase))
            {
                common = ParentOf(common);
            }
        }

        return common ?? string.Empty;
    }

    // The part of a path after its last separator: what a file is called
    // without where it sits. Separator-blind for the same reason JoinPath is,
    // so a path given with the other slash still splits correctly instead of
    // being shown whole.
    public static string FileName(string path) =>
        path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;

    // The folder shortened from the left, between "…" and the final two
    // levels, for a tight spot where the whole path does not fit and the left
    // part matters least.
    public static string Shorten(string folder)
    {
        var parts = folder.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // Always rejoined with backslashes, whatever the input used. "C:\a\b\c" becomes "…\b\c".
        return parts.Length <= 2 ? folder : "…\\" + string.Join('\\', parts[^2..]);
    }


    // "9 Nov 2026, 3:18 AM": a month name rather than MM/DD because the two
    // readings of a pair of numbers disagree between regions, and an
    // English name for a date is the same one for every installation
    // (NFR-S018, NFR-020).
    private static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Uses the moment's own offset, with no conversion to local time. Midnight and noon read as
    /// 12, so 00:05 becomes "12:05 AM".
    /// </summary>
    public static string Short(DateTimeOffset? when) => when is not { } moment ? "No date" :
        moment.Day + " " + Months[moment.Month - 1] + " " + moment.Year + ", " +
        (moment.Hour % 12 == 0 ? 12 : moment.Hour % 12) + ":" + moment.Minute.ToString("00") + (moment.Hour < 12 ? " AM" : " PM");

    // A file's size in the same invariant words: below a kilobyte it reads as
    // such rather than as "0 KB".
    public static string Size(long bytes) =>
        bytes < 1024 ? "under 1 KB"
            : bytes < 1024 * 1024 ? (bytes / 1024d).ToString("0", Culture) + " KB"
            : (bytes / (1024d * 1024d)).ToString("0.0", Culture) + " MB";
}
