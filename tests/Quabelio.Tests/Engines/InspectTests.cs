/*
 * Builds small sample files and checks the inspection and cleaning engines on them. Folder fills
 * one folder with five files, one per case: text PDF, byte-identical copy, picture-only PDF, Word
 * draft with tracked revisions, and plain text. Inventory.Run lists that folder and
 * Inventory.Export writes the list to a workbook. WordCleaner.Clean makes an accepted copy of the
 * draft, and Inventory.Inspect then confirms it no longer reports tracked changes while the source
 * still does.
 */
using System.IO.Compression;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Engines.Clean;
using Quabelio.Engines.Inspect;
using Quabelio.Engines.Pdf;

namespace Quabelio.Tests.Engines;

public class InspectTests
{
    /// <summary>
    /// The WordprocessingML main namespace, bound to the w prefix in the document part written
    /// below.
    /// </summary>
    const string Main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>A .docx whose one paragraph has an insertion and a deletion tracked, and an insertion another reviewer partly deleted.</summary>
    static string TrackedDocx(string path)
    {
        // Writes the bare minimum of a .docx package: content types, the root relationship to
        // word/document.xml, and the document part itself.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each call adds one zip entry and writes its XML. Disposing the writer flushes and closes
        // the entry before the next one is created.
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // Holds four revisions: insertion 1, deletion 2, insertion 3, and deletion 4 nested inside
        // insertion 3. This gives the four changes the cleaning test expects to be accepted.
        Part("word/document.xml", $"<w:document xmlns:w=\"{Main}\"><w:body><w:p><w:r><w:t xml:space=\"preserve\">Kept </w:t></w:r>"
            + "<w:ins w:id=\"1\" w:author=\"A. Writer\"><w:r><w:t>added</w:t></w:r></w:ins>"
            + "<w:del w:id=\"2\" w:author=\"A. Writer\"><w:r><w:delText>removed</w:delText></w:r></w:del>"
            + "<w:ins w:id=\"3\" w:author=\"A. Writer\"><w:r><w:t>also</w:t></w:r><w:del w:id=\"4\" w:author=\"B. Reader\"><w:r><w:delText>withdrawn</w:delText></w:r></w:del></w:ins></w:p></w:body></w:document>");
        return path;
    }

    /// <summary>A PDF whose only page is a picture: nothing on it can be searched.</summary>
    static string PicturePdf(string path)
    {
        // 20000 single bytes. Because each row is 200 long, index % 200 restarts every row, so
        // every row runs 0 to 199 and makes a left-to-right ramp.
        var samples = Enumerable.Range(0, 200 * 100).Select(index => (byte)(index % 200)).ToArray();
        using var document = new PdfDocument();
        // The JPEG is drawn on the page and no text is written, so the page has nothing that can
        // be searched.
        using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
        using (var picture = XImage.FromStream(new MemoryStream(JpegWriter.Encode(samples, 200, 100, 1, 80))))
            graphics.DrawImage(picture, 72, 72, 400, 200);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// The letters a to e at the front of the names put the files in the order the assertions index
    /// them.
    /// </summary>
    static string Folder()
    {
        var folder = TestFiles.Folder("check");
        var text = TestFiles.TextPdf(Path.Combine(folder, "a letter.pdf"), "Dear Sir, we write about the contract.");
        // An exact byte copy of the first PDF, which the check should flag as a duplicate.
        File.Copy(text, Path.Combine(folder, "b letter copy.pdf"));
        PicturePdf(Path.Combine(folder, "c scan.pdf"));
        TrackedDocx(Path.Combine(folder, "d draft.docx"));
        File.WriteAllText(Path.Combine(folder, "e note.txt"), "call the client");
        return folder;
    }

    [Fact]
    public void A_folder_check_lists_each_file_with_what_it_found()
    {
        // Inventory.Run takes a list of folders; here it gets one with default options.
        var report = Inventory.Run([Folder()], new InspectOptions());

        Assert.Equal(["a letter.pdf", "b letter copy.pdf", "c scan.pdf", "d draft.docx", "e note.txt"], report.Files.Select(file => file.Name));
        // Index 1 is the copy, so the duplicate flag is expected on it as a member of the first
        // group.
        Assert.Contains("Duplicate (group 1)", report.Files[1].Flags);
        Assert.Equal(Searchable.No, report.Files[2].Searchable);
        Assert.True(report.Files[3].TrackedChanges);
        // The plain text note has no reason to be flagged, so its flag list must be empty.
        Assert.Empty(report.Files[4].Flags);
    }

    [Fact]
    public void The_export_writes_a_row_for_each_file()
    {
        var report = Inventory.Run([Folder()], new InspectOptions());

        var path = Inventory.Export(report, TestFiles.Folder("export"));

        Assert.Equal("Check - files found.xlsx", Path.GetFileName(path));
        using var zip = ZipFile.OpenRead(path);
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        // Counts "<row " openings in the sheet XML. Six rows for five files means one row beyond
        // the files.
        Assert.Equal(6, sheet.ReadToEnd().Split("<row ").Length - 1);
    }

    [Fact]
    public void The_clean_copy_of_a_word_file_has_no_tracked_changes_left()
    {
        var folder = TestFiles.Folder();
        var draft = TrackedDocx(Path.Combine(folder, "draft.docx"));

        // The cleaned copy goes into a "Clean copies" folder beside the draft, not over it.
        var result = WordCleaner.Clean(draft, Path.Combine(folder, "Clean copies"), new CleanOptions());

        Assert.True(result.Cleaned, result.Problem + string.Join(" ", result.Failures));
        // All four revisions in TrackedDocx count, including the deletion nested inside an
        // insertion.
        Assert.Equal(4, result.ChangesAccepted);
        Assert.False(Inventory.Inspect(result.OutputPath!, folder).TrackedChanges);
        using var zip = ZipFile.OpenRead(result.OutputPath!);
        var body = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        // Accepting keeps inserted text and drops deleted text. "withdrawn" goes even though its
        // deletion sits inside an insertion.
        Assert.Contains("added", body);
        Assert.Contains("also", body);
        Assert.DoesNotContain("removed", body);
        Assert.DoesNotContain("withdrawn", body);
        // The source draft must still carry its revisions, so cleaning writes only the copy.
        Assert.True(Inventory.Inspect(draft, folder).TrackedChanges);
    }
}
