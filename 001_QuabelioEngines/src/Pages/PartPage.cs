namespace Quabelio.Engines.Pages;

/// <summary>A sheet as it sits inside a built part.</summary>
public sealed record PartPage(PlannedPage Page, int Document, int Position);

/// <summary>One output document in a parts plan: its pages in order and its source documents.</summary>
public sealed record PlannedPart
{
    /// <summary>
    /// Name of the output document this part is written as.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Sheets in output order; each entry's Document and Position say where it sits within the
    /// part.
    /// </summary>
    public required IReadOnlyList<PartPage> Pages { get; init; }

    public required IReadOnlyList<string> Documents { get; init; }
}
