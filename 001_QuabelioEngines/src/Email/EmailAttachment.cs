/*
 * Describes one attachment as an immutable record: every required member must be set when it is
 * created, the nullable ones stay null unless given, and Inside holds nested attachments.
 */
namespace Quabelio.Engines.Email;

/// <summary>One attachment of a message.</summary>
public sealed record EmailAttachment
{
    public required int Number { get; init; }

    public required string OriginalName { get; init; }

    public required string SavedPath { get; init; }
    public required string MediaType { get; init; }
    public required long Bytes { get; init; }
    public required string Sha256 { get; init; }
    public required AttachmentKind Kind { get; init; }

    public string? UnsupportedBecause { get; init; }

    /// <summary>
    /// Starts as an empty list when not set, so an attachment with nothing nested needs no
    /// initializer here.
    /// </summary>
    public IReadOnlyList<EmailAttachment> Inside { get; init; } = [];

    public string? RenderedPath { get; init; }
}
