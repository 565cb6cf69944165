using System.Globalization;
using System.Text;
using MimeKit;

namespace Quabelio.Engines.Email;

/// <summary>
/// Names an exported E-mail message (SE SLOT-E8). A filesystem Gateway names
/// the message after whatever URI it was handed, so the same message changes
/// name from one route to the next; the mailbox knows what the message is.
/// </summary>
public static class EmailNaming
{
    /// <summary>
    /// The longest stem an exported message gets. The cut is owned by
    /// OutputFiles.SafeStem, which keeps a hash of the whole name in it: two
    /// messages with a common opening - three replies into one conversation -
    /// are constantly longer than this, and common prefixes are how such names
    /// are built, so trimming locally left them colliding in the output folder.
    /// </summary>
    public const int MaximumLength = 100;

    /// <summary>
    /// "yyyy-MM-dd Sender - Subject" for an exported message, cleaned for a
    /// file system and kept inside the limit. The date and the sender go first
    /// because a list of mail sorted by name is read for the person and the day,
    /// not for the subject; the subject fills what remains.
    /// </summary>
    public static string DateSenderSubject(
        DateTimeOffset? sent,
        string sender,
        string subject,
        int maximumLength = MaximumLength)
    {
        // A missing date still yields a fixed leading token, so undated messages sort together
        // rather than being named by sender.
        string date = sent?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "No date";
        string from = Clean(sender);
        string title = Clean(subject);
        // A subject made only of rejected characters cleans down to empty and is named like a
        // missing one.
        if (title.Length == 0) title = "No subject";

        // With no sender the prefix is the date alone, avoiding a double space.
        string prefix = from.Length > 0 ? $"{date} {from}" : date;
        int room = maximumLength - prefix.Length - " - ".Length;
        // For example, a 90-character prefix leaves 100 - 90 - 3 = 7; it is cut to max(10, 85) =
        // 85 characters, giving room 12.
        if (room < 12)
        {
            // An unusually long sender leaves the subject little to say, and a
            // date with nothing after it is no use; trim the counterpart to fit.
            prefix = prefix[..Math.Min(prefix.Length, Math.Max(10, maximumLength - 15))].TrimEnd();
            room = maximumLength - prefix.Length - " - ".Length;
        }
        // The subject is trimmed here only to the room left; SafeStem still owns the final cut and
        // hash.
        if (title.Length > room) title = title[..room].TrimEnd();
        return OutputFiles.SafeStem($"{prefix} - {title}", maximumLength);
    }

    /// <summary>
    /// Reduces a name to characters a file system accepts, collapsing the
    /// spacing the removal leaves. The character set is the one Windows
    /// refuses in a path; control characters never belong in either.
    /// </summary>
    private static string Clean(string? text)
    {
        var builder = new StringBuilder((text ?? string.Empty).Length);
        foreach (char character in text ?? string.Empty)
        {
            // Control characters such as tab and newline become spaces too, then collapse with the
            // rest.
            bool rejected = char.IsControl(character)
                || character is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|';
            builder.Append(rejected ? ' ' : character);
        }
        // Trailing dots are removed because Windows drops them from file names, which would make
        // two names collide.
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Trim()
            .TrimEnd('.');
    }
}
