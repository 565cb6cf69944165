/*
 * Checks the Bates stamping job end to end on small PDFs made during each test. Each test prepares
 * its inputs through Prepared, calls Stamp, then reads the output back with PdfPig to check
 * numbers, fonts, bookmarks and where the stamp sits. Plan, FindClashes and FindCovered are static
 * and are checked on their own, but they take the same prepared bundle, document list and options
 * that Stamp later uses. With default options the stamp text is the prefix ABC and a six-digit
 * number counting from one, in the bottom-right slot.
 */
using PdfSharp.Drawing;
using Quabelio.Engines.Bates;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;

namespace Quabelio.Tests.Engines;

public class BatesTests
{
    /// <summary>
    /// Wraps each path in a BatesDocument, prepares them all and returns that same list, so Plan
    /// and Stamp later receive the exact list that was prepared; the job is built with a null
    /// argument.
    /// </summary>
    private static async Task<(BatesJob Job, Quabelio.Engines.Bundle.PreparedBundle Prepared, List<BatesDocument> Documents)> Prepared(params string[] paths)
    {
        var job = new BatesJob(null!);
        List<BatesDocument> documents = [.. paths.Select(path => new BatesDocument(path))];
        // PrepareAsync finishes before the tuple is built, and the test context's token lets the
        // runner cancel it.
        return (job, await job.PrepareAsync(documents, cancellationToken: TestContext.Current.CancellationToken), documents);
    }

