using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Email;

/// <summary>
/// Structured content extracted from one E-mail message (SE SLOT-E2).
/// </summary>
public sealed record EmailExtraction
{
    /// <summary>The source message path.</summary>
    public required string SourcePath { get; init; }
    /// <summary>Sender address, without the display name.</summary>
    public required string From { get; init; }
    /// <summary>To addresses, comma separated.</summary>
    public required string To { get; init; }
    /// <summary>Carbon-copy addresses, comma separated.</summary>
    public required string Cc { get; init; }
    /// <summary>Blind carbon-copy addresses, comma separated.</summary>
    public required string Bcc { get; init; }
    /// <summary>Date the message was sent, with its declared offset.</summary>
    public required DateTimeOffset? Sent { get; init; }
    /// <summary>The subject.</summary>
    public required string Subject { get; init; }
    /// <summary>
    /// The rendered message body for workbook embedding: HTML for HTML
    /// messages, a readable HTML wrapping of the plain body otherwise.
    /// </summary>
    public required string RenderedHtmlPath { get; init; }
    /// <summary>Extracted attachments, saved into the attachments folder.</summary>
    public required IReadOnlyList<EmailAttachment> Attachments { get; init; }
    /// <summary>Inline (cid:) images in the HTML body.</summary>
    public required int InlineImages { get; init; }
    /// <summary>Sender display name when the message names one.</summary>
    public string SenderName { get; init; } = string.Empty;
    /// <summary>Meeting attachments recognised in the message.</summary>
    public int Meetings { get; init; }
    /// <summary>
    /// Remote images in the HTML body that the converter did not fetch. They go
    /// unfetched on purpose - the email-embed engine would otherwise make a
    /// network request for every image - and say so in their own alt text.
    /// </summary>
    public required int RemoteImagesBlocked { get; init; }
    /// <summary>Irregularities, for the issue sheet.</summary>
    public required IReadOnlyList<SerialisableIssue> Issues { get; init; }
}
