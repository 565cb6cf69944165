namespace Quabelio.Engines.Ocr;

/// <summary>
///     How a document is made searchable.
/// </summary>
public sealed record SearchableOptions
{
    /// <summary>Read every page, not just the ones with no text.</summary>
    public bool EveryPage { get; init; }

    /// <summary>
    /// Unlike its sibling members, this one has no summary in the shown code.
    /// </summary>
    public string? Original { get; init; }
}
