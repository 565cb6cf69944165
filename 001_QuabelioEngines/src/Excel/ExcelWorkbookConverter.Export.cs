using System.Collections.Concurrent;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// Converts workbooks, one PDF per sheet or one for the whole workbook.
/// </summary>
public static partial class ExcelWorkbookConverter
{
    /// <summary>
    /// Exports the chosen sheets, as one PDF per worksheet, one PDF for the whole book,
    /// or both. Excel decides pagination, so each PDF is inspected afterwards for
    /// substituted paper sizes — see <see cref="VerifyPaperInOutput"/>.
    /// </summary>
    private static IReadOnlyList<string> Export(dynamic workbook, ConversionRequest request,
        IReadOnlyList<SheetInspection> selected, IReadOnlyCollection<PaperChoice> expectedPapers,
        List<SerialisableIssue> issues)
    {
        var written = new List<string>();
        var baseName = Path.GetFileNameWithoutExtension(request.SourcePath);
        var emitCombined = request.Settings.Output is OutputShape.Combined or OutputShape.CombinedAndPerSheet;
        var emitSeparate = request.Settings.Output is OutputShape.PerSheet or OutputShape.CombinedAndPerSheet;
        var worksheets = workbook.Worksheets;
        try
        {
            if (emitSeparate)
            {
            foreach (var sheetInfo in selected)
            {
                dynamic? ws = null;
                try
                {
                    ws = worksheets.Item(sheetInfo.Name);
                    // The unique path keeps a sheet's PDF from overwriting an existing file,
                    // including one from a sheet whose cleaned name clashes.
                    var target = UniquePath(request.OutputDirectory, baseName + " - " + Sanitise(sheetInfo.Name) + ".pdf");
                    ws.ExportAsFixedFormat(0, target, 0, true, false, Type.Missing, Type.Missing, false, Type.Missing);
                    // The page count is discarded here; only the combined PDF reports one.
                    ExcelInterop.CountPdfPages(target);
                    VerifyPaperInOutput(target, expectedPapers, issues);
                    written.Add(target);
                }
                finally { ExcelInterop.Release(ws); }
            }
            }

            // The combined PDF exports the whole workbook, so every sheet that was
            // not selected is hidden first.
            if (emitCombined)
            {
                // Hiding changes the open workbook, so it runs after the per-sheet exports, which
                // therefore never see a hidden sheet.
                HideUnselected(worksheets, selected, issues);
                var target = UniquePath(request.OutputDirectory, baseName + ".pdf");
                workbook.ExportAsFixedFormat(0, target, 0, true, false, Type.Missing, Type.Missing, false, Type.Missing);
                var combinedPages = ExcelInterop.CountPdfPages(target);
                VerifyPaperInOutput(target, expectedPapers, issues);
                // The combined file goes first in the returned list, ahead of any per-sheet files.
                written.Insert(0, target);
                issues.Add(new SerialisableIssue("XL-COMBINED-PAGE-COUNT", IssueSeverity.Information, $"The combined PDF has {combinedPages} page(s) across {selected.Count} worksheet(s).", null));
            }
        }
        finally { ExcelInterop.Release(worksheets); }
        return written;
    }


