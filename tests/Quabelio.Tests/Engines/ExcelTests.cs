/*
 * Exercises the Excel engine along two paths. PolicySolver.Solve is given a made-up
 * SheetInspection, and the test checks the print arrangement it picks, its predicted scale and its
 * wording. ExcelConversionJob is run on a small real workbook to see how a host that is not
 * Windows reports the failure. The Sheet helper fixes every inspection field except the used width
 * and height, so each solver test changes only the sheet's size.
 */
using Quabelio.Domain;
using Quabelio.Engines;
using Quabelio.Engines.Excel;

namespace Quabelio.Tests.Engines;

public class ExcelTests
{
    /// <summary>A sheet as an inspection would find it.</summary>
    private static SheetInspection Sheet(double width, double height) => new()
    {
        Name = "Sheet1", Index = 1, IsVisible = true, IsVeryHidden = false, IsEmpty = false,
        UsedRangeAddress = "$A$1:$Z$40", UsedWidthPoints = width, UsedHeightPoints = height,
        RowCount = 40, ColumnCount = 26, SmallestFontPoints = 10, HiddenRowCount = 0, HiddenColumnCount = 0,
        ChartCount = 0, ShapeCount = 0, HasMergedCells = false, PrintArea = string.Empty,
        PrintTitleRows = string.Empty, PrintTitleColumns = string.Empty, IsProtected = false,
    };

    [Fact]
    public void A_wide_sheet_is_solved_to_a_way_of_printing_that_clears_the_floor()
    {
        // The used range is 1500 by 800 points and the smallest font is 10 point. The default
        // policy and settings must find an arrangement that clears the floor without excluding the
        // sheet.
        var solved = PolicySolver.Solve(Sheet(1500, 800), new ConversionPolicy(), new ExcelConversionSettings());

        Assert.True(solved.ClearsFloor);
        Assert.False(solved.Excluded);
        // Two pages across on portrait A4 is the cheapest change: 2 x 494.5pt printable over 1500pt.
        Assert.Equal(PaperChoice.A4, solved.Arrangement.Paper);
        Assert.False(solved.Arrangement.Landscape);
        Assert.Equal(2, solved.Arrangement.PagesAcross);
        // The scale traces as 2 × 494.5 = 989, and 989 / 1500 ≈ 0.659. Then 0.659 × the 10 point
        // smallest font gives 6.59 point, and the summary rounds these to 66% and 6.6.
        Assert.Equal(0.659, solved.Prediction.EffectiveScale, 3);
        Assert.Equal(6.59, solved.Prediction.EffectivePointSize, 2);
        Assert.Equal("66% · about 6.6 point · A4 portrait · 2 across · 1 change", solved.Summary);
    }

    [Fact]
    public void A_sheet_no_allowed_change_can_fit_says_it_falls_short_and_is_still_converted()
    {
        // At 20000 points wide, even the last arrangement tried leaves the scale at 12%. On the 10
        // point font that gives the 1.2 point in the explanation, and Excluded stays false, so a
        // sheet that falls short is still converted.
        var solved = PolicySolver.Solve(Sheet(20000, 800), new ConversionPolicy(), new ExcelConversionSettings());

        Assert.False(solved.ClearsFloor);
        Assert.False(solved.Excluded);
        Assert.Equal("'Sheet1' cannot reach your floor of 60%. Even after the tool turned it landscape, trimmed the margins, "
            + "spread it over 2 pages side by side and moved it up to A3, it falls short. "
            + "It was converted anyway at 12%, at about 1.2 point — normal typing is 11 point.", solved.Explanation);
    }

    [Fact]
    public async Task Without_Windows_a_workbook_job_reports_the_host_answer_per_workbook()
    {
        // Only off Windows is the host expected to answer with this refusal, so the test is
        // skipped on Windows.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows the host answers with Excel itself.");
        var book = Path.Combine(TestFiles.Folder(), "figures.xlsx");
        SimpleXlsx.Write(book, new XlsxSheet("Sheet1", [10], [["Total", 42.0]]));
        using var runner = new IsolatedExcelRunner(EmailTests.Host, true);

        var report = await new ExcelConversionJob(runner).RunAsync([book], TestFiles.Folder("out"),
            ConversionPresets.CreateCourtBook(), cancellationToken: TestContext.Current.CancellationToken);

        // One workbook in gives one report item, marked Failed, with exactly one issue carrying
        // both the rule id and its message.
        var item = Assert.Single(report.Items);
        Assert.Equal(InputDisposition.Failed, item.Disposition);
        var issue = Assert.Single(item.Issues);
        Assert.Equal(("XL-NOT-WINDOWS", "Conversion with Office requires Windows."), (issue.RuleId, issue.Explanation));
    }
}
