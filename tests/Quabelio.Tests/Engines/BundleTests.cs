/*
 * Builds bundles from folders of small text PDFs and checks the output PDF, its side files and the
 * comparison between editions. Build plans from a folder, prepares the plan, then assembles with
 * an empty decision map; the prepared set is disposed once Assemble returns. Other tests call
 * preflight, the file-name parser and a built-in template directly.
 */
using Quabelio.Domain;
using Quabelio.Engines.Bundle;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;

namespace Quabelio.Tests.Engines;

public class BundleTests
{
    // A folder of text PDFs, three pages each.
    static string Documents(params string[] names)
    {
        var folder = TestFiles.Folder("documents");
        foreach (var name in names)
            TestFiles.TextPdf(Path.Combine(folder, name + ".pdf"), name + " one", name + " two", name + " three");
        return folder;
    }

    static async Task<BundleResult> Build(string documents, string output, string name, BundleOptions? options = null)
    {
        options ??= new BundleOptions();
        var builder = new BundleBuilder(null);
        // The using disposes the prepared set after Assemble has returned.
        using var prepared = await builder.PrepareAsync(BundlePlanner.FromFolder(documents).Plan, options);
        return builder.Assemble(prepared, new Dictionary<int, ItemDecision>(), options, output, name);
    }

    [Fact]
    public async Task Two_pdfs_with_the_default_options_give_a_numbered_linked_bundle_and_its_files()
    {
        var output = TestFiles.Folder("out");
        var result = await Build(Documents("Alpha", "Beta"), output, "Bundle");

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        Assert.Equal(Path.Combine(output, "Bundle.pdf"), result.OutputPath);
        using var pdf = PdfDocument.Open(result.OutputPath);
        // Eight pages: a cover, an index page, then three pages from each of the two documents.
        Assert.Equal(8, pdf.NumberOfPages);
        Assert.Contains("Bundle", pdf.GetPage(1).Text);
        Assert.Contains("Alpha", pdf.GetPage(2).Text);
        Assert.Contains("Beta three", pdf.GetPage(8).Text);
        // PDF page 3 is the first document page, so the last page, PDF page 8, carries bundle
        // number 6.
        Assert.Contains("6", pdf.GetPage(8).Text);
        var links = pdf.GetPage(2).GetAnnotations().Select(link => ((GoToAction)link.Action!).Destination.PageNumber).ToList();
        // The index links go to each document's first page, PDF pages 3 and 6.
        Assert.Equal([3, 6], links);
        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        Assert.Contains(bookmarks.GetNodes(), node => node.Title.Contains("Beta"));
        Assert.Equal(3, File.ReadAllLines(result.ManifestPath!).Length);
        Assert.True(File.Exists(Path.Combine(output, "Bundle - checks.txt")));
        Assert.True(File.Exists(Path.Combine(output, "Bundle - numbering.json")));
    }

    [Fact]
    public async Task A_file_named_pdf_that_is_not_one_is_reported_before_the_build()
    {
        var documents = Documents("Alpha");
        // Plain text under a .pdf name gives a file that cannot be read as a PDF.
        File.WriteAllText(Path.Combine(documents, "Broken.pdf"), "not a PDF at all");
        var builder = new BundleBuilder(null);
        var options = new BundleOptions();
        using var prepared = await builder.PrepareAsync(BundlePlanner.FromFolder(documents).Plan, options);

        // Preflight runs on the prepared set before any assembly and gathers its findings.
        var preflight = BundleBuilder.Preflight(prepared, new Dictionary<int, ItemDecision>(), options);

        Assert.False(preflight.CanBuild);
        Assert.Contains(preflight.Findings, finding => finding.Severity == IssueSeverity.Error && finding.Text.Contains("Broken"));
        // Assemble throws instead of writing when preflight has found an error.
        Assert.Throws<InvalidOperationException>(() =>
            builder.Assemble(prepared, new Dictionary<int, ItemDecision>(), options, TestFiles.Folder("out"), "Bundle"));
    }

    [Fact]
    public async Task A_bundle_built_again_with_a_third_document_compares_as_one_added_and_two_unchanged()
    {
        var documents = Documents("Alpha", "Beta");
        var first = await Build(documents, TestFiles.Folder("first"), "Bundle");
        // Gamma is added after the first build, so the second plan holds three documents.
        TestFiles.TextPdf(Path.Combine(documents, "Gamma.pdf"), "Gamma one");
        var laterFolder = TestFiles.Folder("second");
        var second = await Build(documents, laterFolder, "Second");

        // The comparison reads both manifests and writes its workbook and text summary into the
        // later folder, named after the later bundle.
        var comparison = EditionCompare.CompareFiles(first.ManifestPath!, second.ManifestPath!, laterFolder);

        Assert.Equal(1, comparison.Count(EditionChange.Added));
        Assert.Equal(2, comparison.Count(EditionChange.Unchanged));
        Assert.Equal(Path.Combine(laterFolder, "Second - changes since the earlier edition.xlsx"), comparison.WorkbookPath);
        Assert.Contains("Added (1)", File.ReadAllText(Path.Combine(laterFolder, "Second - changes since the earlier edition.txt")));
    }

    [Fact]
    public void Two_pdfs_without_bookmarks_are_compared_page_by_page()
    {
        var folder = TestFiles.Folder();
        var earlier = TestFiles.TextPdf(Path.Combine(folder, "earlier.pdf"), "Statement of claim", "Defence");
        var later = TestFiles.TextPdf(Path.Combine(folder, "later.pdf"), "Statement of claim", "Reply to the defence", "Defence");

        var comparison = EditionCompare.CompareFiles(earlier, later, folder);

        // Neither PDF has bookmarks, so pages are compared; the middle page of later.pdf has no
        // match in earlier.pdf and is the single addition.
        Assert.True(comparison.ByPage);
        var added = Assert.Single(comparison.Rows, row => row.Change == EditionChange.Added);
        Assert.StartsWith("Reply", added.Later!.Title);
    }

    [Fact]
    public void A_file_name_with_a_reference_then_a_date_gives_the_reference_the_date_and_the_title()
    {
        // The name splits at the underscore into a reference and an ISO date, and the text after
        // the space becomes the title without its extension; the date comes back written with the
        // month's name.
        var item = BundleNaming.Describe("ABC-123_2024-05-01 Letter to the court.pdf");

        Assert.Equal("ABC-123", item.DocumentId);
        Assert.Equal("1 May 2024", item.Date);
        Assert.Equal("Letter to the court", item.Title);
    }

    [Fact]
    public async Task A_builtin_template_sets_what_the_cover_and_the_page_numbers_say()
    {
        var options = BuiltinTemplates.All.Single(template => template.Name == BuiltinTemplates.UsFourthCircuit).Options;
        // The template's options replace the defaults for this build.
        var result = await Build(Documents("Alpha"), TestFiles.Folder("out"), "Appendix", options);

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        using var pdf = PdfDocument.Open(result.OutputPath);
        Assert.Contains("Joint Appendix", pdf.GetPage(1).Text);
        // The first document page, PDF page 3, is labelled JA1, so a three-page document ends at
        // JA3.
        Assert.Contains("JA1", pdf.GetPage(3).Text);
        Assert.Equal("JA3", result.Entries[0].LastLabel);
    }
}
