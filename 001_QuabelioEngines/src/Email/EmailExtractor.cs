using MimeKit;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Email;

/// <summary>Raised when an E-mail message cannot be opened.</summary>
public sealed class EmailUnreadableException : Exception
{
    /// <summary>
    /// The message goes to Exception.Message; the rule and remedy are kept apart from it so a
    /// caller can report which limit refused the message without parsing any text.
    /// </summary>
    public EmailUnreadableException(string rule, string message, string? remedy = null) : base(message)
    {
        // Rule is stored exactly as given, with no check, so callers must pass a meaningful rule
        // name themselves.
        Rule = rule;
        // Remedy may stay null, meaning no suggested way round the refusal is offered.
        Remedy = remedy;
    }

    public string Rule { get; }
    /// <summary>
    /// Null whenever the thrower supplied no remedy, so readers must handle its absence.
    /// </summary>
    public string? Remedy { get; }
}

/// <summary>
/// Guards applied when opening an E-mail message (SE SLOT-E7). A message is
/// untrusted input: the size, count and nesting bounds stop a hostile one - the
/// canonical case is a nested archive of archives - from exhausting memory or
/// the stack. The defaults are generous for real mail.
/// </summary>
public sealed record EmailLimits
{
    /// <summary>
    /// Refuses a message file larger than this before parsing it. 256 MiB is
    /// far above any ordinary message, plus its attachments.
    /// </summary>
    public long MaximumMessageBytes { get; init; } = 268435456L;

    /// <summary>Refuses a message that carries more attachments than this.</summary>
    public int MaximumAttachments { get; init; } = 500;

    /// <summary>
    /// The total bytes of every decoded attachment, 1 GiB by default. The
    /// attachments array is memory the original message never budgeted for:
    /// n attachments at m bytes each is n * m, though the message is only m.
    /// Decoded attachments are retained - the HTML rendering walks them after
    /// every one is parsed - so the ceiling applies across the whole message,
    /// not to each part in turn.
    /// </summary>
    public long MaximumDecodedBytes { get; init; } = 1073741824L;

    /// <summary>
    /// The deepest a nested message may run. An attached message can itself
    /// carry attached messages: open it with the Gateway's own limits and an
    /// adversary controls a loop that runs as deep as the bounds allow. The
    /// depth, not the file size, is the cost - n levels of nesting touch on
    /// the order of n files - which is why this guard must test the actual
    /// depth rather than the size alone.
    /// </summary>
    public int MaximumNesting { get; init; } = 3;
}
