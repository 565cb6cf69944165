/*
 * Prepares each worksheet's page setup for PDF output through late-bound Excel objects. It
 * re-reads the used range's size, and it either unhides hidden rows and columns or leaves them
 * hidden, recording a warning either way. It resolves paper, margins and orientation from the
 * conversion settings, using the sheet's own setup as the fallback. ResolveOrientation takes the
 * resolved paper and margins, so those are worked out first. PaperCode turns a paper choice into
 * an Excel code, and CheckPaper reads the setting back to warn when Excel did not keep the
 * requested size.
 */
using System.Runtime.InteropServices;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    /// <summary>
    /// Re-reads the sheet's used-range extents. Any value that cannot be read keeps the
    /// measurement already held in <paramref name="target"/>.
    /// </summary>
    /// <remarks>
    /// Always releases the range through <see cref="ExcelInterop"/>.
    /// </remarks>
    private static SheetInspection Remeasure(dynamic sheet, SheetInspection target)
    {
        // Starts as null so the finally block has something to release even when reading UsedRange
        // throws.
        dynamic? usedRange = null;

        try
        {
            usedRange = sheet.UsedRange;

            // The with-expression copies the inspection and replaces only the two size fields, so
            // every other measurement carries over.
            return target with
            {
                UsedWidthPoints =  ExcelInterop.TryDouble(() => usedRange.Width) ?? target.UsedWidthPoints,
                UsedHeightPoints = ExcelInterop.TryDouble(() => usedRange.Height) ?? target.UsedHeightPoints
            };
        }
        catch
        {
            // If the re-read fails, the original measurement is still the best answer.
            return target;
        }
        finally { ExcelInterop.Release(usedRange); }
    }

    /// <summary>
    /// Each axis is handled on its own. With the Reveal policy, hidden rows or columns are unhidden
    /// and reported. Otherwise they stay hidden and the warning adds a hint. Nothing is added when
    /// the count is zero.
    /// </summary>
    private static void RevealHiddenContent(dynamic sheet, ExcelConversionSettings settings, SheetInspection target, List<SerialisableIssue> issues)
    {
        if (settings.HiddenRows == HiddenContentPolicy.Reveal && target.HiddenRowCount > 0)
        {
            // The whole used range's rows are unhidden at once rather than only the counted ones.
            TrySet(() => sheet.UsedRange.Rows.Hidden = false);

            issues.Add(new SerialisableIssue(
                "XL-HIDDEN-ROWS-REVEALED", IssueSeverity.Warning,
                $"{target.HiddenRowCount} hidden row(s) on '{target.Name}' were made visible in the converted copy."));
        }
        else if (target.HiddenRowCount > 0)
        {
            issues.Add(new SerialisableIssue(
                "XL-HIDDEN-ROWS-OMITTED", IssueSeverity.Warning,
                $"'{target.Name}' has {target.HiddenRowCount} hidden row(s), which do not appear in the PDF.",
                "Choose to reveal hidden rows if that content belongs in the output."));
        }

        if (settings.HiddenColumns == HiddenContentPolicy.Reveal && target.HiddenColumnCount > 0)
        {
            TrySet(() => sheet.UsedRange.Columns.Hidden = false);

            issues.Add(new SerialisableIssue(
                "XL-HIDDEN-COLUMNS-REVEALED", IssueSeverity.Warning,
                $"{target.HiddenColumnCount} hidden column(s) on '{target.Name}' were made visible in the converted copy."));
        }
        else if (target.HiddenColumnCount > 0)
        {
            issues.Add(new SerialisableIssue(
                "XL-HIDDEN-COLUMNS-OMITTED", IssueSeverity.Warning,
                $"'{target.Name}' has {target.HiddenColumnCount} hidden column(s), which do not appear in the PDF.",
                "Choose to reveal hidden columns if that content belongs in the output."));
        }
    }

    private static PaperSize ResolvePaper(dynamic setup, ExcelConversionSettings settings)
    {
        // The sheet's current paper code becomes the fallback: code 9 gives A4 and code 1 gives
        // Letter. An unreadable code, or any code not listed, also gives A4.
        var fallback = ExcelInterop.TryInt(() => setup.PaperSize) switch
        {
            8 => PageGeometry.A3,
            9 => PageGeometry.A4,
            11 => PageGeometry.A5,
            1 => PageGeometry.Letter,
            5 => PageGeometry.Legal,
            _ => PageGeometry.A4
        };

        // The user's paper choice wins over the fallback.
        return PageGeometry.FromChoice(settings.Paper, fallback);
    }

    private static PageMargins ResolveMargins(dynamic setup, ExcelConversionSettings settings)
    {
        // Each margin the sheet reports is kept. A margin that cannot be read falls back to the
        // matching side of the normal margins.
        var fallback = new PageMargins(
            ExcelInterop.TryDouble(() => (double)setup.LeftMargin) ?? PageGeometry.NormalMargins.Left,
            ExcelInterop.TryDouble(() => (double)setup.RightMargin) ?? PageGeometry.NormalMargins.Right,
            ExcelInterop.TryDouble(() => (double)setup.TopMargin) ?? PageGeometry.NormalMargins.Top,
            ExcelInterop.TryDouble(() => (double)setup.BottomMargin) ?? PageGeometry.NormalMargins.Bottom)
        {
            // A header or footer distance that cannot be read becomes 21.6 points.
            HeaderPoints = ExcelInterop.TryDouble(() => (double)setup.HeaderMargin) ?? 21.6,
            FooterPoints = ExcelInterop.TryDouble(() => (double)setup.FooterMargin) ?? 21.6
        };

        return PageGeometry.FromPreset(settings.Margins, fallback, settings);
    }

    /// <summary>
    /// Returns <c>null</c> when orientation is left to Excel's own setup. Under Auto it chooses
    /// landscape when the source is landscape or its used width does not fit the portrait
    /// printable width.
    /// </summary>
    private static bool? ResolveOrientation(ExcelConversionSettings settings, SheetInspection target, PaperSize paper, PageMargins margins)
    {
        switch (settings.Orientation)
        {
            case OrientationChoice.Portrait: return false;
            case OrientationChoice.Landscape: return true;
            case OrientationChoice.Auto:
            {
                if (target.SourceIsLandscape) return true;

                // Compares against the paper's portrait form, so a size stored wider than tall is
                // rotated first.
                var portrait = paper.WidthPoints <= paper.HeightPoints ? paper : paper.Rotated();
                // A width equal to the printable width still fits. For example, a used width of
                // 700 against a printable width of 500 gives landscape.
                return !(target.UsedWidthPoints <= PageGeometry.PrintableWidth(portrait, margins));
            }
            // Any other orientation value returns null and leaves Excel's setting untouched.
            default: return null;
        }
    }

    /// <summary>
    /// Source gives null, meaning no paper is set. Any choice not listed, including A4, maps to the
    /// A4 code.
    /// </summary>
    private static int? PaperCode(PaperChoice paper) => paper switch
    {
        PaperChoice.Source => null,
        PaperChoice.Letter => ExcelComConstants.XlPaperLetter,
        PaperChoice.Legal => ExcelComConstants.XlPaperLegal,
        PaperChoice.A3 => ExcelComConstants.XlPaperA3,
        PaperChoice.A5 => ExcelComConstants.XlPaperA5,
        _ => ExcelComConstants.XlPaperA4
    };

    private static void CheckPaper(dynamic setup, int code, bool assigned, SheetInspection target, List<SerialisableIssue> issues)
    {
        var actual = ExcelInterop.TryInt(() => setup.PaperSize);

        // An unreadable readback is null and never equals the code, so it also raises the warning.
        if (assigned && actual == code) return;

        issues.Add(new SerialisableIssue(
            "XL-PAPER-NOT-APPLIED", IssueSeverity.Warning,
            $"'{target.Name}' was asked for {DescribePaper(code)} but Excel is set to {DescribePaper(actual)}, " +
            "so the PDF will not be that size.",
            "Excel takes its paper sizes from the machine's default printer. Set a default printer that offers this size, then convert again."));
    }

    /// <summary>
    /// Codes outside the known five are shown by their number.
    /// </summary>
    private static string DescribePaper(int? code) => code switch
    {
        ExcelComConstants.XlPaperA4 => "A4",
        ExcelComConstants.XlPaperA3 => "A3",
        ExcelComConstants.XlPaperA5 => "A5",
        ExcelComConstants.XlPaperLetter => "US Letter",
        ExcelComConstants.XlPaperLegal => "US Legal",
        null => "an unreadable size",
        _ => $"paper size {code}"
    };
}
