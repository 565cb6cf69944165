/*
 * Applies print page setup to each selected worksheet of a workbook driven through late-bound
 * Excel COM objects, then reports what it changed. Each sheet is made visible, its hidden content
 * and column and row sizes are adjusted, and it is remeasured when sizes changed. If a conversion
 * policy is given, it either evaluates a hand-set arrangement or solves one, and may exclude the
 * sheet outright. Sheets that are not excluded get orientation, paper, margins, print area,
 * titles, scaling, appearance and headers and footers written in one paused print-communication
 * block. The achieved orientation and paper are then checked, and a legibility prediction is
 * recorded.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    private static PageSetupOutcome ApplyPageSetup(
        dynamic application,
        dynamic workbook,
        IReadOnlyList<SheetInspection> selected,
        ExcelConversionSettings settings,
        ConversionPolicy? policy,
        List<SerialisableIssue> issues)
    {
        // Keyed by sheet name ignoring case, so a second sheet whose name differs only in case
        // overwrites the first entry.
        var modified = new Dictionary<string, SheetInspection>(StringComparer.OrdinalIgnoreCase);
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paper = new HashSet<PaperChoice>();
        dynamic sheets = workbook.Worksheets;

        try
        {
            foreach (var candidate in selected)
            {
                // A separate local is needed because a foreach variable is read-only, and this one
                // is replaced after remeasuring.
                var inspected = candidate;
                dynamic? worksheet = null;
                dynamic? setup = null;
                try
                {
                    worksheet = sheets.Item(inspected.Name);
                    if (!inspected.IsVisible)
                        TrySet(() => worksheet.Visible = -1);
                    RevealHiddenContent(worksheet, settings, inspected, issues);
                    ReportUnevaluatedFormulas(worksheet, inspected, issues);
                    bool changedWidths = ApplyColumnWidths(worksheet, settings, inspected, issues);
                    bool changedHeights = ApplyRowHeights(worksheet, settings, inspected, issues);
                    // Remeasuring here means the policy solver and the legibility prediction see
                    // the sizes after the width and height changes, not the original ones.
                    if (changedWidths || changedHeights)
                        inspected = Remeasure(worksheet, inspected);

                    var sheetSettings = settings;
                    SolvedSheet? solution = null;
                    if (policy is not null)
                    {
                        // A hand-set arrangement for this sheet name is only evaluated against the
                        // policy; otherwise the solver chooses one.
                        var solved = policy.ByHand.TryGetValue(inspected.Name, out var hand)
                            ? PolicySolver.Evaluate(inspected, hand, policy, settings)
                            : PolicySolver.Solve(inspected, policy, settings);
                        solution = solved;
                        sheetSettings = Apply(settings, solved.Arrangement);
                        issues.Add(new SerialisableIssue(
                            solved.ClearsFloor ? "XL-POLICY-ARRANGEMENT" : "XL-POLICY-BELOW-FLOOR",
                            solved.ClearsFloor ? IssueSeverity.Information : IssueSeverity.Warning,
                            solved.Explanation,
                            solved.ClearsFloor ? null : "Allow another adjustment, lower the floor, or accept this sheet as it is."));
                        // An excluded sheet skips all page-setup writes and contributes no paper
                        // choice, but it still appears in the results with the solver's
                        // prediction. Because setup is still null, the finally block releases only
                        // the worksheet.
                        if (solved.Excluded)
                        {
                            excluded.Add(inspected.Name);
                            modified[inspected.Name] = inspected with { Legibility = solved.Prediction, Solution = solved };
                            continue;
                        }
                    }

                    setup = worksheet.PageSetup;
                    PaperSize requestedPaper = ResolvePaper(setup, sheetSettings);
                    PageMargins margins = ResolveMargins(setup, sheetSettings);
                    var orientationLandscape = ResolveOrientation(sheetSettings, inspected, requestedPaper, margins);
                    var paperCode = PaperCode(sheetSettings.Paper);
                    bool paperAssigned = false;

                    // paperAssigned is captured by the callback and set inside it, so it is only
                    // meaningful after Paused returns.
                    PrintCommunication.Paused((object)application, () =>
                    {
                        if (orientationLandscape is not null)
                        {
                            // PageSetup.Orientation is xlPortrait=1, xlLandscape=2.
                            int turn = orientationLandscape.Value ? 2 : 1;
                            TrySet(() => setup.Orientation = turn);
                        }
                        if (paperCode is not null)
                            paperAssigned = TrySet(() => setup.PaperSize = paperCode.Value);
                        ApplyMargins(setup, sheetSettings, margins);
                        ApplyPrintArea(worksheet, setup, sheetSettings, inspected, issues);
                        ApplyRepeatedTitles(worksheet, setup, sheetSettings, inspected, issues);
                        ApplyScaling(setup, sheetSettings);
                        ApplyAppearance(setup, inspected.IsDrawingsOnly ? sheetSettings with
                        {
                            Gridlines = TriState.Off,
                            RowAndColumnHeadings = TriState.Off
                        } : sheetSettings);
                        ApplyHeadersAndFooters(setup, sheetSettings);
                    });
                    // Orientation is read back after the writes rather than taken from the
                    // request.
                    if (orientationLandscape is not null)
                    {
                        int requestedTurn = orientationLandscape.Value ? 2 : 1;
                        var achieved = ExcelInterop.TryInt(() => setup.Orientation);
                        if (achieved != requestedTurn)
                        {
                            issues.Add(new SerialisableIssue(
                                "XL-ORIENTATION-NOT-APPLIED",
                                IssueSeverity.Warning,
                                $"'{inspected.Name}' was asked for {(orientationLandscape.Value ? "landscape" : "portrait")}, " +
                                "but Excel did not take the change.",
                                "Check the page orientation in the PDF before relying on it."));
                        }
                        else if (orientationLandscape.Value == requestedPaper.WidthPoints < requestedPaper.HeightPoints)
                        {
                            // The equality rotates the paper whenever its shape disagrees with the
                            // applied orientation. For example, landscape on 595×842 points gives
                            // true == true, so the paper becomes 842×595. Portrait on 842×595
                            // gives false == false and is also rotated.
                            requestedPaper = requestedPaper.Rotated();
                        }
                    }
                    else
                    {
                        // With no orientation requested, the sheet's existing orientation decides.
                        // Only a landscape setting on portrait-shaped paper causes a rotation.
                        var actualTurn = ExcelInterop.TryInt(() => setup.Orientation);
                        if (actualTurn == 2 && requestedPaper.WidthPoints < requestedPaper.HeightPoints)
                            requestedPaper = requestedPaper.Rotated();
                    }
                    // The paper is recorded from the settings even if Excel did not take the paper
                    // code; CheckPaper reports that case separately.
                    paper.Add(sheetSettings.Paper);
                    if (paperCode is not null)
                        CheckPaper(setup, paperCode.Value, paperAssigned, inspected, issues);

                    // The prediction uses the paper rotated above and the margins resolved before
                    // the writes, not values read back from Excel.
                    var prediction = LegibilityAssessment.Predict(
                        inspected.UsedWidthPoints,
                        inspected.UsedHeightPoints,
                        inspected.SmallestFontPoints,
                        requestedPaper,
                        margins,
                        sheetSettings);
                    modified[inspected.Name] = inspected with { Legibility = prediction, Solution = solution };
                    RaiseLegibilityIssue(inspected.Name, prediction, issues);
                }
                finally
                {
                    // The page setup is released before its worksheet; either may still be null if
                    // an earlier step threw or the sheet was excluded.
                    ExcelInterop.Release(setup);
                    ExcelInterop.Release(worksheet);
                }
            }
        }
        finally
        {
            // The worksheets collection is released once, after every sheet, even when the loop
            // throws.
            ExcelInterop.Release(sheets);
        }

        return new PageSetupOutcome(modified, excluded, paper);
    }
}
