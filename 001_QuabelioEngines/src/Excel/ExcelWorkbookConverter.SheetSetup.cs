/*
 * Applies print setup to one sheet: orientation and paper size only when given, then margins,
 * print area, repeated titles, scaling, appearance and headers and footers, in that order.
 */
namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    private static bool ApplyPageSetup(
        dynamic sheet,
        dynamic setup,
        ExcelConversionSettings sheetSettings,
        PageMargins margins,
        bool? orientationLandscape,
        int? paperCode,
        SheetInspection target,
        List<SerialisableIssue> issues)
    {
        var paperAssigned = false;
        if (orientationLandscape.HasValue)
        {
            // A landscape request becomes 2 and a portrait request becomes 1.
            int turn = orientationLandscape.Value ? 2 : 1;
            TrySet(() => { setup.Orientation = turn; });
        }

        if (paperCode.HasValue)
        {
            int code = paperCode.GetValueOrDefault();
            // The value TrySet returns here is what the method returns; with no paper code it
            // stays false.
            paperAssigned = TrySet(() => { setup.PaperSize = code; });
        }

        ApplyMargins(setup, sheetSettings, margins);
        ApplyPrintArea(sheet, setup, sheetSettings, target, issues);
        ApplyRepeatedTitles(sheet, setup, sheetSettings, target, issues);
        ApplyScaling(setup, sheetSettings);
        // Drawings-only sheets get a copy of the settings with gridlines and headings forced off,
        // so sheetSettings itself stays unchanged.
        ApplyAppearance(setup, target.IsDrawingsOnly
            ? sheetSettings with { Gridlines = TriState.Off, RowAndColumnHeadings = TriState.Off }
            : sheetSettings);
        ApplyHeadersAndFooters(setup, sheetSettings);
        return paperAssigned;
    }
}
