/*
 * Reads one worksheet through Excel COM automation and condenses it into a SheetInspection record
 * covering visibility, used-range size and address, shapes and charts, page setup and protection.
 * Most reads go through ExcelInterop Try helpers, so an unreadable property falls back to a
 * default such as 0, false or -1 rather than aborting the inspection. The used range and page
 * setup objects are held in locals so they can be released in finally blocks once every read that
 * needs them has run.
 */
using System.Runtime.Versioning;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

[SupportedOSPlatform("windows")]
public static partial class ExcelWorkbookConverter
{
    private static SheetInspection InspectSheet(dynamic? sheet, int index)
    {
        // If Visible cannot be read, the -1 fallback later makes IsVisible true, so an unreadable
        // sheet is treated as visible.
        var visible = ExcelInterop.TryInt(() => sheet.Visible) ?? -1;
        var name = ExcelInterop.TryText(() => sheet.Name);

        // Declared outside the try so the finally block can release it even when the UsedRange
        // read itself throws.
        dynamic? usedRange = null;
        try
        {
            usedRange = sheet.UsedRange;
            var cellRows = ExcelInterop.TryInt(() => usedRange.Rows.Count) ?? 0;
            var cellColumns = ExcelInterop.TryInt(() => usedRange.Columns.Count) ?? 0;
            var usedWidth = ExcelInterop.TryDouble(() => usedRange.Width) ?? 0;
            var usedHeight = ExcelInterop.TryDouble(() => usedRange.Height) ?? 0;
            var usedRangeAddress = ExcelInterop.TryText(() => usedRange.Address);
            RangeBounds? shapeExtent = ExcelWorkbookConverter.MeasureShapes(sheet);
            var chartCount = ExcelInterop.TryInt(() => sheet.ChartObjects().Count) ?? 0;
            var valueText = ExcelInterop.TryText(() => usedRange.Value2);

            var isEmpty = SheetContent.IsEmpty(cellRows, cellColumns, valueText, shapeExtent.HasValue, chartCount);
            var isDrawingsOnly = SheetContent.IsDrawingsOnly(cellRows, cellColumns, valueText, shapeExtent.HasValue, chartCount);

            dynamic? pageSetup = null;
            var printArea = string.Empty;
            var printTitleRows = string.Empty;
            var printTitleColumns = string.Empty;
            var isLandscape = false;
            try
            {
                pageSetup = sheet.PageSetup;
                printArea = ExcelInterop.TryText(() => pageSetup.PrintArea);
                printTitleRows = ExcelInterop.TryText(() => pageSetup.PrintTitleRows);
                printTitleColumns = ExcelInterop.TryText(() => pageSetup.PrintTitleColumns);
                // A failed orientation read gives null, and null == 2 is false, so the sheet is
                // then reported as portrait.
                isLandscape = ExcelInterop.TryInt(() => pageSetup.Orientation) == 2;
            }
            finally
            {
                // Only strings are taken from the page setup, so it can be released here rather
                // than being held until the end.
                ExcelInterop.Release(pageSetup);
            }

            var usedStartRow = ExcelInterop.TryInt(() => usedRange.Row) ?? 1;
            var usedStartColumn = ExcelInterop.TryInt(() => usedRange.Column) ?? 1;
            // Rows and columns are clamped to at least 1, so an empty used range still yields a
            // one-cell rectangle; for example, a start at row 3 with 10 rows spans rows 3 to 12.
            var usedRect = new RangeBounds(usedStartRow, usedStartColumn, usedStartRow + Math.Max(cellRows, 1) - 1, usedStartColumn + Math.Max(cellColumns, 1) - 1);
            // Widens the used cells to also cover any shape extent, so drawings outside the cell
            // data count as content.
            var contentRect = shapeExtent.HasValue ? usedRect.Union(shapeExtent.Value) : usedRect;

            return new SheetInspection
            {
                Name = name,
                Index = index,
                IsVisible = visible == -1,
                IsVeryHidden = visible == 2,
                IsEmpty = isEmpty,
                IsDrawingsOnly = isDrawingsOnly,
                UsedRangeAddress = usedRangeAddress,
                UsedWidthPoints = usedWidth,
                UsedHeightPoints = usedHeight,
                RowCount = cellRows,
                ColumnCount = cellColumns,
                SmallestFontPoints = ExcelWorkbookConverter.SmallestFont(usedRange, cellRows),
                HiddenRowCount = ExcelWorkbookConverter.CountHidden(usedRange, cellRows, rows: true),
                HiddenColumnCount = ExcelWorkbookConverter.CountHidden(usedRange, cellColumns, rows: false),
                ChartCount = chartCount,
                ShapeCount = ExcelInterop.TryInt(() => sheet.Shapes.Count) ?? 0,
                ShapeExtentAddress = shapeExtent?.Address ?? string.Empty,
                ContentRangeAddress = contentRect.Address,
                SourceIsLandscape = isLandscape,
                HasMergedCells = ExcelInterop.TryBool(() => usedRange.MergeCells) ?? false,
                PrintArea = printArea,
                PrintTitleRows = printTitleRows,
                PrintTitleColumns = printTitleColumns,
                IsProtected = ExcelInterop.TryBool(() => sheet.ProtectContents) ?? false,
            };
        }
        finally
        {
            // Runs only after the initializer above has finished, because SmallestFont,
            // CountHidden and MergeCells still read usedRange.
            ExcelInterop.Release(usedRange);
        }
    }
}
