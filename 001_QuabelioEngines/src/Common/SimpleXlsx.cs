using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Quabelio.Engines;

/// <summary>One sheet of a workbook: its name, column widths in characters, and its rows.</summary>
public sealed record XlsxSheet(string Name, IReadOnlyList<double> Widths, IReadOnlyList<IReadOnlyList<object?>> Rows);

/// <summary>A cell that shows text and opens a file or address when clicked.</summary>
public sealed record XlsxLink(string Text, string Target);

/// <summary>
/// Writes plain .xlsx workbooks: text, numbers and links, the first row of each sheet in bold.
/// </summary>
public static class SimpleXlsx
{
    public static void Write(string path, params IReadOnlyList<XlsxSheet> sheets)
    {
        var strings = new List<string>();
        var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each distinct text is stored once, and a cell holds its position in sharedStrings.xml.
        // The match is ordinal, so "a" and "A" are kept apart.
        int Shared(string text)
        {
            if (!indexes.TryGetValue(text, out var index))
            {
                indexes[text] = index = strings.Count;
                strings.Add(text);
            }
            return index;
        }

        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string PackageRelations = "http://schemas.openxmlformats.org/package/2006/relationships";

        var names = new List<string>();
        // Sheets count from 1 so the number matches the sheetN.xml file name. Their rIdN in the
        // workbook relations matches it too.
        for (var number = 1; number <= sheets.Count; number++)
        {
            var sheet = sheets[number - 1];
            var xml = new StringBuilder($"<worksheet xmlns=\"{Main}\" xmlns:r=\"{Relations}\">");
            if (sheet.Widths.Count > 0)
            {
                xml.Append("<cols>");
                for (var column = 0; column < sheet.Widths.Count; column++)
                    xml.Append(CultureInfo.InvariantCulture, $"<col min=\"{column + 1}\" max=\"{column + 1}\" width=\"{sheet.Widths[column]}\" customWidth=\"1\"/>");
                xml.Append("</cols>");
            }
            xml.Append("<sheetData>");
            var links = new List<(string Cell, string Target)>();
            for (var row = 0; row < sheet.Rows.Count; row++)
            {
                xml.Append(CultureInfo.InvariantCulture, $"<row r=\"{row + 1}\">");
                for (var column = 0; column < sheet.Rows[row].Count; column++)
                {
                    var cell = Column(column) + (row + 1).ToString(CultureInfo.InvariantCulture);
                    // s="1" is the bold entry in cellXfs in styles.xml, so that list must keep its
                    // order.
                    var style = row == 0 ? " s=\"1\"" : "";
                    switch (sheet.Rows[row][column])
                    {
                        // A null writes no cell, leaving that spot empty while the cells after it
                        // keep their letters.
                        case null:
                            break;
                        // A value with no t attribute is read as a number. Types not listed here,
                        // such as uint, fall through and are stored as text.
                        case byte or short or int or long or float or double or decimal:
                            xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{cell}\"{style}><v>{Convert.ToString(sheet.Rows[row][column], CultureInfo.InvariantCulture)}</v></c>");
                            break;
                        case XlsxLink link:
                            links.Add((cell, link.Target));
                            // A link always takes style 2, underlined and blue, so a link in the
                            // first row is not bold.
                            xml.Append($"<c r=\"{cell}\" t=\"s\" s=\"2\"><v>{Shared(link.Text)}</v></c>");
                            break;
                        // Dates are written as text, not as Excel date serials, so Excel treats
                        // them as text rather than dates.
                        case var value:
                            var text = value switch
                            {
                                DateTime when_ => when_.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                DateOnly day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                bool yes => yes ? "Yes" : "No",
                                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                                _ => value.ToString() ?? "",
                            };
                            xml.Append($"<c r=\"{cell}\" t=\"s\"{style}><v>{Shared(text)}</v></c>");
                            break;
                    }
                }
                xml.Append("</row>");
            }
            xml.Append("</sheetData>");
            if (links.Count > 0)
            {
                xml.Append("<hyperlinks>");
                for (var index = 0; index < links.Count; index++)
                    xml.Append($"<hyperlink ref=\"{links[index].Cell}\" r:id=\"rId{index + 1}\"/>");
                xml.Append("</hyperlinks>");
                Add($"xl/worksheets/_rels/sheet{number}.xml.rels", $"<Relationships xmlns=\"{PackageRelations}\">"
                    + string.Concat(links.Select((link, index) =>
                        $"<Relationship Id=\"rId{index + 1}\" Type=\"{Relations}/hyperlink\" Target=\"{Escape(link.Target)}\" TargetMode=\"External\"/>"))
                    + "</Relationships>");
            }
            xml.Append("</worksheet>");
            Add($"xl/worksheets/sheet{number}.xml", xml.ToString());
            // The names passed in are those given to earlier sheets, so each new one is made
            // unique against them.
            names.Add(SheetName(sheet.Name, names));
        }

