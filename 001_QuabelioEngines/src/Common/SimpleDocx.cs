/*
 * Builds a minimal .docx by hand. Write opens a zip over a new file and adds three parts: the
 * document body, the package relationship that points to it, and the content types. The body is
 * built as one string from nested local helpers, with runs inside paragraphs, paragraphs inside
 * cells, and cells inside rows. Each cell, heading and title text passes through SimpleXlsx.Escape
 * before it goes into the XML.
 */
using System.IO.Compression;
using System.Text;

namespace Quabelio.Engines;

/// <summary>
/// Writes a plain .docx holding a heading, a title and one table whose first row is the table's
/// headings, in bold and repeated on every page.
/// </summary>
public static class SimpleDocx
{
    public static void Write(string path, string heading, string title, IReadOnlyList<string> headings,
        IReadOnlyList<IReadOnlyList<string>> rows, bool landscape = false)
    {
        const string Main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // File.Create replaces any file already at the path, and disposing the archive at the end
        // of the method writes the zip out.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            // A UTF8Encoding without a byte-order mark keeps the XML declaration first in each
            // part. Disposing the writer closes the entry, which must happen before the next entry
            // is created in Create mode.
            using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }
        static string Run(string text, bool bold) =>
            $"<w:r>{(bold ? "<w:rPr><w:b/></w:rPr>" : "")}<w:t xml:space=\"preserve\">{SimpleXlsx.Escape(text)}</w:t></w:r>";
        static string Paragraph(string text, bool bold, string more = "") =>
            $"<w:p><w:pPr>{more}</w:pPr>{Run(text, bold)}</w:p>";
        // The tblHeader mark is what makes Word repeat the header row on each page.
        static string Row(IEnumerable<string> cells, bool header) =>
            $"<w:tr>{(header ? "<w:trPr><w:tblHeader/></w:trPr>" : "")}"
            + string.Concat(cells.Select(cell => $"<w:tc>{Paragraph(cell, header)}</w:tc>")) + "</w:tr>";

        var body = new StringBuilder();
        body.Append(Paragraph(heading, true, "<w:jc w:val=\"center\"/>"));
        if (title.Length > 0)
            body.Append(Paragraph(title, false, "<w:jc w:val=\"center\"/>"));
        const string Line = "w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"999999\"";
        // A width of 5000 in pct units is fiftieths of a percent, so the table spans the full text
        // width. The number of gridCol entries follows the headings, not the cells of each row.
        body.Append($"<w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"pct\"/><w:tblBorders><w:top {Line}/><w:left {Line}/><w:bottom {Line}/>"
            + $"<w:right {Line}/><w:insideH {Line}/><w:insideV {Line}/></w:tblBorders></w:tblPr><w:tblGrid>"
            + string.Concat(headings.Select(_ => "<w:gridCol/>")) + "</w:tblGrid>");
        body.Append(Row(headings, true));
        foreach (var row in rows)
            body.Append(Row(row, false));
        body.Append("</w:tbl>");
        // A4, portrait or landscape, with 2 cm margins.
        var (width, height) = landscape ? (16838, 11906) : (11906, 16838);
        // Sizes are in twentieths of a point: 1134 / 1440 inches × 2.54 ≈ 2.0 cm.
        body.Append($"<w:sectPr><w:pgSz w:w=\"{width}\" w:h=\"{height}\"{(landscape ? " w:orient=\"landscape\"" : "")}/>"
            + "<w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr>");

        // The sectPr comes last in the body, so it sets the page for the whole document.
        Add("word/document.xml", $"<w:document xmlns:w=\"{Main}\"><w:body>{body}</w:body></w:document>");
        Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + $"<Relationship Id=\"rId1\" Type=\"{Relations}/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // The Override gives document.xml the main-document type, and the rId1 relationship above
        // names it as the package's office document.
        Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
            + "</Types>");
    }
}
