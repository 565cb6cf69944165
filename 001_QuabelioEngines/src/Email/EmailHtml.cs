using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;

namespace Quabelio.Engines.Email;

/// <summary>
/// What a message looks like when somebody opens the file on their own screen:
/// the mail's own HTML with nothing reaching out of it.
///
/// Every locator goes through one allow-list (only relative locators and the
/// <c>cid:</c> parts stored beside the file survive) and one CSS cleaner.
/// Pictures that were never downloaded stay out, and pictures that travelled
/// with the message come back.
/// </summary>
public static partial class EmailHtml
{
    private const string HeaderFont = "Calibri,Arial,sans-serif";
    private const string CodeFont = "Consolas,'Courier New',monospace";
    private const string DefaultBody = "font-family:" + HeaderFont + ";font-size:11pt";
    private const string DefaultBodyStyle = "body{" + DefaultBody + "}";

    /// <summary>
    /// Attributes whose locator a reader fetches on its own. Links are not
    /// among them: the recipient decides whether to follow one.
    /// </summary>
    private static readonly HashSet<string> Fetching = new(StringComparer.OrdinalIgnoreCase)
    {
        "src", "background", "lowsrc", "dynsrc", "poster", "srcset",
        "data", "longdesc", "cite", "codebase", "archive",
    };

    /// <summary>Attributes that hold a link the recipient may follow.</summary>
    private static readonly HashSet<string> Following = new(StringComparer.OrdinalIgnoreCase)
    {
        "href", "xlink:href", "action", "formaction",
    };

    private static readonly HashSet<HtmlTagId> Removed = new()
    {
        // Anything that can open something else or carry a program.
        HtmlTagId.Script,
        HtmlTagId.IFrame,
        HtmlTagId.Object,
        HtmlTagId.Embed,
        HtmlTagId.Applet,
        HtmlTagId.Form,
        HtmlTagId.Frame,
        HtmlTagId.FrameSet,
        HtmlTagId.NoFrames,
        HtmlTagId.Base,
    };

