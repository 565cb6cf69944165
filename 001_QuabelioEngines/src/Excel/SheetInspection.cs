/*
 * Holds what was recorded about one worksheet as an immutable record. Members marked required must
 * be set in the object initializer, so the core measurements cannot be left out, while the
 * optional ones fall back to defaults.
 */
namespace Quabelio.Engines.Excel;

/// <summary>
/// What an inspection found on one worksheet.
/// </summary>
public sealed record SheetInspection
{
    public required string Name { get; init; }
    public required int Index { get; init; }
    public required bool IsVisible { get; init; }
    public required bool IsVeryHidden { get; init; }
    public required bool IsEmpty { get; init; }
    /// <summary>
    /// Not required, so it stays false unless set, whereas IsEmpty must always be given a value.
    /// </summary>
    public bool IsDrawingsOnly { get; init; }
    public required string UsedRangeAddress { get; init; }
    public required double UsedWidthPoints { get; init; }
    public required double UsedHeightPoints { get; init; }
    public required int RowCount { get; init; }
    public required int ColumnCount { get; init; }
    public required double SmallestFontPoints { get; init; }
    public required int HiddenRowCount { get; init; }
    public required int HiddenColumnCount { get; init; }
    public required int ChartCount { get; init; }
    public required int ShapeCount { get; init; }
    /// <summary>
    /// These two addresses default to the empty string rather than null, so readers can test Length
    /// without a null check.
    /// </summary>
    public string ShapeExtentAddress { get; init; } = string.Empty;
    public string ContentRangeAddress { get; init; } = string.Empty;
    /// <summary>
    /// Optional, and left false when the source orientation is not set.
    /// </summary>
    public bool SourceIsLandscape { get; init; }
    public required bool HasMergedCells { get; init; }
    public required string PrintArea { get; init; }
    public required string PrintTitleRows { get; init; }
    public required string PrintTitleColumns { get; init; }
    public required bool IsProtected { get; init; }
    public LegibilityPrediction Legibility { get; init; }
    public SolvedSheet Solution { get; init; }
}
