namespace Quabelio.Engines.Excel;

/// <summary>The paper a sheet is printed on, and the one the ladder falls back to when a rung is descended.</summary>
public enum PaperChoice
{
    /// <summary>Keep the sheet's own paper.</summary>
    Source,

    /// <summary>
    /// Named paper sizes, each matching an XlPaper constant in ExcelComConstants; Source keeps the
    /// sheet's own.
    /// </summary>
    A5,
    A4,
    Letter,
    Legal,
    A3,
}