    /// <summary>Build the complete local file. <paramref name="remoteBlocked"/> counts what was refused.</summary>
    public static string Compose(
        string bodyHtml,
        string headerBlock,
        IReadOnlyDictionary<string, string> inline,
        out int remoteBlocked,
        out int inlineUsed,
        string footerBlock = "")
    {
        ArgumentNullException.ThrowIfNull(bodyHtml);
        int blocked = 0;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool headerWritten = false;

        var converter = new HtmlToHtml
        {
            FilterComments = true,
            HtmlTagCallback = (context, writer) =>
            {
                if (Removed.Contains(context.TagId))
                {
                    context.DeleteTag = true;
                    context.DeleteEndTag = true;
                    // Only the opening tag suppresses inner content; on the end tag the flag is
                    // false, so text after the removed element is written again.
                    context.SuppressInnerContent = context.IsEndTag is false;
                    return;
                }
                // Meta and link elements can redirect, refresh or load a
                // stylesheet: none of them is kept.
                if (context.TagId is HtmlTagId.Meta or HtmlTagId.Link)
                {
                    context.DeleteTag = true;
                    return;
                }
                // The header block goes in right after the opening body tag.
                if (context.TagId == HtmlTagId.Body && !context.IsEndTag)
                {
                    context.WriteTag(writer, false);
                    foreach (var attribute in context.Attributes)
                    {
                        // Event-handler attributes such as onload are dropped without being
                        // counted as blocked.
                        if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (attribute.Id == HtmlAttributeId.Style)
                        {
                            writer.WriteAttribute(attribute.Name, CleanCss(attribute.Value ?? string.Empty, ref blocked));
                            continue;
                        }
                        if (IsSafe(attribute.Name, attribute.Value))
                            writer.WriteAttribute(attribute);
                        else blocked++;
                    }
                    // The header text is written as markup, so headerBlock must already be
                    // HTML-encoded, as HeaderBlock does.
                    writer.WriteMarkupText(headerBlock);
                    headerWritten = true;
                    return;
                }
                // End tags of kept elements carry no attributes, so they are written unchanged.
                if (context.IsEndTag)
                {
                    context.WriteTag(writer, true);
                    return;
                }
                // A picture from outside the file is not downloaded.
                if (context.TagId == HtmlTagId.Image)
                {
                    // A missing src reads as empty, which fails the allow-list, so an img with no
                    // source is removed and counted as blocked.
                    string src0 = context.Attributes.FirstOrDefault(attribute => attribute.Id == HtmlAttributeId.Src)?.Value
                        ?? string.Empty;
                    // cid: references pass here and are rewritten to the saved file below;
                    // everything else must be relative.
                    if (!src0.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                        && !IsSafe("src", src0))
                    {
                        blocked++;
                        context.DeleteTag = true;
                        // Width or height alone of two pixels or less is enough; "1px" and "1"
                        // both parse as 1.
                        bool sized = IsTrackingSize(context.Attributes.FirstOrDefault(
                            attribute => attribute.Id == HtmlAttributeId.Width)?.Value)
                            || IsTrackingSize(context.Attributes.FirstOrDefault(
                                attribute => attribute.Id == HtmlAttributeId.Height)?.Value);
                        if (!sized)
                        {
                            // A picture of a pixel or two is a tracker: it gets no placeholder.
                            writer.WriteMarkupText(
                                "<span style=\"display:inline-block;border:1px dashed #98A2B3;"
                                + "padding:4pt 8pt;margin:2pt 0;font-family:Arial,sans-serif;"
                                + "font-size:10pt;color:#475467;background:#F9FAFB\">"
                                + "[A picture from the internet was here: it was not downloaded]</span>");
                        }
                        return;
                    }
                }
                // Reached by every kept opening tag, including an img whose source passed the
                // check above.
                context.WriteTag(writer, false);
                foreach (var attribute in context.Attributes)
                {
                    string value = attribute.Value ?? string.Empty;
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A cid: reference points at an inline part saved beside the file.
                    if (context.TagId == HtmlTagId.Image
                        && attribute.Id == HtmlAttributeId.Src
                        && value.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Strips "cid:", undoes percent-escapes and trims angle brackets and
                        // spaces, so "cid:%3Cimg1%40x%3E" looks up "img1@x".
                        string cid = Uri.UnescapeDataString(value[4..]).Trim('<', '>', ' ');
                        if (inline.TryGetValue(cid, out string? local))
                        {
                            used.Add(cid);
                            writer.WriteAttribute(attribute.Name, local);
                        }
                        else writer.WriteAttribute("alt", "[picture missing from the message]");
                        continue;
                    }
                    // Style attributes skip the allow-list; CleanCss removes remote url() and
                    // @import and counts each one.
                    if (attribute.Id == HtmlAttributeId.Style)
                    {
                        writer.WriteAttribute(attribute.Name, CleanCss(value, ref blocked));
                        continue;
                    }
                    // Links pass unless they run script; fetching attributes pass only when
                    // relative.
                    // An SVG image element fetches its href on its own, so it is checked as a source.
                    string checkedAs = context.TagName.Equals("image", StringComparison.OrdinalIgnoreCase)
                        && Following.Contains(attribute.Name) ? "src" : attribute.Name;
                    if (!IsSafe(checkedAs, value))
                    {
                        blocked++;
                        if (context.TagId == HtmlTagId.Image && attribute.Id == HtmlAttributeId.Src)
                            writer.WriteAttribute("alt", "[picture from the internet — not loaded]");
                        continue;
                    }
                    writer.WriteAttribute(attribute);
                }
            },
        };

        // Counters and the used set are filled only while Convert runs, so they are read after it.
        string html = converter.Convert(bodyHtml);

        // Style blocks may still load pictures or other stylesheets.
        html = StyleBlock().Replace(html, match =>
        {
            string css = match.Groups["css"].Value;
            return match.Groups["open"].Value + CleanCss(css, ref blocked) + match.Groups["close"].Value;
        });

        remoteBlocked = blocked;
        inlineUsed = used.Count;
        // The footer goes before the closing body tag, if there is one.
        if (footerBlock.Length > 0)
        {
            // The last "</body" is used so that text inside the body cannot pull the footer up
            // early.
            int close = html.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
            html = close >= 0
                ? html[..close] + footerBlock + html[close..]
                : html + footerBlock;
        }
        // Without a body tag the header never got written, so it is placed in front and the whole
        // text gets a new document.
        return !headerWritten
            ? Wrap(headerBlock + html, false)
            : Wrap(html, true);
    }

