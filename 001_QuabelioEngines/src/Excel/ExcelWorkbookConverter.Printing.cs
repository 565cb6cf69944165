/*
 * Copies print settings onto a late-bound page-setup object and turns legibility predictions into
 * issue records. Each write goes through TrySet, and a setting left at Source, Unspecified or null
 * leaves the setup's existing value as it was. RaiseLegibilityIssue adds at most one issue per
 * call to the caller's list.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    private static void ApplyScaling(dynamic setup, ExcelConversionSettings settings)
    {
        // A Scaling value matching no case writes nothing.
        switch (settings.Scaling)
        {
            case ScalingMode.Zoom:
                TrySet(() => setup.Zoom = settings.ZoomPercent);
                break;
            case ScalingMode.FitToWidth:
                // Excel only applies the FitToPages values once Zoom is set to false.
                TrySet(() => setup.Zoom = false);
                TrySet(() => setup.FitToPagesWide = settings.FitPagesWide);
                // False leaves the page count unlimited in height, so only width is constrained.
                TrySet(() => setup.FitToPagesTall = false);
                break;
            case ScalingMode.FitToPages:
                TrySet(() => setup.Zoom = false);
                TrySet(() => setup.FitToPagesWide = settings.FitPagesWide);
                TrySet(() => setup.FitToPagesTall = settings.FitPagesTall);
                break;
        }
    }

    private static void ApplyAppearance(dynamic setup, ExcelConversionSettings settings)
    {
        // Each TriState maps On to true and Off to false, while Source skips the write.
        if (settings.Gridlines != TriState.Source)
        {
            TrySet(() => setup.PrintGridlines = settings.Gridlines == TriState.On);
        }

        if (settings.RowAndColumnHeadings != TriState.Source)
        {
            TrySet(() => setup.PrintHeadings = settings.RowAndColumnHeadings == TriState.On);
        }

        if (settings.CentreHorizontally != TriState.Source)
        {
            TrySet(() => setup.CenterHorizontally = settings.CentreHorizontally == TriState.On);
        }

        if (settings.Colour != ColourMode.Unspecified)
        {
            TrySet(() => setup.BlackAndWhite = settings.Colour == ColourMode.BlackAndWhite);
        }

        if (settings.PageOrder != PageOrderChoice.Source)
        {
            // These are Excel's page-order constants: 1 is down then over, and 2 is over then
            // down.
            TrySet(() => setup.Order = settings.PageOrder == PageOrderChoice.DownThenOver ? 1 : 2);
        }
    }

    private static void ApplyHeadersAndFooters(dynamic setup, ExcelConversionSettings settings)
    {
        if (settings.LeftHeader != null)
        {
            TrySet(() => setup.LeftHeader = settings.LeftHeader);
        }

        if (settings.CentreHeader != null)
        {
            TrySet(() => setup.CenterHeader = settings.CentreHeader);
        }

        if (settings.RightHeader != null)
        {
            TrySet(() => setup.RightHeader = settings.RightHeader);
        }

        if (settings.LeftFooter != null)
        {
            TrySet(() => setup.LeftFooter = settings.LeftFooter);
        }

        if (settings.CentreFooter != null)
        {
            TrySet(() => setup.CenterFooter = settings.CentreFooter);
        }

        if (settings.RightFooter != null)
        {
            TrySet(() => setup.RightFooter = settings.RightFooter);
        }
    }

    private static void RaiseLegibilityIssue(
        string sheetName,
        LegibilityPrediction prediction,
        List<SerialisableIssue> issues)
    {
        if (!prediction.NeedsAttention)
        {
            return;
        }

        // ImpossibleToFit, like any verdict other than Unreadable or Small, is reported as a
        // warning.
        var severity = prediction.Verdict is LegibilityVerdict.Unreadable or LegibilityVerdict.Small
            ? IssueSeverity.Error
            : IssueSeverity.Warning;

        // For example, a remedy with scale 0.62 and 7.44pt renders as "Description (62%, about
        // 7.4pt)". With no remedies, generic advice is used instead.
        var remedy = prediction.Remedies.Count > 0
            ? "Try: " + string.Join("; ", prediction.Remedies.Select(option =>
                $"{option.Description} ({Math.Round(option.ResultingScale * 100)}%, about {Math.Round(option.ResultingPointSize, 1)}pt)"))
            : "Reduce the number of columns, or split the sheet.";

        issues.Add(new(
            prediction.Verdict == LegibilityVerdict.ImpossibleToFit ? "XL-CANNOT-FIT" : "XL-SMALL-PRINT",
            severity,
            "'" + sheetName + "': " + prediction.Explanation,
            remedy));
    }
}
