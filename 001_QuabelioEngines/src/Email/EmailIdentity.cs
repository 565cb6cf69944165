using MimeKit;

namespace Quabelio.Engines.Email;

/// <summary>
/// What makes two archived messages the same message: the Message-ID when
/// the message has one, otherwise a hash of sender, date, subject and the
/// words of the body.
/// </summary>
public static class EmailIdentity
{
    /// <summary>The stable identity of a file on disk, or null when it cannot be read.</summary>
    public static string? Of(string path)
    {
        try
        {
            MimeMessage message = Path.GetExtension(path).Equals(".msg", StringComparison.OrdinalIgnoreCase)
                ? OutlookMessage.ToMime(File.ReadAllBytes(path), new EmailLimits())
                : MimeMessage.Load(path);
            // Message-IDs compare without brackets and case: "<A@B>" and "a@b" give "id:a@b".
            if (!string.IsNullOrEmpty(message.MessageId))
                return "id:" + message.MessageId.Trim().Trim('<', '>').ToLowerInvariant();
            // Body words are joined by single spaces, so changes in wrapping or spacing do not
            // change the hash.
            string[] parts =
            [
                message.From.ToString(),
                message.Date.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                (message.Subject ?? string.Empty).Trim(),
                string.Join(' ', (message.TextBody ?? message.HtmlBody ?? string.Empty)
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            ];
            string joined = string.Join('\n', parts);
            return "content:" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined)));
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