    /// <summary>A plain-text body, escaped and framed.</summary>
    public static string ComposePlain(string text, string headerBlock, string footerBlock = "")
    {
        string body = PlainLines(text ?? string.Empty);
        return Wrap(headerBlock
            + "<p style=\"margin:0;font-size:6pt\">&nbsp;</p>"
            + "<p style=\"margin:0;font-family:" + HeaderFont + ";font-size:11pt\">"
            + body + "</p>"
            + footerBlock, false);
    }

    /// <summary>Every recorded transport header, in order, for the foot of the page.</summary>
    public static string InternetHeaders(IEnumerable<(string, string)> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);
        var rows = new StringBuilder();
        foreach ((string name, string raw) in headers)
        {
            // Unfolded here so the page shows what the message carries, not
            // the line breaks its transport wrapped it in.
            string value = string.Join(' ', (raw ?? string.Empty)
                .Replace("\r", string.Empty, StringComparison.Ordinal)
                .Split('\n')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0));
            rows.Append(
                "<p style=\"margin:0 0 2pt 0;font-family:" + CodeFont + ";font-size:8pt;"
                    + "color:#344054\">"
                + "<b>" + WebUtility.HtmlEncode(name) + ":</b> " + WebUtility.HtmlEncode(value)
                + "</p>");
        }
        if (rows.Length == 0)
        {
            rows.Append(
                "<p style=\"margin:0;font-family:" + HeaderFont + ";font-size:9.5pt;"
                    + "color:#5b6475\">This message carries no internet headers.</p>");
        }
        return "<p style=\"margin:18pt 0 4pt 0;padding-top:6pt;border-top:0.75pt solid #c8ceda;"
            + "font-family:" + HeaderFont + ";font-size:11pt;font-weight:bold;color:#1f2430\">"
            + "Internet headers</p>" + rows;
    }

    /// <summary>
    /// Text is escaped line by line; line breaks are written as
    /// <c>&lt;br&gt;</c>, tabs come out as four spaces, and runs of spaces
    /// keep their width.
    /// </summary>
    private static string PlainLines(string text)
    {
        // CRLF is normalised first, so "a\r\nb" gives two lines, not three.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        return string.Join("<br>\n", lines.Select(line =>
        {
            // A tab becomes four spaces before encoding, so it takes part in the space handling
            // below.
            string encoded = WebUtility.HtmlEncode(line.Replace("\t", "    ", StringComparison.Ordinal));
            var sb = new StringBuilder(encoded.Length);
            // lineStart is true at the start and after each kept space, so "a   b" becomes "a
            // &nbsp; b" in alternation.
            bool lineStart = true;
            foreach (char glyph in encoded)
            {
                // A space at the start of a line, and every other space in a
                // run, is written as &nbsp;, so a browser cannot collapse it.
                if (glyph == ' ' && lineStart)
                {
                    sb.Append("&nbsp;");
                    lineStart = false;
                    continue;
                }
                sb.Append(glyph);
                lineStart = glyph == ' ';
            }
            return sb.ToString();
        }));
    }

    /// <summary>
    /// The copy's own headers as a card: Subject as the title, then a table
    /// with a grey label column, a dark top rule and a light bottom rule,
    /// and a grey spacer row above and below. Rows without a value are left out.
    /// </summary>
    public static string HeaderBlock(
        string from,
        DateTimeOffset? sent,
        string to,
        string cc,
        string bcc,
        string subject,
        IReadOnlyList<string> attachmentNames)
    {
        const string ThemeGrey = "#f3f4f8";
        var rows = new StringBuilder();
        string spacer = "<tr><td colspan=\"2\" style=\"background:" + ThemeGrey + ";"
            + "font-size:3pt;line-height:3pt\">&nbsp;</td></tr>";
        string title = string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject;
        rows.Append(spacer);
        Row("From", from, strong: true);
        // A missing date still gets a row, unlike the empty fields, which Row leaves out.
        Row("Sent", sent is { } when ? FormatSent(when) : "(no date in the message)");
        Row("To", to);
        Row("Cc", cc);
        Row("Bcc", bcc);
        Row("Subject", title);
        // With no attachments the joined text is empty and Row leaves the row out.
        Row("Attachments", string.Join("; ", attachmentNames));
        rows.Append(spacer);
        string section =
            "<p style=\"font-family:" + HeaderFont + ";font-size:15pt;font-weight:bold;"
                + "color:#1f2430;margin:0 0 6pt 0\">"
                + WebUtility.HtmlEncode(title) + "</p>"
                + "<table cellspacing=\"0\" cellpadding=\"0\" width=\"100%\" "
                + "style=\"border-collapse:collapse;width:100%;margin:0 0 14pt 0;border-top:"
                + "2.25pt solid #1f2430;border-bottom:0.75pt solid #c8ceda\">"
                + rows + "</table>";
        return section.ToString();

        // Empty or whitespace values give no row; every label and value is HTML-encoded.
        void Row(string label, string? value, bool strong = false)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            rows.Append(
                "<tr><td width=\"92\" style=\"padding:2pt 10pt 2pt 8pt;vertical-align:top;"
                    + "white-space:nowrap;background:" + ThemeGrey + "\">"
                    + "<p style=\"margin:0;mso-margin-top-alt:0;"
                    + "mso-margin-bottom-alt:0;line-height:125%;font-family:" + HeaderFont
                    + ";font-size:9.5pt;font-weight:bold;color:#5b6475\">"
                    + WebUtility.HtmlEncode(label) + "</p>"
                    + "</td><td style=\"padding:2pt 8pt 2pt 0;vertical-align:top;"
                    + "background:" + ThemeGrey + "\">"
                    + "<p style=\"margin:0;mso-margin-top-alt:0;"
                    + "mso-margin-bottom-alt:0;line-height:125%;font-family:" + HeaderFont
                    + ";font-size:10.5pt;color:#1f2430"
                    + (strong ? ";font-weight:bold" : string.Empty) + "\">"
                    + WebUtility.HtmlEncode(value) + "</p></td></tr>");
        }
    }

    /// <summary>Sunday, 19 January 2025 2:31 PM (UTC+02:00), in the message's own offset.</summary>
    public static string FormatSent(DateTimeOffset sent)
    {
        string[] days = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];
        string[] months =
        [
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December",
        ];
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Duration makes the offset positive so the sign is written once: an offset of -05:30
        // gives "UTC-05:30".
        string zone = "UTC" + (sent.Offset < TimeSpan.Zero ? "-" : "+")
            + sent.Offset.Duration().ToString("hh\\:mm", inv);
        // Midnight and noon show as 12: hour 0 gives 12 AM, hour 13 gives 1 PM.
        int hour = sent.Hour % 12 == 0 ? 12 : sent.Hour % 12;
        // Names come from fixed arrays and invariant digits, so the result does not follow the
        // machine's culture.
        return $"{days[(int)sent.DayOfWeek]}, {sent.Day.ToString(inv)} {months[sent.Month - 1]} " +
            $"{sent.Year.ToString(inv)} {hour.ToString(inv)}:{sent.Minute.ToString("00", inv)} " +
            $"{(sent.Hour < 12 ? "AM" : "PM")} ({zone})";
    }

    private static string Wrap(string content, bool bodyAlreadyHasDocument)
    {
        if (bodyAlreadyHasDocument)
        {
            // Keep the message's own document and add the charset and the default font.
            int head = content.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (head >= 0)
            {
                // Adds the charset and default style right after the first head tag's closing ">".
                int opened = content.IndexOf('>', head);
                if (opened > 0)
                {
                    return content[..(opened + 1)]
                        + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
                        + "<style>" + DefaultBodyStyle + "</style>"
                        + content[(opened + 1)..];
                }
            }
            // Without a head, one is added after the html tag, or at the very start if there is
            // none.
            int htmlOpen = content.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            int htmlEnd = htmlOpen >= 0 ? content.IndexOf('>', htmlOpen) : -1;
            return htmlEnd > 0
                ? content[..(htmlEnd + 1)]
                    + "<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
                    + "<style>" + DefaultBodyStyle + "</style></head>"
                    + content[(htmlEnd + 1)..]
                : "<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
                    + "<style>" + DefaultBodyStyle + "</style></head>" + content;
        }

        // A new document is built around the content with the default font on the body as well.
        return "<!DOCTYPE html><html><head>"
            + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
            + "<style>" + DefaultBodyStyle + "</style>"
            + "</head><body style=\"" + DefaultBody + "\">" + content + "</body></html>";
    }

    /// <summary>
    /// Accepts only whole numbers after "px" is removed; "1.5" or "50%" do not count as tracking
    /// size.
    /// </summary>
    internal static bool IsTrackingSize(string? size)
        => int.TryParse((size ?? string.Empty).Replace("px", string.Empty,
            StringComparison.OrdinalIgnoreCase), out int pixels) && pixels <= 2;

    private static bool IsSafe(string name, string value)
    {
        // Attributes in neither set always pass; link attributes fail only when they run script.
        if (!Fetching.Contains(name))
            return !Following.Contains(name) || !RunsScript(value ?? string.Empty);
        string locator = (value ?? string.Empty).Trim();
        // Only relative locators pass: no scheme, no network path.
        return locator.Length > 0
            && !locator.Contains(':', StringComparison.Ordinal)
            && !locator.StartsWith("//", StringComparison.Ordinal)
            && !locator.StartsWith('\\');
    }

    /// <summary>
    /// A link whose scheme runs a program when followed. Spaces and control
    /// characters are ignored, as a browser ignores them in a scheme.
    /// </summary>
    private static bool RunsScript(string link)
    {
        // Drops everything at or below a space, so "java\tscript:" or " javascript:" still match.
        string compact = new(link.Where(glyph => glyph > ' ').ToArray());
        return compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Removes remote <c>url(…)</c> references and <c>@import</c> rules, counting each.</summary>
    private static string CleanCss(string css, ref int blocked)
    {
        int count = 0;
        // A remote url(...) becomes "none", which keeps the declaration valid CSS.
        string cleaned = RemoteCssUrl().Replace(css, _ => { count++; return "none"; });
        cleaned = CssImport().Replace(cleaned, _ => { count++; return string.Empty; });
        blocked += count;
        return cleaned;
    }

    /// <summary>
    /// Only http, https, ftp and protocol-relative urls are matched; data: and other schemes are
    /// kept.
    /// </summary>
    [GeneratedRegex(@"url\s*\(\s*['""]?\s*(?:https?:|ftp:|//)[^)]*\)",
        RegexOptions.IgnoreCase)]
    private static partial Regex RemoteCssUrl();

    [GeneratedRegex(@"@import[^;]*;", RegexOptions.IgnoreCase)]
    private static partial Regex CssImport();

    /// <summary>
    /// Lazy and Singleline: each block ends at its first "&lt;/style&gt;" and may span lines.
    /// </summary>
    [GeneratedRegex(@"(?<open><style[^>]*>)(?<css>.*?)(?<close></style>)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyleBlock();
}