        Add("xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\" count=\"{strings.Count}\" uniqueCount=\"{strings.Count}\">"
            + string.Concat(strings.Select(text => $"<si><t xml:space=\"preserve\">{Escape(text)}</t></si>")) + "</sst>");
        // Fonts and cellXfs are indexed by position: xf 0 plain, 1 bold, 2 link. The none and
        // gray125 fills are the two Excel expects first.
        Add("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\"><fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font>"
            + "<font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font><font><u/><sz val=\"11\"/><color rgb=\"FF0563C1\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>"
            + "<cellXfs count=\"3\"><xf/><xf fontId=\"1\" applyFont=\"1\"/><xf fontId=\"2\" applyFont=\"1\"/></cellXfs></styleSheet>");
        Add("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Relations}\"><sheets>"
            + string.Concat(names.Select((name, index) => $"<sheet name=\"{Escape(name)}\" sheetId=\"{index + 1}\" r:id=\"rId{index + 1}\"/>"))
            + "</sheets></workbook>");
        // Sheets use rId1 to rIdN, so styles and shared strings take N+1 and N+2 to stay distinct.
        Add("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{PackageRelations}\">"
            + string.Concat(names.Select((_, index) => $"<Relationship Id=\"rId{index + 1}\" Type=\"{Relations}/worksheet\" Target=\"worksheets/sheet{index + 1}.xml\"/>"))
            + $"<Relationship Id=\"rId{names.Count + 1}\" Type=\"{Relations}/styles\" Target=\"styles.xml\"/>"
            + $"<Relationship Id=\"rId{names.Count + 2}\" Type=\"{Relations}/sharedStrings\" Target=\"sharedStrings.xml\"/>"
            + "</Relationships>");
        Add("_rels/.rels", $"<Relationships xmlns=\"{PackageRelations}\"><Relationship Id=\"rId1\" Type=\"{Relations}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        const string Sheet = "application/vnd.openxmlformats-officedocument.spreadsheetml";
        Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{Sheet}.sheet.main+xml\"/>"
            + string.Concat(names.Select((_, index) => $"<Override PartName=\"/xl/worksheets/sheet{index + 1}.xml\" ContentType=\"{Sheet}.worksheet+xml\"/>"))
            + $"<Override PartName=\"/xl/styles.xml\" ContentType=\"{Sheet}.styles+xml\"/>"
            + $"<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"{Sheet}.sharedStrings+xml\"/>"
            + "</Types>");
    }

    // Excel's column letters: A to Z, then AA on.
    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);

    // Sheet names are at most 31 characters, without []:*?/\, and unique in the workbook.
    private static string SheetName(string name, List<string> taken)
    {
        var clean = new string([.. name.Select(c => "[]:*?/\\".Contains(c) ? '-' : c)]).Trim();
        if (clean.Length == 0) clean = "Sheet";
        // Excel rejects a sheet name longer than 31 characters.
        if (clean.Length > 31) clean = clean[..31];
        var unique = clean;
        // The check ignores case because Excel does. The stem is cut to 27 so that " (2)" still
        // fits in 31.
        for (var number = 2; taken.Contains(unique, StringComparer.OrdinalIgnoreCase); number++)
            unique = clean[..Math.Min(clean.Length, 27)] + $" ({number})";
        return unique;
    }

    /// <summary>Text made safe for XML, with the control characters XML cannot hold dropped.</summary>
    internal static string Escape(string text) =>
        SecurityElement.Escape(new string([.. text.Where(c => c is '\t' or '\n' or '\r' || c >= ' ')])) ?? "";
}
