/*
 * Checks the placeholder engine from a CSV list to the pages it writes. Imported writes the CSV
 * text to a file and passes it through PlaceholderJob.Import, failing at once on any import
 * problem. PlaceholderJob.Write then makes one page per entry, either as separate files or as one
 * combined, bookmarked PDF, and writes a list workbook. The last test shows that a bad row stops
 * every file from being written.
 */
using Quabelio.Engines.Placeholders;
using UglyToad.PdfPig;

namespace Quabelio.Tests.Engines;

public class PlaceholderTests
{
    /// <summary>
    /// Every test goes through a real file, so the importer reads the CSV from disk just as it
    /// would a user's list.
    /// </summary>
    private static IReadOnlyList<PlaceholderEntry> Imported(string folder, string csv)
    {
        var list = Path.Combine(folder, "withheld.csv");
        File.WriteAllText(list, csv);
        var import = PlaceholderJob.Import(list);
        Assert.Null(import.Problem);
        return import.Entries;
    }

    /// <summary>
    /// A header row and two entries. The columns are ID, Title and Reason.
    /// </summary>
    private const string TwoRows = "ID,Title,Reason\nPH-001,Letter to Smith,Privilege\nPH-002,Board minutes,Withheld\n";

    /// <summary>
    /// Joins every letter on the page and removes spaces, so the text can be matched however the
    /// page spaced its words. That is why titles below are written without spaces.
    /// </summary>
    private static string Squeezed(UglyToad.PdfPig.Content.Page page) => string.Concat(page.Letters.Select(letter => letter.Value)).Replace(" ", "");

    [Fact]
    public void Two_rows_give_two_placeholder_pages_named_by_id_and_the_list()
    {
        var folder = TestFiles.Folder();
        var result = PlaceholderJob.Write(Imported(folder, TwoRows), new PlaceholderOptions(), Path.Combine(folder, "out"));

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        Assert.Equal(["PH-001.pdf", "PH-002.pdf"], result.Files.Select(file => Path.GetFileName(file.Path)));
        // Zip pairs each written file, in order, with the expected title and reason for that row.
        foreach (var (file, title, reason) in result.Files.Zip(["LettertoSmith", "Boardminutes"], ["Privilege", "Withheld"]))
        {
            using var document = PdfDocument.Open(file.Path);
            var text = Squeezed(Assert.Single(document.GetPages()));
            Assert.Contains("PLACEHOLDER", text);
            // The file name without its extension is the row's ID, and that ID must also appear on
            // the page.
            Assert.Contains(Path.GetFileNameWithoutExtension(file.Path), text);
            Assert.Contains(title, text);
            Assert.Contains(reason, text);
        }
        Assert.Equal("Placeholder list.xlsx", Path.GetFileName(result.ListPath));
        Assert.True(File.Exists(result.ListPath));
    }

    [Fact]
    public void Combined_they_are_one_pdf_of_two_bookmarked_pages()
    {
        var folder = TestFiles.Folder();
        // With Combine on, the output goes straight into the work folder instead of an "out"
        // subfolder.
        var result = PlaceholderJob.Write(Imported(folder, TwoRows), new PlaceholderOptions { Combine = true }, folder);

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        using var document = PdfDocument.Open(Assert.Single(result.Files).Path);
        Assert.Equal(2, document.NumberOfPages);
        Assert.True(document.TryGetBookmarks(out var bookmarks));
        // One top-level bookmark per entry, titled by its ID and kept in row order.
        Assert.Equal(["PH-001", "PH-002"], bookmarks.Roots.Select(node => node.Title));
    }

    [Fact]
    public void A_row_naming_no_document_is_reported_and_nothing_is_written()
    {
        var folder = TestFiles.Folder();
        var output = Path.Combine(folder, "out");
        // The second entry has an empty ID and title. Its failure is reported as Row 2, counting
        // entries and not the header.
        var result = PlaceholderJob.Write(Imported(folder, "ID,Title,Reason\nPH-001,Letter to Smith,Privilege\n,,Withheld\n"), new PlaceholderOptions(), output);

        Assert.StartsWith("Row 2: It needs a document ID", Assert.Single(result.Failures));
        Assert.Empty(result.Files);
        // One bad row means no files at all, and the output folder is never created.
        Assert.False(Directory.Exists(output));
    }
}
