/*
 * Builds named page-setup bundles for turning a workbook into printable output. Each Create method
 * returns a new ExcelConversionSettings, so a caller can change one without affecting another.
 * TryCreate maps a typed name onto those methods, and Names lists the same four names.
 */
namespace Quabelio.Engines.Excel;

public static class ConversionPresets
{
    /// <summary>
    /// These strings are both the stored PresetName and the keys TryCreate matches after trimming
    /// and lower-casing, so they must stay lower-case to be reachable.
    /// </summary>
    public const string Faithful = "faithful";
    public const string Readable = "readable";
    public const string OnePageWide = "one-page-wide";
    public const string CourtBook = "court-book";

    /// <summary>
    /// Sets only name, sheet scope and output shape; every other setting keeps the default that
    /// ExcelConversionSettings gives it.
    /// </summary>
    public static ExcelConversionSettings CreateFaithful()
    {
        return new ExcelConversionSettings
        {
            PresetName = Faithful,
            SheetScope = SheetScope.VisibleSheetsOnly,
            Output = OutputShape.Combined
        };
    }

    /// <summary>
    /// Fits each sheet to one page across, with FitPagesTall left at zero, narrow margins and a
    /// 7-point legibility floor; RightFooter uses Excel's header codes for page number and page
    /// count.
    /// </summary>
    public static ExcelConversionSettings CreateReadable()
    {
        return new ExcelConversionSettings
        {
            PresetName = Readable,
            SheetScope = SheetScope.VisibleSheetsOnly,
            Orientation = OrientationChoice.Auto,
            Scaling = ScalingMode.FitToWidth,
            FitPagesWide = 1,
            FitPagesTall = 0,
            Margins = MarginPreset.Narrow,
            RepeatRows = RepeatHeadings.Auto,
            Gridlines = TriState.On,
            RowAndColumnHeadings = TriState.Off,
            CentreHorizontally = TriState.On,
            PrintArea = PrintAreaPolicy.UsedRange,
            ColumnWidths = ColumnWidthPolicy.WidenToFit,
            RowHeights = RowHeightPolicy.FitToContents,
            RightFooter = "Page &P of &N",
            Output = OutputShape.Combined,
            MinimumLegiblePointSize = 7.0
        };
    }

    /// <summary>
    /// Differs from the readable preset only in forcing landscape, leaving horizontal centring
    /// unset and setting the page order to down then over.
    /// </summary>
    public static ExcelConversionSettings CreateOnePageWide()
    {
        return new ExcelConversionSettings
        {
            PresetName = OnePageWide,
            SheetScope = SheetScope.VisibleSheetsOnly,
            Orientation = OrientationChoice.Landscape,
            Scaling = ScalingMode.FitToWidth,
            FitPagesWide = 1,
            FitPagesTall = 0,
            Margins = MarginPreset.Narrow,
            RepeatRows = RepeatHeadings.Auto,
            Gridlines = TriState.On,
            RowAndColumnHeadings = TriState.Off,
            PageOrder = PageOrderChoice.DownThenOver,
            PrintArea = PrintAreaPolicy.UsedRange,
            ColumnWidths = ColumnWidthPolicy.WidenToFit,
            RowHeights = RowHeightPolicy.FitToContents,
            RightFooter = "Page &P of &N",
            Output = OutputShape.Combined,
            MinimumLegiblePointSize = 7.0
        };
    }

    /// <summary>
    /// The strictest preset: A4, normal margins, black and white, no gridlines, all three headers
    /// blanked, the sheet name code in the left footer, an 8-point legibility floor and a 6-point
    /// unreadable threshold.
    /// </summary>
    public static ExcelConversionSettings CreateCourtBook()
    {
        return new ExcelConversionSettings
        {
            PresetName = CourtBook,
            SheetScope = SheetScope.VisibleSheetsOnly,
            Paper = PaperChoice.A4,
            Orientation = OrientationChoice.Auto,
            Scaling = ScalingMode.FitToWidth,
            FitPagesWide = 1,
            FitPagesTall = 0,
            Margins = MarginPreset.Normal,
            RepeatRows = RepeatHeadings.Auto,
            Gridlines = TriState.Off,
            RowAndColumnHeadings = TriState.Off,
            CentreHorizontally = TriState.On,
            Colour = ColourMode.BlackAndWhite,
            PrintArea = PrintAreaPolicy.UsedRange,
            ColumnWidths = ColumnWidthPolicy.WidenToFit,
            RowHeights = RowHeightPolicy.FitToContents,
            LeftHeader = string.Empty,
            CentreHeader = string.Empty,
            RightHeader = string.Empty,
            LeftFooter = "&A",
            CentreFooter = string.Empty,
            RightFooter = "Page &P of &N",
            Output = OutputShape.Combined,
            MinimumLegiblePointSize = 8.0,
            UnreadablePointSize = 6.0
        };
    }

    /// <summary>
    /// The court book layout without its own footers, for a workbook placed
    /// inside another document.
    /// </summary>
    public static ExcelConversionSettings CreateInsideAnotherDocument()
    {
        // The with-expression copies the court book settings and blanks only the left and right
        // footers; this preset has no name, so TryCreate and Names do not offer it.
        return CreateCourtBook() with { LeftFooter = string.Empty, RightFooter = string.Empty };
    }

    public static ExcelConversionSettings? TryCreate(string name)
    {
        // Null stays null through the conditional calls and falls to the discard arm, as does any
        // unknown name; " Court-Book " trims and lowers to "court-book" and returns the court book
        // preset.
        return name?.Trim().ToLowerInvariant() switch
        {
            Faithful => CreateFaithful(),
            Readable => CreateReadable(),
            OnePageWide => CreateOnePageWide(),
            CourtBook => CreateCourtBook(),
            _ => null
        };
    }

    public static IReadOnlyList<string> Names { get; } = [Faithful, Readable, OnePageWide, CourtBook];
}
