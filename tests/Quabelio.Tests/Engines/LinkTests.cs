/*
 * Tests for the linker, which finds document IDs in a .docx or .xlsx list and writes a copy with
 * external hyperlinks to the matching PDFs, leaving the list itself unchanged. Documents makes a
 * folder with two ID-named PDFs and the link targets built from them, and Hyperlinks opens an
 * output as a zip and reads the external hyperlink targets out of a relationships part. Further
 * tests cover a file named by a numbered range, the text for a whole sheet area, and two refused
 * requests.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Quabelio.Engines;
using Quabelio.Engines.Links;

namespace Quabelio.Tests.Engines;

public class LinkTests
{
    /// <summary>
    /// Namespace of package relationship parts, needed to match their Relationship elements.
    /// </summary>
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>A folder with ABC.0001.pdf and ABC.0002.pdf, and the targets made from it.</summary>
    private static (string Folder, LinkTargets Targets) Documents()
    {
        var folder = TestFiles.Folder("links");
        TestFiles.TextPdf(Path.Combine(folder, "ABC.0001.pdf"), "First document");
        TestFiles.TextPdf(Path.Combine(folder, "ABC.0002.pdf"), "Second document");
        // Targets come only from the two PDFs, so an ID such as ABC.0003 has no file.
        return (folder, LinkTargets.From(Directory.GetFiles(folder, "*.pdf")));
    }

    /// <summary>The external hyperlink targets in a part's relationships.</summary>
    private static List<string> Hyperlinks(string package, string rels)
    {
        using var zip = ZipFile.OpenRead(package);
        using var stream = zip.GetEntry(rels)!.Open();
        // Keeps only external hyperlinks and orders them, so the assertions do not depend on the
        // order they were written in.
        return [.. XDocument.Load(stream).Descendants(Rel + "Relationship")
            .Where(r => ((string?)r.Attribute("Type"))!.EndsWith("/hyperlink") && (string?)r.Attribute("TargetMode") == "External")
            .Select(r => (string)r.Attribute("Target")!).Order()];
    }

    [Fact]
    public void A_Word_list_gets_relative_links_to_the_files_it_names()
    {
        var (folder, targets) = Documents();
        var list = Path.Combine(folder, "List.docx");
        // A minimal .docx made by hand: content types, the package relationship to
        // word/document.xml, and a body with one paragraph per ID, the third having no file.
        using (var zip = ZipFile.Open(list, ZipArchiveMode.Create))
        {
            void Put(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
            Put("[Content_Types].xml", """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
            Put("_rels/.rels", """<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
            Put("word/document.xml", """<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>ABC.0001</w:t></w:r></w:p><w:p><w:r><w:t>ABC.0002</w:t></w:r></w:p><w:p><w:r><w:t>ABC.0003</w:t></w:r></w:p></w:body></w:document>""");
        }
        // The bytes are kept to show afterwards that linking left the list as it was.
        var before = File.ReadAllBytes(list);
        var options = new LinkOptions();

        // Check works on Scan's findings and reports each ID's status separately from Link, which
        // writes the copy.
        var check = Linker.Check(Linker.Scan(list, targets, options), targets, options);
        var result = Linker.Link(list, Linker.DefaultOutput(list), targets, options);

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        // DefaultOutput puts " (linked)" before the extension, in the list's own folder.
        Assert.Equal(Path.Combine(folder, "List (linked).docx"), result.OutputPath);
        // The targets are bare file names, as the copy sits beside the PDFs it links to.
        Assert.Equal(["ABC.0001.pdf", "ABC.0002.pdf"], Hyperlinks(result.OutputPath!, "word/_rels/document.xml.rels"));
        Assert.Equal(IdStatus.NoFile, check.Lines.Single(line => line.Id == "ABC.0003").Status);
        // Ready is 2 because two of the three IDs found have a file.
        Assert.Equal(2, check.Ready);
        Assert.Contains(result.Skipped, note => note.StartsWith("ABC.0003: looks like a document ID but there is no file"));
        Assert.True(result.OriginalUnchanged);
        Assert.Equal(before, File.ReadAllBytes(list));
    }

    [Fact]
    public void An_Excel_list_gets_a_hyperlink_on_each_cell_naming_a_file()
    {
        var (folder, targets) = Documents();
        var list = Path.Combine(folder, "List.xlsx");
        // One sheet with a single column 20 wide and three rows, one ID in each.
        SimpleXlsx.Write(list, new XlsxSheet("Documents", [20d], [["ABC.0001"], ["ABC.0002"], ["ABC.0003"]]));
        var before = File.ReadAllBytes(list);

        var result = Linker.Link(list, Linker.DefaultOutput(list), targets, new LinkOptions());

        Assert.True(result.Valid, string.Join(" ", result.Failures));
        Assert.Equal(Path.Combine(folder, "List (linked).xlsx"), result.OutputPath);
        // Only the two IDs with a file get a link; the ABC.0003 cell gets none.
        Assert.Equal(2, result.Links.Count);
        Assert.Equal(["ABC.0001.pdf", "ABC.0002.pdf"], Hyperlinks(result.OutputPath!, "xl/worksheets/_rels/sheet1.xml.rels"));
        Assert.Equal(before, File.ReadAllBytes(list));
    }

    [Fact]
    public void A_camera_run_named_by_its_two_ends_carries_every_number_between_them()
    {
        var folder = TestFiles.Folder("links");
        var run = TestFiles.TextPdf(Path.Combine(folder, "IMG_0426-0504.pdf"), "Photographs");

        // The name covers 426 to 504, and 450 is the 25th number counted from 426 (450 − 426 + 1),
        // so the run's file comes back with 25.
        Assert.Equal((run, 25), LinkTargets.From([run]).Within("IMG_0450"));
    }

    /// <summary>
    /// int.MaxValue for both the last row and the last column means whole columns, written from A
    /// to the last column, XFD.
    /// </summary>
    [Fact]
    public void A_whole_sheet_area_is_written_to_the_last_column_Excel_has() =>
        Assert.Equal("A:XFD", AreaText.Format(1, 1, int.MaxValue, int.MaxValue));

    [Fact]
    public void Linking_refuses_an_older_Word_file_and_writing_over_the_original()
    {
        var (folder, targets) = Documents();
        var list = Path.Combine(folder, "List.docx");

        // List.doc is never created, so the refusal comes from the file's name before anything is
        // read from it.
        Assert.StartsWith("This is an older Word file", Linker.Link(Path.Combine(folder, "List.doc"), Path.Combine(folder, "out.doc"), targets, new LinkOptions()).Failures[0]);
        // The output path differs from the list only in letter case, and is still taken as the
        // original and refused.
        Assert.StartsWith("The linked copy cannot replace the original", Linker.Link(list, list.ToUpperInvariant(), targets, new LinkOptions()).Failures[0]);
    }
}
