namespace Quabelio.Engines.Bundle;

/// <summary>A table of text cells: headings and rows.</summary>
public sealed record ValueTable(IReadOnlyList<string> Headings, IReadOnlyList<IReadOnlyList<string>> Rows)
{
    /// <summary>A cell, trimmed, with blanks and missing columns as empty text.</summary>
    public string Cell(int row, int column) =>
        Rows[row].ElementAtOrDefault(column)?.Trim() ?? string.Empty;
}
