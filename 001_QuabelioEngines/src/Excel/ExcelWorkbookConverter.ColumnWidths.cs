/*
 * Adjusts one worksheet's column widths for printing through late-bound Excel calls, as the
 * conversion settings direct. Unless the policy widens everything, it first finds the columns that
 * print as hashes. It then walks the visible columns of the used range, lets ColumnFitting.Decide
 * choose a width and whether to wrap, and applies that choice. Failures on single columns are
 * swallowed. The widened, wrapped and unified counts become information issues, and rows are
 * refitted after any wrapping.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    // ------------------------------------------------------------------
    // COLUMN WIDTH
    //
    // Left alone, a column takes the default width and anything longer is
    // cut off at the edge of the page.
    // ------------------------------------------------------------------

    private static bool ApplyColumnWidths(dynamic sheet, ExcelConversionSettings settings,
        SheetInspection target, List<SerialisableIssue> issues)
    {
        // Under WidenToFit every column is a candidate, so the hash scan is skipped and the empty
        // set makes hashed.Contains false for every column passed to Decide.
        HashSet<int> hashed = settings.ColumnWidths != ColumnWidthPolicy.WidenToFit
            ? FindHashedColumns(sheet, target)
            : [];

        // LeaveAlone changes nothing; it only reports hashed columns as an error and returns false so
        // the caller sees no change.
        if (settings.ColumnWidths == ColumnWidthPolicy.LeaveAlone)
        {
            if (hashed.Count > 0)
                issues.Add(new SerialisableIssue("XL-NUMBERS-SHOWN-AS-HASHES",
                    IssueSeverity.Error,
                    $"{hashed.Count} column(s) on '{target.Name}' are too narrow for their numbers " +
                    "and print as #####.",
                    "Choose to widen columns so the figures are readable."));
            return false;
        }

        var widened = 0;
        var wrapped = 0;
        var unified = 0;

        // Clamps the loop bound: a negative count gives 0 and no columns are visited, while 800
        // gives 500.
        var count = Math.Min(Math.Max(target.ColumnCount, 0), 500);
        dynamic? used = null;
        try
        {
            used = sheet.UsedRange;
            for (var c = 1; c <= count; c++)
            {
                dynamic? column = null;
                try
                {
                    // The index is relative to the used range, so 1 is its first column, not
                    // necessarily column A.
                    column = used.Columns.Item(c);

                    var hidden = ExcelInterop.TryBool(() => column.Hidden) ?? false;
                    if (hidden) continue;

                    // A width that cannot be read skips the column without counting it.
                    var width = ExcelInterop.TryDouble(() => column.ColumnWidth);
                    if (width is null) continue;

                    // A column already wrapped is skipped below; a null result still passes that
                    // test and reaches Decide as null.
                    var wrap = ExcelInterop.TryBool(() => column.WrapText);

                    // A form answer box must not be stretched to fit the sentence
                    // the applicant typed into it: that would print 200 lines.
                    if (wrap == true || (settings.ColumnWidths == ColumnWidthPolicy.WidenOverflowingNumbers &&
                                 !hashed.Contains(c)))
                        continue;

                    // When the wrap state is unknown, no AutoFit runs and the current width stands
                    // in for the fitted width.
                    var defaultWidth = width.Value;
                    if (wrap.HasValue)
                    {
                        // AutoFit resizes the column to its content; if the re-read fails, the
                        // original width is used, and a failed AutoFit skips the column.
                        if (!TrySet(() => column.AutoFit())) continue;
                        defaultWidth = ExcelInterop.TryDouble(() => column.ColumnWidth) ?? width.Value;
                    }

                    var decision = ColumnFitting.Decide(
                        width.Value, defaultWidth, settings.MaximumColumnWidthCharacters,
                        wrap, hashed.Contains(c), settings.ColumnWidths);

                    var widthToSet = decision.WidthCharacters;
                    // The decided width is written whatever the action, so it replaces any width
                    // AutoFit left behind.
                    TrySet(() => column.ColumnWidth = widthToSet);

                    if (decision.Action is ColumnAction.WidenedAndWrapped or ColumnAction.WrappedToMatch)
                    {
                        TrySet(() => column.WrapText = true);
                        if (decision.Action == ColumnAction.WrappedToMatch) unified++;
                        else wrapped++;
                    }
                    else if (decision.Action == ColumnAction.Widened)
                    {
                        widened++;
                    }
                }
                catch
                {
                    // One bad column never fails the conversion.
                }
                finally
                {
                    ExcelInterop.Release(column);
                }
            }
        }
        catch
        {
            // If the used range cannot be reached, the sheet reports no change and no issues, even
            // if earlier columns were already altered.
            return false;
        }
        finally
        {
            ExcelInterop.Release(used);
        }

        if (unified > 0)
            issues.Add(new SerialisableIssue("XL-COLUMNS-WRAPPED-TO-MATCH",
                IssueSeverity.Information,
                $"{unified} column(s) on '{target.Name}' had some cells wrapped and some not. The rest were " +
                "wrapped to match, because unwrapped text in such a column runs across its neighbours and is " +
                "cut off at the edge of the page.",
                "Choose 'as saved' column widths to leave them exactly as the author had them."));

        // Wrapped text only shows in full once its rows have been refitted to the new line count.
        if (unified + wrapped > 0)
            // xlCellTypeVisible (12), area by area: fitting a hidden row would give it a height and show it again.
            TrySet(() => { foreach (dynamic area in sheet.UsedRange.SpecialCells(12).Areas) area.Rows.AutoFit(); });

        if (wrapped > 0)
            issues.Add(new SerialisableIssue("XL-COLUMNS-WRAPPED",
                IssueSeverity.Information,
                $"{wrapped} column(s) on '{target.Name}' held more than " +
                $"{settings.MaximumColumnWidthCharacters:0} characters, so their text was wrapped " +
                "rather than widening the sheet further.",
                "Widening them instead would have shrunk every other column on the page."));

        if (widened > 0)
            issues.Add(new SerialisableIssue("XL-COLUMNS-WIDENED",
                IssueSeverity.Information,
                $"{widened} column(s) on '{target.Name}' were widened so their contents are not cut off."));

        // Columns given a width under another action are not counted, so they alone give false.
        return widened + wrapped + unified > 0;
    }
}
