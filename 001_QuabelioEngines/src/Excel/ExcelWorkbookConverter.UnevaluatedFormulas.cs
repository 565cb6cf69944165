using System.Collections.Generic;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    /// <summary>
    /// Maps a chosen layout onto copied settings; the original settings are left as they were.
    /// Width always comes from the layout, and scaling is always fit-to-width.
    /// </summary>
    private static ExcelConversionSettings Apply(ExcelConversionSettings settings, Arrangement arrangement)
        => settings with
        {
            Orientation = arrangement.Landscape ? OrientationChoice.Landscape : OrientationChoice.Portrait,
            Paper = arrangement.Paper,
            Margins = arrangement.Margins,
            Scaling = ScalingMode.FitToWidth,
            FitPagesWide = arrangement.PagesAcross,
            FitPagesTall = 0,
        };

    private static void ReportUnevaluatedFormulas(
        dynamic sheet, SheetInspection target, List<SerialisableIssue> issues)
    {
        // A sheet with no rows or no columns gets no issue at all. The size test below multiplies
        // as long, so 100,000 rows by 50,000 columns does not overflow int.
        if (target.RowCount <= 0 || target.ColumnCount <= 0)
        {
            return;
        }

        // A sheet this large printing this late is already a problem in its own right, so measuring
        // it cannot make the bundle worse. The loop and COM calls below are what could, so they are
        // skipped rather than run against it.
        if ((long)target.RowCount * target.ColumnCount > 250_000L)
        {
            issues.Add(new SerialisableIssue(
                "XL-FORMULAS-UNCHECKED", IssueSeverity.Information,
                $"'{target.Name}' is too large to check for formulas with no saved result.",
                "If a column of figures prints blank, open the workbook in Excel and save it with the results."));
            return;
        }

        int unevaluated = 0;
        // Declared outside the try so the finally can release whatever was acquired before a
        // fault.
        dynamic? used = null, specialCells = null, areaCollection = null;
        try
        {
            used = sheet.UsedRange;
            specialCells = ExcelInterop.TryObject(() => used.SpecialCells(12));
            // A refused query ends the check without a warning. The finally block still releases
            // the used range.
            if (specialCells is null)
            {
                return;
            }

            areaCollection = specialCells.Areas;
            int areaCount = ExcelInterop.TryInt(() => areaCollection.Count) ?? 0;
            // Counting the areas is a query too and can fault. A refused or implausible count falls
            // back to checking the whole used range in one pass rather than piece by piece.
            if (areaCount is < 1 or > 64)
            {
                unevaluated = CountUnevaluated(used);
            }
            else
            {
                // Areas are indexed from 1, so the loop runs 1 through areaCount inclusive.
                for (int index = 1; index <= areaCount; index++)
                {
                    dynamic? area = null;
                    try
                    {
                        area = areaCollection.Item(index);
                        // Counts add up across areas. An area that faults part way adds nothing.
                        unevaluated += CountUnevaluated(area);
                    }
                    catch
                    {
                        // A piece that refuses to answer is skipped rather than counted as empty or
                        // as unevaluated. Over-reporting here would warn authors about formulas
                        // that are not there, which trains them to ignore the warning.
                    }
                    finally { ExcelInterop.Release(area); }
                }
            }
        }
        catch
        {
            // The preflight is a courtesy to the operator, not a condition of printing. A workbook
            // whose structures cannot be measured still prints everything that is there.
            return;
        }
        finally
        {
            // Released in reverse order of acquisition. Release is reached for nulls too.
            ExcelInterop.Release(areaCollection);
            ExcelInterop.Release(specialCells);
            ExcelInterop.Release(used);
        }

        // No issue is added when nothing is found, so a clean sheet stays silent.
        if (unevaluated == 0)
        {
            return;
        }

        issues.Add(new SerialisableIssue(
            "XL-FORMULAS-NOT-EVALUATED", IssueSeverity.Warning,
            $"'{target.Name}' has {unevaluated} formula cell(s) with no saved result, so they print blank " +
            "even though the source is not empty.",
            "Nothing is recalculated here, because a recalculated figure is not the one the author saved. " +
            "Open the workbook in Excel, let it calculate, save it, and convert again if those figures " +
            "belong in the bundle."));
    }

    /// <summary>
    /// Returns how many cells in the range have a formula but no saved value. A range whose formula
    /// or value query is refused is tested as a single pair.
    /// </summary>
    private static int CountUnevaluated(dynamic range)
    {
        var formulas = ExcelInterop.TryObject(() => range.Formula);
        var values = ExcelInterop.TryObject(() => range.Value2);

        // Both arrays must be present. The bounds are taken from the formula array and used to
        // index the value array as well.
        if (formulas is object[,] f && values is object[,] v)
        {
            int count = 0;
            // Bounds are read from the array rather than assumed to start at 0.
            for (int row = f.GetLowerBound(0); row <= f.GetUpperBound(0); row++)
            {
                for (int column = f.GetLowerBound(1); column <= f.GetUpperBound(1); column++)
                {
                    if (FormulaCache.IsUnevaluated(f[row, column], v[row, column]))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        // A single cell hands back a scalar rather than an array, so the pair is tested directly.
        return FormulaCache.IsUnevaluated(formulas, values) ? 1 : 0;
    }
}