    /// <summary>A one-page PDF whose own words sit in the bottom right corner, where the stamp goes.</summary>
    private static string Footed(string path)
    {
        // Fonts are configured before Make is asked for Arial below.
        PdfFonts.EnsureConfigured();
        using var document = new PdfSharp.Pdf.PdfDocument();
        var page = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(page))
            graphics.DrawString("Signed and dated by the witness", PdfFonts.Make("Arial", 12, XFontStyleEx.Regular), XBrushes.Black, page.Width.Point - 230, page.Height.Point - 24);
        document.Save(path);
        return path;
    }

    [Fact]
    public async Task Two_pdfs_are_numbered_on_from_one_another_with_a_log_and_a_list()
    {
        var folder = TestFiles.Folder();
        var (job, prepared, documents) = await Prepared(
            TestFiles.TextPdf(Path.Combine(folder, "a.pdf"), "one", "two", "three"), TestFiles.TextPdf(Path.Combine(folder, "b.pdf"), "four", "five"));

        // Numbering runs on across documents, so a.pdf takes numbers 1 to 3 and b.pdf starts at 4.
        var result = job.Stamp(prepared, documents, new BatesOptions(), Path.Combine(folder, "Stamped"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        // Each output file is named by its first number and then its source name, which is why
        // b.pdf follows a.pdf's three pages as ABC000004.
        Assert.Equal(["ABC000001 a.pdf", "ABC000004 b.pdf"], result.Documents.Select(document => Path.GetFileName(document.OutputPath)));
        using (var a = PdfDocument.Open(result.Documents[0].OutputPath))
            Assert.Equal(["ABC000001", "ABC000002", "ABC000003"], a.GetPages().Select(page => page.GetWords().Single(word => word.Text.StartsWith("ABC")).Text));
        Assert.Equal(("Production log.xlsx", "Production list.xlsx"), (Path.GetFileName(result.LogPath), Path.GetFileName(result.ListPath)));
        Assert.True(File.Exists(result.LogPath) && File.Exists(result.ListPath));
        // Without Combined, no merged PDF is written.
        Assert.Null(result.CombinedPath);
    }

    [Fact]
    public async Task Stamps_set_in_Arial_Times_New_Roman_and_Courier_New_are_printed_in_three_faces()
    {
        var folder = TestFiles.Folder();
        var (job, prepared, documents) = await Prepared(TestFiles.TextPdf(Path.Combine(folder, "a.pdf"), "one"));
        // Each stamp's text is the first word of its font name, so the words Arial, Times and
        // Courier can be found on the page and traced back to the font that set them.
        StampSpec Set(StampSlot slot, string font) => new() { Slot = slot, Text = font.Split(' ')[0], Font = font };

        var result = job.Stamp(prepared, documents, new BatesOptions { Stamps = [Set(StampSlot.TopLeft, "Arial"), Set(StampSlot.TopCentre, "Times New Roman"),
            Set(StampSlot.TopRight, "Courier New")] }, Path.Combine(folder, "Stamped"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        using var stamped = PdfDocument.Open(result.Documents[0].OutputPath);
        var words = stamped.GetPage(1).GetWords().ToList();
        // The first letter of each of the three words gives its font name, and three distinct
        // names show the faces differ.
        Assert.Equal(3, new[] { "Arial", "Times", "Courier" }.Select(text => words.Single(word => word.Text == text).Letters[0].FontName).Distinct().Count());
    }

    [Fact]
    public async Task Combined_the_stamped_copies_are_one_pdf_bookmarked_by_document()
    {
        var folder = TestFiles.Folder();
        var (job, prepared, documents) = await Prepared(
            TestFiles.TextPdf(Path.Combine(folder, "a.pdf"), "one", "two", "three"), TestFiles.TextPdf(Path.Combine(folder, "b.pdf"), "four", "five"));

        var result = job.Stamp(prepared, documents, new BatesOptions { Combined = true }, Path.Combine(folder, "Stamped"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        using var combined = PdfDocument.Open(result.CombinedPath);
        // Three pages from a.pdf plus two from b.pdf make five.
        Assert.Equal(5, combined.NumberOfPages);
        Assert.True(combined.TryGetBookmarks(out var bookmarks));
        // There is one root bookmark for each document, titled with its first number and the file
        // name without its extension.
        Assert.Equal(["ABC000001 — a", "ABC000004 — b"], bookmarks.Roots.Select(node => node.Title));
    }

    [Fact]
    public async Task A_stamp_over_the_page_text_is_a_clash_and_making_room_clears_it()
    {
        var folder = TestFiles.Folder();
        var (job, prepared, documents) = await Prepared(Footed(Path.Combine(folder, "Statement.pdf")), TestFiles.TextPdf(Path.Combine(folder, "Clear.pdf"), "nothing near the foot"));
        var options = new BatesOptions();

        // The planned stamp on Statement.pdf lies over its footer text, while Clear.pdf has
        // nothing near the foot, so exactly one clash comes back for the first document's only
        // page in the bottom-right slot.
        var clash = Assert.Single(BatesJob.FindClashes(prepared, BatesJob.Plan(prepared, documents, options), options, TestContext.Current.CancellationToken));
        Assert.Equal(new StampClash(1, 1, StampSlot.BottomRight), clash);

        // MarginWhereNeeded makes room only where there is a clash, so only page 1 of the first
        // document is listed as shrunk.
        var result = job.Stamp(prepared, documents, options with { Placement = StampPlacement.MarginWhereNeeded }, Path.Combine(folder, "Stamped"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        Assert.Equal([1], result.Documents[0].Shrunk);
        Assert.Empty(result.Documents[1].Shrunk);
        using var stamped = PdfDocument.Open(result.Documents[0].OutputPath);
        var words = stamped.GetPage(1).GetWords().ToList();
        var stamp = words.Single(word => word.Text == "ABC000001").BoundingBox;
        // PdfPig's y-axis points up, so when every other word's Bottom is above the stamp's Top,
        // the stamp sits below all of the page text.
        Assert.All(words.Where(word => word.Text != "ABC000001"), word => Assert.True(word.BoundingBox.Bottom > stamp.Top));
    }

    [Fact]
    public async Task A_boxed_stamp_over_the_page_lists_the_page_it_covers_and_making_room_lists_none()
    {
        var folder = TestFiles.Folder();
        var (job, prepared, documents) = await Prepared(Footed(Path.Combine(folder, "Statement.pdf")), TestFiles.TextPdf(Path.Combine(folder, "Clear.pdf"), "nothing near the foot"));
        // Overlay leaves the page as it is, so the white-boxed stamp lies over the footer text.
        var boxed = new BatesOptions { Stamps = [new StampSpec { Box = StampBox.White }], Placement = StampPlacement.Overlay };

        // Only the footed page of Statement.pdf is reported as covered.
        Assert.Equal([new StampClash(1, 1, StampSlot.BottomRight)], BatesJob.FindCovered(prepared, BatesJob.Plan(prepared, documents, boxed), boxed, TestContext.Current.CancellationToken));
        var result = job.Stamp(prepared, documents, boxed, Path.Combine(folder, "Stamped"));
        // Covered lists page numbers for each document: page 1 for Statement.pdf and none for
        // Clear.pdf.
        Assert.Equal([[1], []], result.Documents.Select(document => document.Covered));
        // In the xlsx log's Pages sheet, the last column reads Yes for the covered page and is
        // blank otherwise; Skip(1) passes over the header row.
        Assert.Equal(["Yes", ""], Quabelio.Engines.Links.Linker.Grid(result.LogPath!, "Pages").Rows.Skip(1).Select(row => row[^1]));
        var csv = job.Stamp(prepared, documents, boxed with { Log = LogFormat.Csv }, Path.Combine(folder, "As CSV"));
        // The CSV log gives the same flag as 1 in column index 13 of its first data row.
        Assert.Equal("1", File.ReadAllLines(csv.LogPath!)[1].Split(',')[13]);

        // Making room both shrinks page 1 and leaves no page covered in any document.
        var roomy = job.Stamp(prepared, documents, boxed with { Placement = StampPlacement.MarginWhereNeeded }, Path.Combine(folder, "Roomy"));
        Assert.Equal([1], roomy.Documents[0].Shrunk);
        Assert.All(roomy.Documents, document => Assert.Empty(document.Covered));
    }
}
