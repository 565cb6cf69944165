namespace Quabelio.Engines.Excel;

/// <summary>
/// The numeric enumeration values the Excel automation interface expects, as
/// decimal constants. No library carries these by name, so they are written
/// here once rather than scattered through the code. Every value below names
/// its member in the automation reference.
/// </summary>
internal static class ExcelComConstants
{
    /// <summary>Export a worksheet to PDF — <c>XlFixedFormatType.xlTypePDF</c>.</summary>
    public const int XlTypePdf = 0;

    /// <summary>Standard export quality — <c>XlFixedFormatQuality.xlQualityStandard</c>.</summary>
    public const int XlQualityStandard = 0;

    /// <summary>A sheet that is not hidden — <c>XlSheetVisibility.xlSheetVisible</c>.</summary>
    public const int XlSheetVisible = -1;

    /// <summary>A sheet an ordinary user can unhide — <c>XlSheetVisibility.xlSheetHidden</c>.</summary>
    public const int XlSheetHidden = 0;

    /// <summary>A sheet only automation can unhide — <c>XlSheetVisibility.xlSheetVeryHidden</c>.</summary>
    public const int XlSheetVeryHidden = 2;

    /// <summary>Portrait orientation — <c>XlPageOrientation.xlPortrait</c>.</summary>
    public const int XlPortrait = 1;

    /// <summary>Landscape orientation — <c>XlPageOrientation.xlLandscape</c>.</summary>
    public const int XlLandscape = 2;

    /// <summary>Letter paper — <c>XlPaperSize.xlPaperLetter</c>.</summary>
    public const int XlPaperLetter = 1;

    /// <summary>Legal paper — <c>XlPaperSize.xlPaperLegal</c>.</summary>
    public const int XlPaperLegal = 5;

    /// <summary>A3 paper — <c>XlPaperSize.xlPaperA3</c>.</summary>
    public const int XlPaperA3 = 8;

    /// <summary>A5 paper — <c>XlPaperSize.xlPaperA5</c>.</summary>
    public const int XlPaperA5 = 11;

    /// <summary>A4 paper — <c>XlPaperSize.xlPaperA4</c>.</summary>
    public const int XlPaperA4 = 9;

    /// <summary>Only the visible cells of a range — <c>XlCellType.xlCellTypeVisible</c>.</summary>
    public const int XlCellTypeVisible = 12;

    /// <summary>Print down the pages, then move across — <c>XlOrder.xlDownThenOver</c>.</summary>
    public const int XlDownThenOver = 1;

    /// <summary>Print across, then move down — <c>XlOrder.xlOverThenDown</c>.</summary>
    public const int XlOverThenDown = 2;

    /// <summary>Calculate only when asked — <c>XlCalculation.xlCalculationManual</c>.</summary>
    public const int XlCalculationManual = -4135;

    /// <summary>Macro security — low — <c>MsoAutomationSecurity.msoAutomationSecurityLow</c>.</summary>
    public const int MsoAutomationSecurityLow = 1;

    /// <summary>Macro security — disable every automation entry point.</summary>
    public const int MsoAutomationSecurityForceDisable = 3;
}
