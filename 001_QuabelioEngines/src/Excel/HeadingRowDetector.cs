/*
 * Guesses which worksheet row holds column headings and returns it as an absolute row reference,
 * or an empty string when none is found. Print title rows already set on the sheet win outright.
 * Otherwise it reads the first two rows of the used range, up to 40 columns wide, through COM. The
 * top row counts as headings when it has at least two text cells and no other values, and either
 * the row is bold or the row below holds a number, boolean or date. Every COM object taken is
 * released in finally, and any exception yields an empty string.
 */
using System.Runtime.Versioning;

namespace Quabelio.Engines.Excel;

[SupportedOSPlatform("windows")]
internal static class HeadingRowDetector
{
    private const int MaximumColumnsExamined = 40;

    public static string Detect(
        dynamic sheet,
        SheetInspection target
    )
    {
        // Sheets under four rows or two columns are too small to judge.
        if (target.RowCount < 4 || target.ColumnCount < 2)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(target.PrintTitleRows))
        {
            return target.PrintTitleRows;
        }

        dynamic usedRange = null;
        dynamic firstCell = null;
        dynamic lastCell = null;
        dynamic rangeHungarianNotation = null;
        dynamic headerRow = null;
        try
        {
            usedRange = sheet.UsedRange;
            int firstRow = ExcelInterop.TryInt(() => usedRange.Row) ?? 1;
            int firstColumn = ExcelInterop.TryInt(() => usedRange.Column) ?? 1;
            int examinedColumns = Math.Min(
                target.ColumnCount,
                MaximumColumnsExamined
            );
            firstCell = sheet.Cells[firstRow, firstColumn];
            lastCell = sheet.Cells[
                firstRow + 1,
                firstColumn + examinedColumns - 1
            ];
            rangeHungarianNotation = sheet.Range(firstCell, lastCell);
            object[,] values = rangeHungarianNotation.Value2 as object[,];
            if (values is null)
            {
                return string.Empty;
            }

            // Bounds are read from the array rather than assumed, so the loops follow whatever
            // base COM returns.
            int lowerRow = values.GetLowerBound(0);
            int lowerColumn = values.GetLowerBound(1);
            int upperColumn = values.GetUpperBound(1);
            int textCells = 0;
            for (int column = lowerColumn; column <= upperColumn; column++)
            {
                object value = values[lowerRow, column];
                if (value is null)
                {
                    continue;
                }

                // A number, boolean or blank string in the top row rules it out at once; empty
                // cells are only skipped.
                if (value is not string text
                    || string.IsNullOrWhiteSpace(text))
                {
                    return string.Empty;
                }

                textCells++;
            }

            if (textCells < 2)
            {
                return string.Empty;
            }

            headerRow = sheet.Rows[firstRow];
            // A Bold value that cannot be read as a bool counts as not bold.
            bool allBold = ExcelInterop.TryBool(
                () => headerRow.Font.Bold
            ) ?? false;
            bool firstDataRowHasTypedValue = false;
            for (int column = lowerColumn; column <= upperColumn; column++)
            {
                object value = values[lowerRow + 1, column];
                if (value is double or bool or DateTime)
                {
                    firstDataRowHasTypedValue = true;
                    break;
                }
            }

            // With a used range starting at row 3 this returns "$3:$3".
            return allBold || firstDataRowHasTypedValue
                ? $"${firstRow}:${firstRow}"
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            ExcelInterop.Release(headerRow);
            ExcelInterop.Release(rangeHungarianNotation);
            ExcelInterop.Release(lastCell);
            ExcelInterop.Release(firstCell);
            ExcelInterop.Release(usedRange);
        }
    }
}
