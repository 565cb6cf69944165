namespace Quabelio.Engines.Links;

/// <summary>One worksheet read into a grid of cell text, so search and replace can walk it
/// cell by cell, together with the extent of its used range.</summary>
public sealed record SheetGrid
(
    string Sheet,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int UsedRows,
    int UsedColumns
);
