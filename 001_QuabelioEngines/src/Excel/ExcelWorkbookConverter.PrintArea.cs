using System.Collections.Generic;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    private static void ApplyMargins(
        dynamic setup,
        ExcelConversionSettings settings,
        PageMargins margins)
    {
        if (settings.Margins == MarginPreset.Normal)
        {
            return;
        }

        TrySet(() => setup.LeftMargin = margins.Left);
        TrySet(() => setup.RightMargin = margins.Right);
        TrySet(() => setup.TopMargin = margins.Top);
        TrySet(() => setup.BottomMargin = margins.Bottom);
        TrySet(() => setup.HeaderMargin = margins.HeaderPoints);
        TrySet(() => setup.FooterMargin = margins.FooterPoints);
    }

    private static void ApplyPrintArea(
        dynamic sheet,
        dynamic setup,
        ExcelConversionSettings settings,
        SheetInspection target,
        List<SerialisableIssue> issues)
    {
        var hasObjects = target.ShapeCount + target.ChartCount > 0;
        var shapeExtent = RangeAddress.TryParse(
            target.ShapeExtentAddress, out var extent)
            ? (RangeBounds?)extent
            : null;

        if (settings.PrintArea != PrintAreaPolicy.UsedRange)
        {
            // The sheet's own area is what Excel paginates by, so test it rather
            // than what would have been there.
            WarnIfObjectsFallOutside(
                target, target.PrintArea, shapeExtent, hasObjects, true, issues);
            return;
        }

        if (!string.IsNullOrWhiteSpace(target.PrintArea))
        {
            issues.Add(new SerialisableIssue(
                "XL-PRINT-AREA-REPLACED",
                IssueSeverity.Information,
                $"'{target.Name}' defined a print area of {target.PrintArea}; " +
                $"everything on the sheet was printed instead ({target.ContentRangeAddress}).",
                Remediation:
                    "Convert with the source print area if only the author's chosen extract belongs in the bundle."));
        }

        // Content only: a stray remote value does not widen what gets printed.
        var chosen = string.IsNullOrWhiteSpace(target.ContentRangeAddress)
            ? target.UsedRangeAddress
            : target.ContentRangeAddress;

        if (string.IsNullOrWhiteSpace(chosen))
        {
            TrySet(() => setup.PrintArea = string.Empty);
            return;
        }

        if (!TrySet(() => setup.PrintArea = chosen))
        {
            issues.Add(new SerialisableIssue(
                "XL-PRINT-AREA-REFUSED",
                IssueSeverity.Warning,
                $"Excel would not set the print area {chosen} on '{target.Name}'.",
                "The sheet was printed with whatever area Excel already held."));
            return;
        }

        // Excel accepted the range, so whatever it now reports is what prints.
        // Testing our own address instead would pass exactly when we had nothing
        // of our own to contradict us.
        var effective = ExcelInterop.TryText(() => setup.PrintArea);
        WarnIfObjectsFallOutside(
            target, effective, shapeExtent, hasObjects, false, issues);
    }

    private static void WarnIfObjectsFallOutside(
        SheetInspection target,
        string printArea,
        RangeBounds? objects,
        bool hasObjects,
        bool authored,
        List<SerialisableIssue> issues)
    {
        if (!hasObjects || string.IsNullOrWhiteSpace(printArea))
        {
            return;
        }

        if (!objects.HasValue)
        {
            issues.Add(new SerialisableIssue(
                "XL-OBJECTS-UNVERIFIED",
                IssueSeverity.Warning,
                $"'{target.Name}' holds {target.ShapeCount + target.ChartCount} chart(s) or " +
                "picture(s) that Excel would not locate.",
                "Open the PDF and confirm they appear before relying on it."));
            return;
        }

        if (!RangeAddress.TryParse(printArea, out var area) || area.Contains(objects.Value))
        {
            return;
        }

        var who = authored ? "The workbook's own print area" : "The print area";
        issues.Add(new SerialisableIssue(
            "XL-OBJECTS-OUTSIDE-PRINT-AREA",
            IssueSeverity.Warning,
            $"'{target.Name}' has {target.ShapeCount + target.ChartCount} chart(s) or " +
            $"picture(s) over {objects.Value.Address}, which {area.Address} " +
            "does not cover, so they will not appear in the PDF.",
            $"{who} decides what prints. Widen it, or convert this sheet with the print area left as the whole sheet."));
    }

    private static void ApplyRepeatedTitles(
        dynamic sheet,
        dynamic setup,
        ExcelConversionSettings settings,
        SheetInspection target,
        List<SerialisableIssue> issues)
    {
        switch (settings.RepeatRows)
        {
            case RepeatHeadings.None:
                TrySet(() => setup.PrintTitleRows = string.Empty);
                break;

            case RepeatHeadings.Explicit:
                TrySet(() => setup.PrintTitleRows = settings.ExplicitRepeatRows);
                break;

            case RepeatHeadings.Auto:
                string detected = HeadingRowDetector.Detect(sheet, target);
                if (!string.IsNullOrEmpty(detected))
                {
                    TrySet(() => setup.PrintTitleRows = detected);
                    issues.Add(new SerialisableIssue(
                        "XL-HEADING-ROW-REPEATED",
                        IssueSeverity.Information,
                        $"Row{(detected.Contains(':') ? "s" : string.Empty)} " +
                        $"{detected.Replace("$", string.Empty)} of '{target.Name}' look like " +
                        "column headings, so they repeat at the top of every page."));
                }
                break;
        }

        switch (settings.RepeatColumns)
        {
            case RepeatHeadings.None:
                TrySet(() => setup.PrintTitleColumns = string.Empty);
                break;

            case RepeatHeadings.Explicit:
                TrySet(() => setup.PrintTitleColumns = settings.ExplicitRepeatColumns);
                break;
        }
    }
}
