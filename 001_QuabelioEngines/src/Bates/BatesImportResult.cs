namespace Quabelio.Engines.Bates;

/// <summary>The values a register gives one document; null where it gives none.</summary>
public sealed record ImportedValues(string? DocumentId, string? Confidentiality, string? Box, string? Folder);

/// <summary>What a register import found: the values for each matched document (by its index), notes on the rows
/// not used, the kinds of value taken, and why nothing could be taken, when that is so.</summary>
public sealed record BatesImportResult(
    IReadOnlyDictionary<int, ImportedValues> Values,
    IReadOnlyList<string> UnmatchedRows,
    IReadOnlyList<string> Taken,
    string? Problem);
