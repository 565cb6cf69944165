using System.Globalization;
using System.Text.RegularExpressions;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Turns a file name into a title and a date to order and label a bundle item
/// by. A leading reference is kept as the item's document id, and a leading
/// date is read out of the name rather than left in its title.
/// </summary>
public static partial class BundleNaming
{
    /// <summary>
    /// A reference of capital letters and digits leading a file name, followed
    /// by the title the document was given.
    /// </summary>
    [GeneratedRegex(@"^(?<id>[A-Z]{2,8}(?:[._-]?\d{3,})(?:[._-](?!\d{4}[-._ ]?\d{2}[-._ ]?\d{2}(?:$|[\s\-_.–,]))\d{2,})*)(?<rest>(?:[\s_–—-].*)?)$")]
    private static partial Regex LeadingDocumentId();

    public static BundleItem Describe(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var identified = SplitDocumentId(stem);
        if (identified is (var documentId, var fileTitle))
        {
            var (stepDate, label) = SplitDate(fileTitle);
            // A reference with no title left after its date is labelled by the reference itself,
            // so the title is never empty.
            return new BundleItem(path, Tidy(label) is { Length: > 0 } title ? title : documentId, stepDate is { } date ? Format(date) : string.Empty)
            {
                DocumentId = documentId,
            };
        }
        // Without a reference the whole stem is searched for a leading date instead.
        var (fileDate, rest) = SplitDate(stem);
        var stepLabel = Tidy(rest);

        // Falls back to the tidied whole stem when nothing follows the date, so "2026-05-28.pdf"
        // is labelled "2026-05-28" rather than left blank.
        return new BundleItem(path, stepLabel is { Length: > 0 } fileLabel ? fileLabel : Tidy(stem), fileDate is { } fileDay ? Format(fileDay) : string.Empty);
    }

    /// <summary>
    /// The reference leading <paramref name="stem"/> and the title after it, or
    /// null where there is none or where the leading letters are a camera's or
    /// scanner's own file prefix.
    /// </summary>
    public static System.Nullable<(string DocumentId, string FileTitle)> SplitDocumentId(string stem)
    {
        var match = LeadingDocumentId().Match(stem.Trim());
        // Letters only, so a device's own numbering is not mistaken for a reference.
        var prefix = match.Success
            ? new string(match.Groups["id"].Value.TakeWhile(char.IsLetter).ToArray())
            : string.Empty;
        // A device prefix such as "IMG_1234" would otherwise match as a reference and take the
        // title's place.
        if (prefix is "IMG" or "DSC" or "PXL" or "VID" or "PIC" or "SCN" or "SCAN" or "MVIMG"
            or "DSCN" or "DOC" or "WA" or "PHOTO")
        {
            return null;
        }

        return match.Success
            ? (match.Groups["id"].Value, match.Groups["rest"].Value.Trim(' ', '-', '_', '–', '—', '.'))
            : null;
    }

    public static string Format(DateOnly date) =>
        $"{date.Day.ToString(CultureInfo.InvariantCulture)} {Months[date.Month - 1]} {date.Year.ToString(CultureInfo.InvariantCulture)}";

    private static readonly string[] Months =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// <paramref name="stem"/>'s leading date, if it has one, and the rest of
    /// the stem after it.
    /// </summary>
    public static (DateOnly? Date, string Label) SplitDate(string stem)
    {
        // An ISO date is tried first, then a day-first one.
        var match = LeadingIso().Match(stem);
        // A match whose numbers make no real date falls through to the day-first pattern instead
        // of failing.
        if (match.Success && TryDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value) is { } found)
        {
            // The label keeps whatever separator followed the date; Tidy strips it later.
            return (found, stem[match.Length..]);
        }

        match = LeadingDayFirst().Match(stem);
        if (match.Success && TryDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value) is { } second)
        {
            return (second, stem[match.Length..]);
        }

        return (null, stem);
    }

    private static DateOnly? TryDate(string year, string month, string day)
    {
        if (!int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || !int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out var d))
        {
            return null;
        }
        // Two-digit years are read as this century, so "28-05-26" gives 2026.
        if (y < 100)
        {
            y += 2000;
        }
        // Checked before building, since DateOnly throws on an impossible day such as 31 February.
        if (y is < 1900 or > 2100 || m is < 1 or > 12 || d is < 1 || d > DateTime.DaysInMonth(y, m))
        {
            return null;
        }

        return new DateOnly(y, m, d);
    }

    private static string Tidy(string text)
    {
        var spaced = text.Replace('_', ' ');
        spaced = Spaces().Replace(spaced, " ");

        return spaced.Trim(' ', '-', '–', '.', ',', ';');
    }

    // ISO "2026-05-28" at the front of a name.
    [GeneratedRegex(@"^(?<y>\d{4})[-._ ]?(?<m>\d{2})[-._ ]?(?<d>\d{2})(?=$|[\s\-_.–,])")]
    private static partial Regex LeadingIso();

    // Day first, "28-05-2026", at the front of a name.
    [GeneratedRegex(@"^(?<d>\d{1,2})[-._](?<m>\d{1,2})[-._](?<y>\d{4}|\d{2})(?=$|[\s\-_.–,])")]
    private static partial Regex LeadingDayFirst();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