    /// <summary>
    /// Reads the page size of each produced PDF and records any page that does not match
    /// the chosen paper. Excel picks its own paper size from the active PRINTER when the
    /// worksheet's is unavailable, so this is checked rather than assumed.
    /// </summary>
    private static void VerifyPaperInOutput(string path, IReadOnlyCollection<PaperChoice> expected, List<SerialisableIssue> issues)
    {
        // Source has no fixed size to compare against, so it is dropped; if it was the
        // only choice, nothing is checked.
        var wanted = expected.Where(paper => paper != PaperChoice.Source)
                             .Select(paper => PageGeometry.FromChoice(paper, PageGeometry.A4)).ToArray();
        if (wanted.Length == 0)
            return;

        var measured = ExcelInterop.ReadPageSizes(path);
        // An empty read-back is reported as unverified rather than treated as a match.
        if (measured.Count == 0)
        {
            issues.Add(new SerialisableIssue("XL-PAPER-UNVERIFIED", IssueSeverity.Warning,
                $"The page size of '{Path.GetFileName(path)}' could not be read back, so the paper size is unconfirmed.",
                "Open the PDF and check the page size before relying on it."));
            return;
        }
        // A page matches if it is within 3 points of a wanted size in either orientation, so a
        // landscape A4 page (842 x 595) still matches A4 (595 x 842).
        var wrong = measured.Where(page => !wanted.Any(paper =>
            (Math.Abs(page.Width - paper.WidthPoints) <= 3 && Math.Abs(page.Height - paper.HeightPoints) <= 3) ||
            (Math.Abs(page.Width - paper.HeightPoints) <= 3 && Math.Abs(page.Height - paper.WidthPoints) <= 3))).ToArray();
        if (wrong.Length == 0)
            return;
        // Lists only the chosen papers, once each, so two sheets on A4 give "A4" rather than "A4
        // or A4".
        var want = string.Join(" or ", expected.Where(paper => paper != PaperChoice.Source).Distinct());
        var got = string.Join(", ", wrong.Select(page => $"{page.Width:0} x {page.Height:0} pt"));
        issues.Add(new SerialisableIssue("XL-PAPER-NOT-IN-OUTPUT", IssueSeverity.Warning,
            $"'{Path.GetFileName(path)}' was laid out for {want}, but it contains pages measuring {got}.",
            "Excel substituted the paper size. Check the machine's default printer and its default paper, and Excel's 'scale content for A4 or 8.5x11 paper sizes' option."));
    }


    private sealed partial record PageSetupOutcome(Dictionary<string, SheetInspection> Measured,
        HashSet<string> Excluded, HashSet<PaperChoice> Papers);


    /// <summary>Hides the sheets the user did not select, recording the ones that could not be hidden.</summary>
    private static void HideUnselected(dynamic worksheets, IReadOnlyList<SheetInspection> selected, List<SerialisableIssue> issues)
    {
        // Sheet names are matched case-insensitively, so a selected "Summary" keeps a sheet named
        // "SUMMARY" visible.
        var wanted = selected.Select(sheet => sheet.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Excel collections are indexed from 1, so the loop runs 1 to Count inclusive.
        var total = (int)Convert.ToInt32(worksheets.Count);
        for (var index = 1; index <= total; index++)
        {
            dynamic? sheet = null;
            try
            {
                sheet = worksheets.Item(index);
                var name = ExcelInterop.TryText(() => sheet.Name);
                if (wanted.Contains(name))
                    continue;
                // A sheet that cannot be hidden is only warned about, and the export still goes
                // ahead with it visible.
                if (!TrySet(() => sheet.Visible = 0))
                    issues.Add(new SerialisableIssue("XL-SHEET-NOT-EXCLUDED", IssueSeverity.Warning,
                        $"'{name}' could not be excluded from the combined PDF and may still appear in it.", null));
            }
            finally { ExcelInterop.Release(sheet); }
        }
    }


    /// <summary>Runs an assignment that the running Excel edition may not have.</summary>
    private static bool TrySet(Action assign)
    {
        // Any failure, whatever its cause, counts as the assignment being unavailable.
        try { assign(); return true; }
        catch { return false; }
    }


    /// <summary>Makes a worksheet name usable as part of a file name.</summary>
    private static string Sanitise(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '-', and surrounding whitespace is trimmed.
        var cleaned = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim();
        // A name that is empty after trimming falls back to "sheet", so the file name is never
        // just the base name and " - ".
        return cleaned.Length == 0 ? "sheet" : cleaned;
    }


    /// <summary>Produces <paramref name="fileName"/> in <paramref name="directory"/>, never overwriting.</summary>
    private static string UniquePath(string directory, string fileName)
        => OutputFiles.Unique(directory, fileName);

}
