namespace Quabelio.Engines.Bundle;

/// <summary>One produced document of the bundle plan: a source PDF, or an attachment
/// reference that resolves to a region of one.</summary>
public sealed record BundleItem(
    string SourcePath,
    string Title,
    string Date = "")
{
    public string? Unresolved { get; init; }

    public string DocumentId { get; init; } = string.Empty;

    /// <summary>The document's details, keyed by field meaning;
    /// <see cref="Field"/> reads one back, empty when absent.</summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; }
        = new Dictionary<string, string>();
    public string Field(string key) => Fields.TryGetValue(key, out var v) ? v : string.Empty;
    /// <summary>
    /// A non-empty key overrides the path in IdentityKey, so items sharing a key collapse as one
    /// document whatever their source.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public bool Objection { get; init; }
    public string? Withdrawn { get; init; }
    public string Pages { get; init; } = string.Empty;
    public int Turn { get; init; }
    public string TurnPages { get; init; } = string.Empty;
    public string Marking { get; init; } = string.Empty;
    public string? Placeholder { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so it can be enumerated without a check.
    /// </summary>
    public IReadOnlyList<string> AttachmentsLeftOut { get; init; } = Array.Empty<string>();
    public bool AttachmentsApart { get; init; }
    public string Attachment { get; init; } = string.Empty;
    /// <summary>
    /// Read nowhere in this record; IdentityKey ignores it, so setting it leaves two items with
    /// equal keys still equal.
    /// </summary>
    public bool NotDuplicate { get; init; }

    /// <summary>The item's identity in the plan: its key when set, otherwise the full
    /// lower-cased source path (with "#" and the attachment reference, if any), or the
    /// title for an item without a source.</summary>
    public string IdentityKey => Key.Length > 0
        ? Key
        : SourcePath.Length > 0
            ? Path.GetFullPath(SourcePath).ToLowerInvariant()
                + (Attachment.Length > 0 ? "#" + Attachment : string.Empty)
            : "untitled:" + Title;
}
