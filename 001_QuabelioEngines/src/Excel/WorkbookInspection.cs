namespace Quabelio.Engines.Excel;

/// <summary>
/// What <see cref="WorkbookReader.Inspect"/> found in a workbook.
/// </summary>
public sealed record WorkbookInspection
{
    /// <summary>The file measured.</summary>
    public required string Path { get; init; }

    /// <summary>Its SHA-256 digest.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Every worksheet.</summary>
    public required IReadOnlyList<SheetInspection> Sheets { get; init; }

    /// <summary>The file has a VBA project part.</summary>
    public required bool HasMacros { get; init; }

    /// <summary>The workbook has an external workbook reference.</summary>
    public required bool HasExternalLinks { get; init; }

    /// <summary>The workbook structure is protected.</summary>
    public required bool IsWorkbookProtected { get; init; }

    /// <summary>Remarks gathered during the inspection.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
