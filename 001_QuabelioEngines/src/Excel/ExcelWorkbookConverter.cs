/*
 * Builds a WorkbookInspection for an open Excel workbook through late-bound COM calls. Each
 * worksheet is passed in order to InspectSheet, and every COM object obtained here is handed to
 * ExcelInterop.Release once used. Workbook-level properties are read through the ExcelInterop.Try
 * helpers, so a failed read falls back to a default. Warnings are appended to the caller's issues
 * list, while the returned inspection carries the flags and notes.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    private static WorkbookInspection Inspect(dynamic workbook, string sourcePath, string sha256, List<SerialisableIssue> issues)
    {
        var sheets = new List<SheetInspection>();
        var notes = new List<string>();
        // Sheets counts every sheet type, unlike Worksheets. A failed read yields 0, which
        // suppresses the non-worksheet warning below.
        var sheetCount = ExcelInterop.TryInt(() => workbook.Sheets.Count) ?? 0;

        dynamic worksheets = workbook.Worksheets;
        var worksheetCount = 0;

        try
        {
            worksheetCount = Convert.ToInt32(worksheets.Count);

            // Excel collections are 1-based, so indices run from 1 up to and including the count.
            for (var i = 1; i <= worksheetCount; i++)
            {
                dynamic sheet = worksheets.Item(i);
                // The finally releases each sheet even when InspectSheet throws, and the exception
                // still propagates out of Inspect.
                try
                {
                    SheetInspection inspection = InspectSheet(sheet, i);
                    sheets.Add(inspection);
                }
                finally { ExcelInterop.Release(sheet); }
            }
        }
        finally
        {
            ExcelInterop.Release(worksheets);
        }

        // For example, 5 sheets and 3 worksheets report 2 chart or macro sheets.
        if (sheetCount > worksheetCount)
        {
            issues.Add(new SerialisableIssue(
                RuleId: "XL-NON-WORKSHEET-SHEETS",
                Severity: IssueSeverity.Warning,
                Explanation: $"This workbook contains {sheetCount - worksheetCount} chart or macro sheet(s), which this version does not convert.",
                Remediation: "Convert those sheets from Excel directly if they are needed."));
        }

        // A failed read of any of these three flags counts as false, so no warning is raised for
        // it.
        var hasMacros = ExcelInterop.TryBool(() => workbook.HasVBProject) ?? false;

        // An unrefreshed external link is the engine's main silent limitation:
        // the workbook still opens, the PDF renders, and the value on the page
        // is whatever the last save happened to contain.
        var hasExternalLinks = ExcelInterop.TryBool(() => workbook.LinkSources(1) != null) ?? false;

        // Protection is only recorded on the result and adds no issue.
        var structureProtected = ExcelInterop.TryBool(() => workbook.ProtectStructure) ?? false;

        if (hasMacros)
        {
            issues.Add(new SerialisableIssue(
                RuleId: "XL-MACROS-DISABLED",
                Severity: IssueSeverity.Warning,
                Explanation: "This workbook contains macros. They were disabled before it was opened and did not run.",
                Remediation: null));
        }

        if (hasExternalLinks)
        {
            issues.Add(new SerialisableIssue(
                RuleId: "XL-EXTERNAL-LINKS-NOT-REFRESHED",
                Severity: IssueSeverity.Warning,
                Explanation: "This workbook links to other files. Those links were not refreshed, so the PDF shows the values as last saved.",
                Remediation: "That is usually what you want for evidence. Refresh in Excel first if you need current values."));
            notes.Add("External links were left unrefreshed.");
        }

        return new WorkbookInspection
        {
            Path = sourcePath,
            Sha256 = sha256,
            Sheets = sheets,
            HasMacros = hasMacros,
            HasExternalLinks = hasExternalLinks,
            IsWorkbookProtected = structureProtected,
            Notes = notes
        };
    }
}
