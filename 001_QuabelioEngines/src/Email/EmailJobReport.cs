using Quabelio.Domain;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Email;

/// <summary>What happened to one attachment — after internal conversion, never
/// a downgrade.</summary>
public sealed record AttachmentOutcome
{
    public required string Number { get; init; }

    /// <summary>Basename only: never part of any path.</summary>
    public required string Name { get; init; }
    public required AttachmentKind Kind { get; init; }

    /// <summary>An outcome word.</summary>
    public required string Outcome { get; init; }

    /// <summary>
    /// Null when the outcome needs no explanation.
    /// </summary>
    public string? Reason { get; init; }
    /// <summary>
    /// Zero when unset; read it together with Pages to place the attachment in the output.
    /// </summary>
    public int FirstPage { get; init; }
    public int Pages { get; init; }
    /// <summary>
    /// Null unless an original copy was kept.
    /// </summary>
    public string? KeptCopy { get; init; }
    public string? OutputPath { get; init; }

    /// <summary>Hash of the original attachment bytes.</summary>
    public required string Sha256 { get; init; }
    /// <summary>
    /// Size of the original bytes, matching what Sha256 was taken over.
    /// </summary>
    public required long Bytes { get; init; }

    /// <summary>
    /// Nested outcomes of the same shape; an empty array rather than null when there are none, so
    /// callers can enumerate without checks.
    /// </summary>
    public IReadOnlyList<AttachmentOutcome> Attachments { get; init; } =
        Array.Empty<AttachmentOutcome>();
}

/// <summary>One input file within a job and what became of it.</summary>
public sealed record EmailItemOutcome
{
    public required string SourcePath { get; init; }
    public required InputDisposition Disposition { get; init; }

    /// <summary>The combined email PDF (the attachments live inside it), plus a
    /// saved-copies folder when something was kept.</summary>
    public IReadOnlyList<string> OutputPaths { get; init; } = Array.Empty<string>();
    public int Pages { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public DateTimeOffset? Sent { get; init; }
    /// <summary>
    /// Empty rather than null when the email has none, as with Issues below.
    /// </summary>
    public IReadOnlyList<AttachmentOutcome> Attachments { get; init; } =
        Array.Empty<AttachmentOutcome>();
    public IReadOnlyList<OperationIssue> Issues { get; init; } =
        Array.Empty<OperationIssue>();
    /// <summary>
    /// Required, so every item must state this explicitly rather than fall back to false.
    /// </summary>
    public required bool SourceVerifiedUnchanged { get; init; }
}

/// <summary>The whole request's outcome plus one entry per input.</summary>
public sealed record EmailJobReport
{
    public required OperationResult Result { get; init; }
    public required IReadOnlyList<EmailItemOutcome> Items { get; init; }

    /// <summary>
    /// Null when no manifest was written.
    /// </summary>
    public string? ManifestPath { get; init; }
}
