namespace Quabelio.Engines.Excel;

/// <summary>
/// The two decisions about a sheet of at most one row and one column, kept
/// apart so they can be tested without a spreadsheet.
/// </summary>
public static class SheetContent
{
    /// <summary>
    /// No text, no shapes and no charts — unless it contains a shape or chart,
    /// the sheet counts as empty.
    /// </summary>
    public static bool IsEmpty(int rowCount, int columnCount, string onlyCellText,
        bool hasShapes, int charts)
        => rowCount <= 1 && columnCount <= 1 && (onlyCellText ?? string.Empty).Length == 0
           && !hasShapes && charts == 0;

    /// <summary>
    /// A sheet of at most one cell that holds no text but does hold shapes
    /// or charts.
    /// </summary>
    public static bool IsDrawingsOnly(int rowCount, int columnCount, string onlyCellText,
        bool hasShapes, int charts)
        => rowCount <= 1 && columnCount <= 1 && (onlyCellText ?? string.Empty).Length == 0
           && (hasShapes || charts > 0);
}
