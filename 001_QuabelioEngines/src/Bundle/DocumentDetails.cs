using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// What one document needs by way of filing details: its title, its date and its author.
///
/// They are read out of the document rather than asked for per file, and read quietly:
/// a document that cannot be read yields no details at all.
/// </summary>
public static partial class DocumentDetails
{
    /// <summary>What there is here to determine for one document.</summary>
    public static FoundDetails Find(string path)
    {
        try
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".eml" => FromEmail(MimeKit.MimeMessage.Load(path)),
                ".msg" => FromEmail(Email.OutlookMessage.ToMime(File.ReadAllBytes(path), new Email.EmailLimits())),
                ".pdf" => FromPdf(path),
                ".docx" or ".docm" => FromWord(path),
                _ => new FoundDetails()
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // A document that cannot be read is filed as it is found, with nothing
            // inferred from its name.
            return new FoundDetails();
        }
    }

    private static FoundDetails FromEmail(MimeKit.MimeMessage message)
    {
        string names(MimeKit.InternetAddressList list) => string.Join(
            "; ",
            list.Mailboxes.Select(mailbox => string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name));
        return new FoundDetails
        {
            Title = (message.Subject ?? string.Empty).Trim(),
            Date = message.Date == DateTimeOffset.MinValue
                ? string.Empty : BundleNaming.Format(DateOnly.FromDateTime(message.Date.DateTime)),
            Author = names(message.From),
            Recipient = names(message.To),
            Type = "Email",
            Source = "the email's headers"
        };
    }

    private static FoundDetails FromPdf(string path)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        var information = document.Information;
        string title = CleanTitle(information.Title, path);
        string author = (information.Author ?? string.Empty).Trim();
        // A PDF with no pages is read from its properties alone.
        var lines = document.NumberOfPages == 0 ? new List<string>() : Lines(document.GetPage(1));
        return FromText(lines, title, author, path,
            title.Length > 0 || author.Length > 0 ? "the document's properties and first page" : "its first page");
    }

    private static FoundDetails FromWord(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        string title = string.Empty, author = string.Empty;
        if (archive.GetEntry("docProps/core.xml") is { } properties)
        {
            using var stream = properties.Open();
            var document = XDocument.Load(stream);
            title = CleanTitle(document.Descendants().FirstOrDefault(element => element.Name.LocalName == "title")?.Value, path);
            author = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "creator")?.Value.Trim() ?? string.Empty;
        }

        var lines = new List<string>();
        if (archive.GetEntry("word/document.xml") is { } body)
        {
            using var stream = body.Open();
            var document = XDocument.Load(stream);
            // The first 60 paragraphs stand for a first page, matching the 60 lines taken from a
            // PDF.
            foreach (var paragraph in document.Descendants().Where(element => element.Name.LocalName == "p").Take(60))
            {
                string text = string.Concat(paragraph.Descendants().Where(element => element.Name.LocalName == "t").Select(element => element.Value)).Trim();
                if (text.Length > 0)
                {
                    lines.Add(text);
                }
            }
        }

        return FromText(lines, title, author, path, title.Length > 0 || author.Length > 0
            ? "the document's properties and first page" : "its first page");
    }

    /// <summary>The first page's lines, in reading order, by where they sit on the page.</summary>
    private static List<string> Lines(UglyToad.PdfPig.Content.Page page) => page.GetWords()
        .GroupBy(word => Math.Round(word.BoundingBox.Bottom / 4))
        .OrderByDescending(group => group.Key)
        .Select(group => string.Join(' ', group.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text)).Trim())
        .Where(line => line.Length > 0)
        .Take(60)
        .ToList();

    /// <summary>From nothing but what reading found, the details a document is filed with.</summary>
    private static FoundDetails FromText(IReadOnlyList<string> lines, string title, string author, string path, string source)
    {
        // The date and the date in force are looked for in the first 25 lines only, so a date deep
        // in the body is not taken.
        string top = string.Join('\n', lines.Take(25));
        DateOnly? date = FindDate(top);
        string whole = string.Join('\n', lines).ToLowerInvariant();

        // The kind of document, from its wording or its heading.
        string heading = string.Join('\n', lines.Take(6).Where(line => line.Length <= 90)).ToLowerInvariant();
        // Both a salutation and a closing are needed before wording alone makes a letter;
        // otherwise the first kind named in the short heading lines decides, in the table's order.
        string type = whole.Contains("dear ", StringComparison.Ordinal)
                      && (whole.Contains("yours faithfully", StringComparison.Ordinal)
                          || whole.Contains("yours sincerely", StringComparison.Ordinal)
                          || whole.Contains("kind regards", StringComparison.Ordinal))
            ? "Letter" : Kinds.FirstOrDefault(kind => heading.Contains(kind.name, StringComparison.Ordinal)).value ?? string.Empty;

        // A letter is signed at its end, by whoever wrote it.
        if (type == "Letter")
        {
            var closing = lines.Select((line, index) => (line, index))
                .FirstOrDefault(pair => pair.line.Contains("yours faithfully", StringComparison.OrdinalIgnoreCase)
                                        || pair.line.Contains("yours sincerely", StringComparison.OrdinalIgnoreCase)
                                        || pair.line.Contains("kind regards", StringComparison.OrdinalIgnoreCase));
            if (closing.line is not null && author.Length == 0)
            {
                // The signer is the first short line after the closing that has a letter in it; an
                // author from the file's properties is kept instead.
                author = lines.Skip(closing.index + 1).FirstOrDefault(line => line.Trim().Length is >= 2 and <= 80 && line.Any(char.IsLetter))?.Trim()
                         ?? string.Empty;
            }
        }

        if (title.Length == 0)
        {
            // Failing that, a first line that is plainly a heading rather than the date
            // or an address above one - short, mostly letters, not dated and no e-mail address.
            title = lines.Take(12).FirstOrDefault(line => line.Length is >= 4 and <= 100
                                                          && line.Count(char.IsLetter) >= line.Length / 2
                                                          && FindDate(line) is null
                                                          && !line.Contains('@', StringComparison.Ordinal))
                    ?? string.Empty;
            // An all-capitals heading is recased to title case, so "NOTICE OF APPEAL" becomes
            // "Notice Of Appeal".
            title = title.Length > 0 && title == title.ToUpperInvariant()
                ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(title.ToLowerInvariant()) : title;
        }

        return new FoundDetails
        {
            Title = title,
            Date = date is { } found ? BundleNaming.Format(found) : string.Empty,
            Author = author,
            Type = type,
            Source = source,
            InForce = FindInForce(top)
        };
    }

    /// <summary>The date in force named in a statute's cover - "as at", "compilation date", and so on.</summary>
    public static string FindInForce(string text)
    {
        foreach (Match match in InForceWords().Matches(text))
        {
            // Each match's following text is tried in turn; the first that holds a date wins, and
            // none gives an empty string.
            string after = text[(match.Index + match.Length)..].Split('\n')[0];
            // Only the first 40 characters after the words, on the same line, are searched, so a
            // date further on is not taken as the date in force.
            if (FindDate(after.Length > 40 ? after[..40] : after) is { } found)
            {
                return BundleNaming.Format(found);
            }
        }

        return string.Empty;
    }

    [GeneratedRegex(@"\b(?:as\s+(?:in\s+force\s+)?(?:at|on)|in\s+force\s+(?:at|on|from)|compilation\s+date|current\s+version\s+for|reprint\s+current\s+from|incorporating\s+amendments\s+up\s+to)\s*:?\s*",
        RegexOptions.IgnoreCase)]
    private static partial Regex InForceWords();

    private static readonly string[] Months =
        ["january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"];

    /// <summary>Some kinds of document are known by their name; others by their first line.</summary>
    private static readonly (string name, string value)[] Kinds =
    [
        ("affidavit", "Affidavit"), ("statutory declaration", "Statutory declaration"),
        ("statement of claim", "Pleading"), ("defence", "Pleading"),
        ("originating application", "Originating process"), ("originating process", "Originating process"),
        ("submissions", "Submissions"), ("outline of", "Submissions"),
        ("notice of", "Notice"), ("orders", "Order"),
        ("tax invoice", "Invoice"), ("invoice", "Invoice"), ("minutes", "Minutes"),
        ("agreement", "Agreement"), ("contract", "Contract"), ("deed", "Deed"),
        ("report", "Report"), ("memorandum", "Memorandum"),
        ("dear ", "Letter"), ("yours faithfully", "Letter"), ("yours sincerely", "Letter")
    ];

    /// <summary>
    /// A title dressed up by the application it was made in - "Microsoft Word - 240130 Letter"
    /// - is the name of a file, not of a document; what is left is used in its place.
    /// </summary>
    private static string CleanTitle(string? title, string path)
    {
        string value = (title ?? string.Empty).Trim();
        string[] prefixes = ["Microsoft Word - ", "Microsoft PowerPoint - ", "Microsoft Excel - "];
        foreach (string prefix in prefixes)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // A prefix leaves a file name that may carry an extension, and that is dropped
                // too.
                value = Path.GetFileNameWithoutExtension(value[prefix.Length..]);
            }
        }

        // The application's own placeholder, and the file's own name, are no title at all.
        string name = Path.GetFileNameWithoutExtension(path);
        // Fewer than three characters is no title either.
        return value.Length >= 3 && !string.Equals(value, name, StringComparison.OrdinalIgnoreCase)
               && !value.StartsWith("untitled", StringComparison.OrdinalIgnoreCase)
            ? value : string.Empty;
    }

    /// <summary>The first date in a stretch of text, however it has been written.</summary>
    public static DateOnly? FindDate(string text)
    {
        // Only the first three letters are compared, so "Sept" and "September" both give 9; the
        // regexes guarantee at least three letters.
        int Month(string name) => Array.FindIndex(Months, month => month.StartsWith(name.ToLowerInvariant()[..3], StringComparison.Ordinal)) + 1;
        int Number(Group group) => int.Parse(group.Value, CultureInfo.InvariantCulture);

        // The earliest date wins, whatever the pattern it is written in - a date in a
        // body's first line must not lose to a signature block further down the page.
        (int at, DateOnly? date) best = (int.MaxValue, null);
        void Consider(Match match, int day, int month, int year)
        {
            // Each pattern is scanned in turn, so the position, not the pattern's order, decides;
            // a match starting at or after the best so far is ignored.
            if (!match.Success || match.Index >= best.at)
            {
                return;
            }

            // A two-digit year is read as this century: "01/02/24" gives 1 February 2024.
            year = year < 100 ? year + 2000 : year;
            // Out-of-range years or months, and days past the month's end such as 31/02, are
            // passed over rather than thrown on, so a bad match never hides a later good one.
            if (year is >= 1900 and <= 2100 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
            {
                best = (match.Index, new DateOnly(year, month, day));
            }
        }

        foreach (Match match in DayMonthYear().Matches(text))
        {
            Consider(match, Number(match.Groups["d"]), Month(match.Groups["m"].Value), Number(match.Groups["y"]));
        }

        foreach (Match match in MonthDayYear().Matches(text))
        {
            Consider(match, Number(match.Groups["d"]), Month(match.Groups["m"].Value), Number(match.Groups["y"]));
        }

        foreach (Match match in Numeric().Matches(text))
        {
            Consider(match, Number(match.Groups["d"]), Number(match.Groups["m"]), Number(match.Groups["y"]));
        }

        foreach (Match match in Iso().Matches(text))
        {
            Consider(match, Number(match.Groups["d"]), Number(match.Groups["m"]), Number(match.Groups["y"]));
        }

        return best.date;
    }

    // "1 January 2024", "1st of January 2024".
    [GeneratedRegex(@"\b(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?:day\s+of\s+)?(?<m>jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?,?\s+(?<y>\d{4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex DayMonthYear();

    // "January 1, 2024".
    [GeneratedRegex(@"\b(?<m>jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?,\s+(?<y>\d{4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex MonthDayYear();

    /// <summary>
    /// Day before month: "03/04/2024" is 3 April, never March 4.
    /// </summary>
    [GeneratedRegex(@"\b(?<d>\d{1,2})[/.](?<m>\d{1,2})[/.](?<y>\d{4}|\d{2})\b")]
    private static partial Regex Numeric();

    [GeneratedRegex(@"\b(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})\b")]
    private static partial Regex Iso();
}
