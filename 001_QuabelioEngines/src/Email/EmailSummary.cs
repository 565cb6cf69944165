using MimeKit;

namespace Quabelio.Engines.Email;

/// <summary>
/// What the E-mail Gateway needs in order to choose a destination, without
/// writing anything (SE SLOT-E15). The root folder differs by route even when
/// the message is identical: newest-first is the default for a file being read,
/// nested by sender for one listed in a mail client, subject-named for one that
/// left this machine. A machine cannot choose, so the Gateway asks.
/// </summary>
/// <param name="Subject">The subject, as it was written.</param>
/// <param name="From">The sender address alone.</param>
/// <param name="To">Addressed recipients.</param>
/// <param name="Cc">Carbon-copied recipients.</param>
/// <param name="Sent">When it was sent, where the header recorded one.</param>
/// <param name="Attachments">Parts filed alongside it.</param>
public sealed record EmailSummary(
    string Subject,
    string From,
    string To,
    string Cc,
    DateTimeOffset? Sent,
    int Attachments);
