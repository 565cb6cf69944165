/*
 * Checks the page engine from reading a PDF to writing it out. PagesJob.Read loads a source, and
 * PlannedDocument.From turns it into a plan. PageEditor calls change that plan by turning pages,
 * removing them or marking cuts. PagesJob.Write then takes the source list and the plan list
 * together and writes the result. The output is read back with PdfPig to check page count,
 * rotation and text, and the password test also covers PagesJob.Unlock.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Pages;
using UglyToad.PdfPig;

namespace Quabelio.Tests.Engines;

public class PagesTests
{
    /// <summary>
    /// PdfPig numbers pages from 1, so callers pass 1 for the first page.
    /// </summary>
    static string Text(string path, int page)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        return document.GetPage(page).Text;
    }

    [Fact]
    public void A_page_turned_and_a_page_removed_give_a_two_page_pdf_with_its_second_page_turned()
    {
        var folder = TestFiles.Folder();
        var source = PagesJob.Read(TestFiles.TextPdf(Path.Combine(folder, "three.pdf"), "Page one", "Page two", "Page three"));
        // The editor indexes pages from 0. Turn [1] rotates "Page two" by 90 degrees, and Remove
        // [2] drops "Page three". That leaves two pages, the second of them rotated.
        var plan = PageEditor.Remove(PageEditor.Turn(PlannedDocument.From(source, 0), [1], 90), [2]);

        var result = PagesJob.Write([source], [plan], new PagesOptions(), Path.Combine(folder, "out"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        using var written = UglyToad.PdfPig.PdfDocument.Open(Assert.Single(result.Files).Path);
        Assert.Equal(2, written.NumberOfPages);
        // The untouched first page must keep rotation 0, showing that the turn reached only the
        // page it named.
        Assert.Equal(0, written.GetPage(1).Rotation.Value);
        Assert.Equal(90, written.GetPage(2).Rotation.Value);
        Assert.Contains("Page two", written.GetPage(2).Text);
    }

    [Fact]
    public void Two_pdfs_joined_give_one_with_all_their_pages_in_order()
    {
        var folder = TestFiles.Folder();
        var first = PagesJob.Read(TestFiles.TextPdf(Path.Combine(folder, "a.pdf"), "Alpha one", "Alpha two"));
        var second = PagesJob.Read(TestFiles.TextPdf(Path.Combine(folder, "b.pdf"), "Beta one"));

        // Each plan's second argument matches its source's place in the list passed first. With
        // Combine set, the plans are joined into one file named by CombinedName.
        var result = PagesJob.Write([first, second], [PlannedDocument.From(first, 0), PlannedDocument.From(second, 1)],
            new PagesOptions { Combine = true, CombinedName = "Joined" }, Path.Combine(folder, "out"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        var joined = Assert.Single(result.Files).Path;
        Assert.Equal("Joined.pdf", Path.GetFileName(joined));
        // The joined file's pages, read one by one, must keep the first PDF's pages ahead of the
        // second's.
        Assert.Equal(["Alpha one", "Alpha two", "Beta one"], Enumerable.Range(1, 3).Select(page => Text(joined, page)));
    }

    [Fact]
    public void A_pdf_split_at_page_two_gives_two_files()
    {
        var folder = TestFiles.Folder();
        var source = PagesJob.Read(TestFiles.TextPdf(Path.Combine(folder, "whole.pdf"), "First", "Second", "Third"));

        // A cut at index 1 falls before the second page, so three pages split into a one-page file
        // and a two-page file.
        var result = PagesJob.Write([source], [PageEditor.ToggleCut(PlannedDocument.From(source, 0), 1)],
            new PagesOptions(), Path.Combine(folder, "out"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        Assert.Equal([1, 2], result.Files.Select(file => file.Pages));
        // The second file must begin with the page that followed the cut.
        Assert.Equal("Second", Text(result.Files[1].Path, 1));
    }

    [Fact]
    public void A_password_locked_pdf_is_reported_as_needing_a_password_and_opens_with_it()
    {
        var folder = TestFiles.Folder();
        var path = TestFiles.TextPdf(Path.Combine(folder, "open.pdf"), "Secret page");
        // PdfSharp reopens the plain PDF and saves a copy under a user password, which makes the
        // locked file for PagesJob.Read.
        using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            document.SecuritySettings.UserPassword = "letmein";
            document.Save(Path.Combine(folder, "locked.pdf"));
        }

        var locked = PagesJob.Read(Path.Combine(folder, "locked.pdf"));
        // A locked file is read but marked as not ready until it is unlocked.
        Assert.True(locked.NeedsPassword);
        Assert.False(locked.IsReady);
        Assert.Equal("That is not its password.", PagesJob.Unlock(locked, "wrong", folder).Problem);
        // The right password returns the unlocked document with a null problem, and the path it
        // gives is readable without a password.
        var (unlocked, problem) = PagesJob.Unlock(locked, "letmein", folder);
        Assert.Null(problem);
        Assert.Equal("Secret page", Text(unlocked!.Path, 1));
    }
}
