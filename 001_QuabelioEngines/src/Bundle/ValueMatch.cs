namespace Quabelio.Engines.Bundle;

/// <summary>What matched and what did not: never guessed.</summary>
public sealed record ValueMatch(
    IReadOnlyDictionary<int, int> RowOfDocument,
    IReadOnlyList<string> UnmatchedRows,
    IReadOnlyList<int> DocumentsWithoutRow)
{
    /// <summary>How many documents got a row.</summary>
    public int Matched => RowOfDocument.Count;
}
