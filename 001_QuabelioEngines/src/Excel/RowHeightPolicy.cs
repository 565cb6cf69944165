namespace Quabelio.Engines.Excel;

/// <summary>What to do about rows the source left at a fixed height.</summary>
public enum RowHeightPolicy
{
    /// <summary>Leave every row as it is.</summary>
    Source,

    /// <summary>Only rows that are a fixed height are let grow; a row that already fits its own text is not touched. Inserted screenshots do not count.</summary>
    FitToContents,
}
