/*
 * Checks that a bookmark list, found from page text or imported from CSV, is written into a PDF
 * outline and reads back as the same items. Each test reads a source PDF with Read, builds items
 * with FromPages or Import, writes them with Write and reads the outline back with
 * PdfOutlines.Read. In these tests BookmarkItem holds a title, a one-based page and a level
 * counted from zero, while the CSV Level column counts from one.
 */
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Pages;

namespace Quabelio.Tests.Engines;

public class BookmarkTests
{
    [Fact]
    public void Each_tab_page_gets_a_bookmark_at_its_page()
    {
        var folder = TestFiles.Folder();
        var source = BookmarkJob.Read(TestFiles.TextPdf(Path.Combine(folder, "bundle.pdf"),
            "Tab 1 Statement of claim", "more of the claim", "Tab 2 Defence", "Tabulated figures"));

        // Pages 1 and 3 start with the word Tab, but page 4's Tabulated figures is not taken, so
        // sharing the letters is not enough to match.
        var items = BookmarkJob.FromPages(source, ["Tab"]);
        var result = BookmarkJob.Write(source, items, Path.Combine(folder, "out"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        // Each title is the whole page text and each level is 0, pointing at pages 1 and 3.
        Assert.Equal([new BookmarkItem("Tab 1 Statement of claim", 1, 0), new BookmarkItem("Tab 2 Defence", 3, 0)],
            PdfOutlines.Read(result.Path!));
    }

    [Fact]
    public void A_list_imported_from_csv_gives_those_bookmarks()
    {
        var folder = TestFiles.Folder();
        var source = BookmarkJob.Read(TestFiles.TextPdf(Path.Combine(folder, "notes.pdf"), "One", "Two", "Three"));
        var list = Path.Combine(folder, "list.csv");
        File.WriteAllText(list, "Title,Page,Level\r\nIntroduction,1,1\r\nEvidence,2,1\r\nExhibit A,3,2\r\n");

        // The page count goes in so that entries past the end can be noted during import.
        var imported = BookmarkJob.Import(list, source.Pages);
        var result = BookmarkJob.Write(source, imported.Items, Path.Combine(folder, "out"));

        Assert.Null(imported.Problem);
        Assert.True(result.Valid, string.Join(" ", result.Failures));
        // CSV levels 1 and 2 come back as 0 and 1, one lower.
        Assert.Equal([new BookmarkItem("Introduction", 1, 0), new BookmarkItem("Evidence", 2, 0), new BookmarkItem("Exhibit A", 3, 1)],
            PdfOutlines.Read(result.Path!));
    }

    [Fact]
    public void A_page_past_the_end_is_reported_and_nothing_is_written()
    {
        var folder = TestFiles.Folder();
        var source = BookmarkJob.Read(TestFiles.TextPdf(Path.Combine(folder, "short.pdf"), "One", "Two"));
        var list = Path.Combine(folder, "list.csv");
        // The header has no Level column, and page 9 lies past the end of the two-page source.
        File.WriteAllText(list, "Title,Page\r\nStart,1\r\nLate,9\r\n");

        var imported = BookmarkJob.Import(list, source.Pages);
        var result = BookmarkJob.Write(source, imported.Items, Path.Combine(folder, "out"));

        // Import only adds a note about the bad page; Write is the step that refuses, giving no
        // path and one failure naming the bookmark by its position.
        Assert.Contains(imported.Notes, note => note.Contains("goes to page 9, but the PDF has 2"));
        Assert.False(result.Valid);
        Assert.Null(result.Path);
        Assert.Equal("Bookmark 2: It goes to page 9, but the PDF has 2 pages.", Assert.Single(result.Failures));
    }
}
