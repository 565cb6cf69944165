/*
 * Checks that references such as CB 2 or Tab 1 in a submission become links into a labelled bundle
 * PDF, and that references that cannot be found are reported. Bundle writes a six-page PDF with
 * page labels and two outline entries, which Link reads to resolve references. The result carries
 * the linked copy, a spreadsheet of references to check and the lines left unresolved.
 */
using PdfSharp.Pdf;
using Quabelio.Engines.Links;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig.Actions;

namespace Quabelio.Tests.Engines;

public class CrossReferenceTests
{
    /// <summary>A bundle of six pages labelled CB1 to CB6, with tabs 1 and 2 on pages 1 and 4.</summary>
    private static string Bundle(string folder)
    {
        var path = TestFiles.TextPdf(Path.Combine(folder, "Bundle.pdf"), "Page 1", "Page 2", "Page 3", "Page 4", "Page 5", "Page 6");
        // Modify mode lets the labels and outline entries be added and then saved over the same
        // path.
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        // There is one label for each page, CB1 to CB6; the cast gives the nullable strings the
        // writer takes.
        PageLabels.Write(document, [.. Enumerable.Range(1, 6).Select(page => (string?)("CB" + page))]);
        // The tab entries point at Pages[0] and Pages[3], which are pages 1 and 4.
        document.Outlines.Add("Tab 1 — Pleadings", document.Pages[0]);
        document.Outlines.Add("Tab 2 — Evidence", document.Pages[3]);
        document.Save(path);
        return path;
    }

    [Fact]
    public void References_in_a_submission_become_links_into_the_bundle_and_the_rest_are_listed()
    {
        var folder = TestFiles.Folder("xref");
        var bundle = Bundle(folder);
        var submission = TestFiles.TextPdf(Path.Combine(folder, "Submission.pdf"), "see CB 2, Tab 1 and CB 99");

        // The bundle list holds one file, and the linked copy goes into a Linked subfolder.
        var result = CrossReferences.Link(submission, [bundle], Path.Combine(folder, "Linked"), new CrossReferenceOptions());

        Assert.True(result.Valid, result.Problem + string.Join(" ", result.Failures));
        Assert.Equal(Path.Combine(folder, "Linked", "Submission (linked).pdf"), result.Path);
        using (var linked = UglyToad.PdfPig.PdfDocument.Open(result.Path!))
        {
            var links = linked.GetPage(1).GetAnnotations().Select(annotation => annotation.Action).OfType<GoToRAction>().ToList();
            // The links are GoToR actions into another file, and their path is relative to the
            // Linked folder, hence the ../ prefix.
            Assert.Equal(["../Bundle.pdf", "../Bundle.pdf"], links.Select(link => link.Filename));
            // CB 2 goes to page 2 and Tab 1 to page 1; Order keeps the check from depending on the
            // order of the links.
            Assert.Equal([1, 2], links.Select(link => link.Destination!.PageNumber).Order());
        }
        Assert.Equal(Path.Combine(folder, "Linked", "Submission (linked) - references to check.xlsx"), result.ReportPath);
        var rows = Linker.Grid(result.ReportPath!, "References to check").Rows;
        // Only CB 99 lies past the six labels, so one data row follows the header, with the
        // reference text in column 2.
        Assert.Equal("CB 99", Assert.Single(rows.Skip(1))[2]);
        var unlinked = Assert.Single(result.Problems, problem => !problem.Linked);
        // The line joins the page, the reference text and its reason.
        Assert.Equal($"page 1: CB 99 ({unlinked.Problem})", unlinked.Line);
        Assert.NotEmpty(unlinked.Problem);
        Assert.Equal([unlinked.Line], result.Unresolved);
    }

    [Fact]
    public void A_submission_with_no_reference_that_resolves_gets_no_copy()
    {
        var folder = TestFiles.Folder("xref");
        var bundle = Bundle(folder);
        var submission = TestFiles.TextPdf(Path.Combine(folder, "Submission.pdf"), "see CB 99 and Tab 7");

        // Report is off, so no spreadsheet is asked for.
        var result = CrossReferences.Link(submission, [bundle], Path.Combine(folder, "Linked"), new CrossReferenceOptions { Report = false });

        Assert.Null(result.Path);
        // Neither CB 99 nor Tab 7 exists, so no copy is written and both are listed as unresolved.
        Assert.StartsWith("None of the references found could be linked", result.Problem);
        Assert.Equal(2, result.Unresolved.Count);
    }
}
