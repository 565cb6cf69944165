/*
 * Adjusts a worksheet's row heights and finds columns too narrow for their values, working through
 * late-bound Excel COM calls on the same sheet object and its SheetInspection. ApplyRowHeights
 * optionally wraps text in the used range and then autofits rows, limiting the fit to visible
 * cells when hidden rows are to stay hidden. It records its outcomes as information or warning
 * issues in the caller's list. FindHashedColumns samples a capped block of the used range, lets
 * ColumnFitting pick candidate cells from the raw values, and checks each candidate's displayed
 * text for hash runs.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    /// <summary>
    /// Wraps text and fits the rows of <paramref name="sheet"/> to their contents, when the
    /// settings ask for either. Returns whether anything was changed.
    /// </summary>
    private static bool ApplyRowHeights(object sheet, ExcelConversionSettings settings, SheetInspection target, List<SerialisableIssue> issues)
    {
        // The sheet is left untouched when neither fitting nor wrapping is requested; otherwise
        // rows are always autofitted, even when only wrapping was asked for.
        if (settings.RowHeights != RowHeightPolicy.FitToContents && !settings.WrapAllText)
        {
            return false;
        }

        bool changed = false;
        if (settings.WrapAllText && TrySet(() => { ((dynamic)sheet).UsedRange.WrapText = true; }))
        {
            changed = true;
            issues.Add(new SerialisableIssue(
                "XL-TEXT-WRAPPED",
                IssueSeverity.Information,
                "Text on '" + target.Name + "' was wrapped within its columns, and the rows fitted to it.",
                null));
        }

        // xlCellTypeVisible: hidden rows stay hidden unless they are to be revealed.
        const int VisibleCells = 12;
        // Example: with 3 hidden rows and a HiddenRows policy other than Reveal, only rows of
        // visible cells are fitted; with no hidden rows, or with Reveal, every row of the used
        // range is fitted.
        bool rowsFitted = target.HiddenRowCount > 0 && settings.HiddenRows != HiddenContentPolicy.Reveal
            ? TrySet(() => { ((dynamic)sheet).UsedRange.SpecialCells(VisibleCells).EntireRow.AutoFit(); })
            : TrySet(() => { ((dynamic)sheet).UsedRange.EntireRow.AutoFit(); });
        if (rowsFitted)
        {
            changed = true;
        }
        else
        {
            // A failed fit does not reset changed, so the method can still return true after a
            // successful wrap.
            issues.Add(new SerialisableIssue(
                "XL-ROWS-NOT-FITTED",
                IssueSeverity.Warning,
                "Excel would not fit the rows on '" + target.Name + "' to their contents, so some text may be cut off.",
                "Check the PDF for rows whose text stops part way down."));
        }

        // This warning is added whenever the sheet has merged cells, whether or not the fit
        // succeeded.
        if (target.HasMergedCells)
        {
            issues.Add(new SerialisableIssue(
                "XL-MERGED-ROWS-NOT-FITTED",
                IssueSeverity.Warning,
                "'" + target.Name + "' has merged cells. Excel cannot fit rows that contain them, so text in a merged cell may still be cut off.",
                "Check those rows in the PDF, or unmerge the cells in a copy of the workbook."));
        }

        return changed;
    }

    /// <summary>
    /// Finds the columns, within the first rows and columns of the used range, in which Excel
    /// shows a value as a run of hash signs because the column is too narrow for it.
    /// </summary>
    private static HashSet<int> FindHashedColumns(object sheet, SheetInspection target)
    {
        var hashed = new HashSet<int>();
        // Negative counts clamp to zero and the sample is capped at 50 rows by 500 columns; for
        // example, ColumnCount 800 and RowCount 20 give a sample of 20 by 500.
        int columns = Math.Min(Math.Max(target.ColumnCount, 0), 500);
        int rows = Math.Min(Math.Max(target.RowCount, 0), 50);
        if (columns == 0 || rows == 0)
        {
            return hashed;
        }

        dynamic? used = null;
        dynamic? sample = null;
        dynamic? cells = null;
        try
        {
            used = ((dynamic)sheet).UsedRange;
            // Resize anchors the sample at the used range's top-left cell, so row and column
            // numbers are relative to the used range rather than the sheet.
            sample = used.Resize(rows, columns);
            object values = sample.Value2;
            cells = used.Cells;
            foreach ((int column, IReadOnlyList<int> candidateRows) in ColumnFitting.CellsThatCouldHash(values, rows, columns))
            {
                foreach (int row in candidateRows)
                {
                    dynamic? cell = null;
                    try
                    {
                        // The inner catch discards a failure on one cell so the scan goes on,
                        // while the finally still releases that cell.
                        try
                        {
                            cell = cells.Item(row, column);
                            if (ColumnFitting.LooksLikeHashes(ExcelInterop.TryText(() => cell.Text)))
                            {
                                hashed.Add(column);
                                // One hashed cell is enough to mark a column, so its remaining
                                // candidate rows are skipped.
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        ExcelInterop.Release(cell);
                    }
                }
            }
        }
        catch
        {
            // A failure while reading the range returns whatever columns were found so far, and
            // the finally still releases all three references.
            return hashed;
        }
        finally
        {
            ExcelInterop.Release(cells);
            ExcelInterop.Release(sample);
            ExcelInterop.Release(used);
        }

        return hashed;
    }
}
