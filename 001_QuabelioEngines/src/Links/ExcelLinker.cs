using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Quabelio.Engines.Links;

// Links in an Excel workbook.
//
// A workbook is a folder of XML parts, so this reads and writes parts rather
// than parsing the whole thing. The workbook part lists the sheets and points at
// each sheet file. A sheet file holds the cells and the hyperlinks, and the
// shared strings sit in a part of their own. Other parts, such as a
// macro-enabled workbook's vbaProject, are left untouched.
//
// A link in a cell is a row in the sheet's hyperlinks list, naming a cell
// reference and a relationship. Its blue underline is a font on a copy of the
// cell's format.
internal static partial class ExcelLinker
{
    public static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    // A block of cells: "D12", "D12:F40", or a whole column or row.
    public readonly record struct Area(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
    {
        public bool Contains(int row, int column) => row >= FirstRow && row <= LastRow
            && column >= FirstColumn && column <= LastColumn;

        public static bool TryParseList(string text, out List<Area> areas)
        {
            areas = [];
            if (string.IsNullOrWhiteSpace(text))
                return false;
            foreach (var part in text.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Excel writes a range qualified with its sheet, which can be in
                // quotes when the name has a space; it makes no difference here.
                var cell = part.Contains('!') ? part[(part.LastIndexOf('!') + 1)..] : part;
                if (!TryParse(cell, out var area))
                {
                    // One bad part spoils the whole list: the caller gets no areas at all rather
                    // than part of what was asked.
                    areas = [];
                    return false;
                }
                areas.Add(area);
            }
            // Text of nothing but separators, such as ",;", gives no areas and counts as a
            // failure.
            return areas.Count > 0;
        }

        public static bool TryParse(string text, out Area area)
        {
            area = default;
            // Excel abbreviates a whole column as "A:A" and a whole row as "5:9",
            // which reads as two areas of the same kind rather than one reference
            // with a row or column missing.
            var parts = text.Split(':');
            if (parts.Length is < 1 or > 2)
                return false;
            var first = parts[0].Trim();
            var last = parts.Length == 2 ? parts[1].Trim() : first;

            if (TryCell(first, out var firstRow, out var firstColumn)
                && TryCell(last, out var lastRow, out var lastColumn))
            {
                // The ends are put in order, so "F40:D12" gives the same area as "D12:F40".
                area = new Area(Math.Min(firstRow, lastRow), Math.Min(firstColumn, lastColumn),
                    Math.Max(firstRow, lastRow), Math.Max(firstColumn, lastColumn));
                return true;
            }

            // "A" is a column; "3" is a row.
            var firstColumnLetter = ColumnPattern().Match(first);
            var lastColumnLetter = ColumnPattern().Match(last);
            if (firstColumnLetter.Success && lastColumnLetter.Success)
            {
                var leftColumn = ColumnNumber(firstColumnLetter.Groups[1].Value);
                var rightColumn = ColumnNumber(lastColumnLetter.Groups[1].Value);
                if (leftColumn > 0 && rightColumn > 0)
                {
                    // A whole column runs from row 1 to int.MaxValue, so Contains needs no special
                    // case for an open end; "C:A" is put in order as columns 1 to 3.
                    area = new Area(1, Math.Min(leftColumn, rightColumn), int.MaxValue, Math.Max(leftColumn, rightColumn));
                    return true;
                }
            }
            var firstRowNumber = RowPattern().Match(first);
            var lastRowNumber = RowPattern().Match(last);
            // A row needs both ends: a lone number is not read as a row.
            if (parts.Length == 2 && firstRowNumber.Success && lastRowNumber.Success)
            {
                // RowPattern allows at most seven digits, so int.Parse cannot overflow here.
                var topRow = int.Parse(firstRowNumber.Groups[1].Value, CultureInfo.InvariantCulture);
                var bottomRow = int.Parse(lastRowNumber.Groups[1].Value, CultureInfo.InvariantCulture);
                if (topRow > 0 && bottomRow > 0)
                {
                    // A whole row likewise spans every column, from 1 to int.MaxValue.
                    area = new Area(Math.Min(topRow, bottomRow), 1, Math.Max(topRow, bottomRow), int.MaxValue);
                    return true;
                }
            }
            return false;
        }
    }

    // The workbook's worksheets, in the order they are declared, which is the
    // order Excel lists them on its tabs.
    public static IReadOnlyList<Sheet> Sheets(ZipArchive zip)
    {
        var workbook = PackageParts.Load(zip, "xl/workbook.xml");
        if (workbook?.Root is null)
            return [];
        var rels = PackageParts.Relationships(zip, "xl/workbook.xml");
        var sheets = new List<Sheet>();
        foreach (var sheet in workbook.Root.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
        {
            var name = (string?)sheet.Attribute("name") ?? string.Empty;
            var id = (string?)sheet.Attribute(PackageParts.R + "id");
            // Relationship types are compared by their ending, so the strict and transitional
            // namespaces both count as worksheets.
            if (id is null || !rels.TryGetValue(id, out var rel) || !rel.Type.EndsWith("/worksheet", StringComparison.Ordinal))
                continue; // a chart sheet keeps no cells to link
            var state = (string?)sheet.Attribute("state");
            sheets.Add(new Sheet(name, PackageParts.ResolvePart("xl/workbook.xml", rel.Target),
                state == "hidden" || state == "veryHidden"));
        }
        return sheets;
    }

    // One worksheet: its name for people, and the part that holds its cells.
    public sealed record Sheet(string Name, string Part, bool Hidden);

    // The shared string table: text is stored once and each cell holds its
    // position in it, though an inline string keeps its own text in the cell.
    public static IReadOnlyList<string> SharedStrings(ZipArchive zip)
    {
        var part = PackageParts.Load(zip, "xl/sharedStrings.xml");
        if (part?.Root is null)
            return [];
        return part.Root.Elements(S + "si").Select(StringText).ToList();
    }

    // A string made of several runs, each of which can carry its own formatting;
    // phonetic guides (rPh) are readings, not the text the cell holds, so are
    // left out.
    private static string StringText(XElement item)
    {
        // An rPh's text sits in its own t, so both the t's parent and grandparent are checked to
        // leave readings out.
        return string.Concat(item.Descendants(S + "t")
            .Where(t => t.Parent?.Name != S + "rPh" && t.Parent?.Parent?.Name != S + "rPh")
            .Select(t => t.Value));
    }

    // What a cell holds, as the text a reader sees: nothing for a formula that
    // has not been calculated, the string for one stored in the table, and the
    // stored value for anything else.
    public static string? CellText(XElement cell, IReadOnlyList<string> shared)
    {
        var type = (string?)cell.Attribute("t") ?? "n";
        switch (type)
        {
            case "s":
            {
                var text = cell.Element(S + "v")?.Value;
                // An index that does not parse or lies outside the table gives null rather than an
                // exception.
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    && i >= 0 && i < shared.Count ? shared[i] : null;
            }
            case "inlineStr":
                return cell.Element(S + "is") is { } inline ? StringText(inline) : null;
            case "str":
            case "n":
                // A stored number, or the cached value under a formula, is read
                // back as it is stored.
                return cell.Element(S + "v")?.Value;
            default:
                return null; // b, e: a boolean or an error code names no ID
        }
    }

    // The text in every cell on every sheet, keyed by where each came from, for a
    // pass that wants to know whether an ID already appears somewhere.
    public static Dictionary<string, string> AllText(ZipArchive zip)
    {
        var shared = SharedStrings(zip);
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sheet in Sheets(zip))
        {
            var document = PackageParts.Load(zip, sheet.Part);
            foreach (var cell in document?.Descendants(S + "c") ?? [])
            {
                var text = CellText(cell, shared);
                if (text is not null)
                    cells[$"{sheet.Name}!{(string?)cell.Attribute("r")}"] = text;
            }
        }
        return cells;
    }

    // Every worksheet in scope, with the cells a file covers found among them.
    // changed collects the parts that ended up rewritten, with the links written
    // into each, for the caller to write back. written, when there is a link to
    // make, collects what was written: the ID, the sheet and cell it was written
    // to, the relationship id its link is named by, and the part, for the check
    // afterwards.
    public static void Process(ZipArchive zip, LinkOptions options, IdMatcher matcher,
        LinkScanBuilder scan, Func<string, string?>? link,
        List<(string Part, XDocument Document, List<(string Guid, string File)> Links)>? changed,
        List<(string Identifier, string Cell, string Guid, string Part)>? written)
    {
        var sheets = Sheets(zip);
        var shared = SharedStrings(zip);
        var scope = Scope(sheets, options, scan);

        // The styles part is shared by every sheet, so it is loaded when the first
        // link needs a new format and rewritten once at the end, rather than once
        // per sheet. The dictionaries share one change between cells with the same
        // look, which is the common case down a column of consecutive links.
        XDocument? styles = null;
        var styleMap = new Dictionary<int, int>();
        var fontMap = new Dictionary<int, int>();

        foreach (var (sheet, areas) in scope)
        {
            var document = PackageParts.Load(zip, sheet.Part);
            var data = document?.Root?.Element(S + "sheetData");
            if (document?.Root is null || data is null)
                continue;
            // Links already written keep their place and are left alone; another
            // cell is not put under a second link.
            var existing = ExistingLinks(document.Root);
            var makeId = link is null ? null : PackageParts.IdMaker(zip, sheet.Part);

            // Links for this sheet alone, handed over with its document so the caller can add the
            // matching relationships.
            var written_ = new List<(string Guid, string File)>();
            foreach (var cell in data.Elements(S + "row").Elements(S + "c"))
            {
                var reference = (string?)cell.Attribute("r");
                if (reference is null || !TryCell(reference, out var row, out var column))
                    continue;
                // A null areas list means the whole sheet is in scope.
                if (areas is not null && !areas.Any(area => area.Contains(row, column)))
                    continue;
                var text = CellText(cell, shared);
                // Empty text, and cells CellText reads as nothing, are skipped before the matcher
                // sees them.
                if (string.IsNullOrEmpty(text))
                    continue;

                var where = $"{sheet.Name}!{reference}";
                var found = matcher.Find(text).ToList();
                // The same ID said twice in a cell counts once.
                var identifiers = found
                    .Select(match => match.Text)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A cell inside an existing link is only noted: no strays, finds or link are
                // reported for it.
                if (found.Count > 0 && existing.Any(range => range.Contains(row, column)))
                    scan.Note($"{where} is already a link, and is left as it is.");
                else
                {
                    foreach (var stray in matcher.Strays(text))
                        scan.Stray(stray, where);
                    foreach (var match in found)
                        scan.Found(match.Text, where, text[match.Index..(match.Index + match.Length)]);

                    // One link is the most a cell holds, so where the text names
                    // several, the first one that has a file makes it.
                    if (identifiers.Count > 1)
                        scan.Note($"{where} holds several IDs; a cell can have one link, so it goes to the first that has a file.");
                    if (link is not null && makeId is not null && found.Count > 0)
                        foreach (var match in found)
                        {
                            var file = link(match.Text);
                            if (file is null)
                                continue;
                            // The id comes from the sheet part's own relationships, so it must be
                            // made per sheet; makeId is null when no link is wanted.
                            var guid = makeId();
                            written_.Add((guid, file));
                            AddLink(document.Root, reference, guid);
                            // The styles part is loaded at most once, however many sheets and
                            // links there are.
                            if (styles is null)
                                styles = PackageParts.Load(zip, "xl/styles.xml");
                            if (styles?.Root is not null)
                                LinkLook(cell, styles.Root, styleMap, fontMap);
                            // Which worksheet each link is in, for the check
                            // afterwards to find each document again by.
                            written?.Add((match.Text, where, guid, sheet.Part));
                            break; // one link is the most a cell holds
                        }
                }
            }
            // Only what was actually written: a worksheet in scope often has no
            // file of ours in it, and rewriting those too would only churn them.
            if (written_.Count > 0)
                changed?.Add((sheet.Part, document, written_));
        }

        // Nothing is written back for the styles part until a cell actually got a
        // new look.
        if (styles is not null && styleMap.Count > 0)
            changed?.Add(("xl/styles.xml", styles, []));
    }

    // How many of the given relationship ids a sheet's hyperlinks name: the links
    // that were written and have survived the rest of the handling.
    public static int CountLinks(XDocument sheet, ISet<string> ids) => sheet.Root?
        .Element(S + "hyperlinks")?.Elements(S + "hyperlink")
        .Count(link => (string?)link.Attribute(PackageParts.R + "id") is { } id && ids.Contains(id)) ?? 0;

    // Where to look: nowhere but the named sheets, with no areas among them
    // meaning the whole of each; each sheet with the areas asked for in it; or
    // every sheet in the workbook.
    private static List<(Sheet, List<Area>?)> Scope(IReadOnlyList<Sheet> sheets, LinkOptions options, LinkScanBuilder scan)
    {
        var result = new List<(Sheet, List<Area>?)>();
        switch (options.Scope)
        {
            case SheetScope.All:
                result.AddRange(sheets.Select(sheet => (sheet, (List<Area>?)null)));
                break;
            case SheetScope.Chosen:
                foreach (var name in options.Sheets)
                {
                    var sheet = sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (sheet is null)
                        scan.Note($"There is no sheet called \"{name}\" in the workbook.");
                    else if (!result.Any(existing => existing.Item1 == sheet))
                        result.Add((sheet, null));
                }
                break;
            case SheetScope.Areas:
                // Sheet names are grouped without regard to case, so areas given for "Data" and
                // "DATA" end up on one sheet.
                foreach (var group in options.Areas.GroupBy(area => area.Sheet, StringComparer.OrdinalIgnoreCase))
                {
                    var sheet = sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, group.Key, StringComparison.OrdinalIgnoreCase));
                    if (sheet is null)
                    {
                        scan.Note($"There is no sheet called \"{group.Key}\" in the workbook.");
                        continue;
                    }
                    var areas = new List<Area>();
                    foreach (var area in group)
                        if (Area.TryParseList(area.Range, out var parsed))
                            areas.AddRange(parsed);
                        else
                            scan.Note($"\"{area.Range}\" on {sheet.Name} is not an area Excel would recognise, like C2:C300, A:A or 2:40.");
                    // A sheet whose areas all failed to parse is left out entirely rather than
                    // scanned whole.
                    if (areas.Count > 0)
                        result.Add((sheet, areas));
                }
                break;
        }
        return result;
    }

    // Where no link should be made, for the cells already holding one: a link's
    // reference may be several cells, as well as the single cell a link made here
    // covers.
    private static List<Area> ExistingLinks(XElement worksheet)
    {
        var areas = new List<Area>();
        foreach (var link in worksheet.Element(S + "hyperlinks")?.Elements(S + "hyperlink") ?? [])
        {
            var reference = (string?)link.Attribute("ref");
            if (reference is null)
                continue;
            // A space separates ranges, the way the commas of ours do.
            if (Area.TryParseList(reference.Replace(' ', ','), out var parsed))
                areas.AddRange(parsed);
        }
        return areas;
    }

    // A hyperlink row: the cell it covers and the relationship that holds its
    // target.
    private static void AddLink(XElement worksheet, string reference, string relationship)
    {
        var hyperlinks = worksheet.Element(S + "hyperlinks");
        if (hyperlinks is null)
        {
            hyperlinks = new XElement(S + "hyperlinks");
            // It goes where the schema says it belongs, which is not "after
            // everything else there is": the elements after it in the worksheet
            // are printing, page setup and drawings.
            var next = worksheet.Elements().FirstOrDefault(element
                => AfterHyperlinks.Contains(element.Name.LocalName));
            if (next is not null)
                next.AddBeforeSelf(hyperlinks);
            else
                worksheet.Add(hyperlinks);
        }
        // Links made here always name a single cell, so an existing hyperlinks list just gains one
        // row per link.
        hyperlinks.Add(new XElement(S + "hyperlink",
            new XAttribute("ref", reference),
            new XAttribute(PackageParts.R + "id", relationship)));
    }

    // The children of a worksheet that come after its hyperlinks, in the order
    // the schema fixes them; the sheet data and the rest come before.
    private static readonly string[] AfterHyperlinks =
    [
        "printOptions", "pageMargins", "pageSetup", "headerFooter", "rowBreaks", "colBreaks",
        "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing",
        "legacyDrawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst"
    ];

    // How a link is painted: a copy of the cell's format with a blue underlined
    // font in place of its own.
    private static void LinkLook(XElement cell, XElement styles, Dictionary<int, int> styleMap,
        Dictionary<int, int> fontMap)
    {
        if (styles.Element(S + "fonts") is not { } fonts || styles.Element(S + "cellXfs") is not { } formats)
            return;
        // A cell with no s attribute uses format 0.
        var index = int.TryParse((string?)cell.Attribute("s"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        // styleMap is keyed by the cell's old format index, so every cell of that format shares
        // one new format instead of adding one per link.
        if (!styleMap.TryGetValue(index, out var look))
        {
            // The new format's index is the count before it is added, so look = looks.Count is the
            // position formats.Add puts it at.
            var looks = formats.Elements(S + "xf").ToList();
            // An index outside cellXfs leaves the cell's look as it was; the link itself is still
            // written.
            if (index < 0 || index >= looks.Count)
                return;
            // The copy keeps the cell's alignment, borders and fill, so only the
            // font changes.
            var copy = new XElement(looks[index]);
            var fontId = int.TryParse((string?)copy.Attribute("fontId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) ? f : 0;
            // fontMap is keyed by the old font, so two formats using the same font share one blue
            // underlined copy.
            if (!fontMap.TryGetValue(fontId, out var font))
            {
                // The font is copied and given an underline and the hyperlink
                // blue, which is what Excel writes.
                var fontList = fonts.Elements(S + "font").ToList();
                // A font index outside the list falls back to an empty font, which gets only the
                // underline and the colour.
                var copyFont = fontId >= 0 && fontId < fontList.Count ? new XElement(fontList[fontId]) : new XElement(S + "font");
                // Any underline or colour the font had is removed first, so the copy holds exactly
                // one of each.
                copyFont.Element(S + "u")?.Remove();
                copyFont.Element(S + "color")?.Remove();
                // The elements a font has are in a fixed order, so the underline
                // and the colour go in where that order puts them; appended at the
                // end the part is not the schema and Excel will not open the file.
                PackageParts.InsertInOrder(copyFont, new XElement(S + "u"), FontOrder);
                PackageParts.InsertInOrder(copyFont, new XElement(S + "color", new XAttribute("rgb", "FF0563C1")), FontOrder);
                fonts.Add(copyFont);
                // Likewise the new font's index is the font count before the add; with 3 fonts the
                // copy is font 3 and count becomes 4.
                font = fontList.Count;
                fontMap[fontId] = font;
                fonts.SetAttributeValue("count", font + 1);
            }
            copy.SetAttributeValue("fontId", font);
            copy.SetAttributeValue("applyFont", "1");
            formats.Add(copy);
            look = looks.Count;
            styleMap[index] = look;
            formats.SetAttributeValue("count", look + 1);
        }
        // The cell points at the new format; its value and type are unchanged.
        cell.SetAttributeValue("s", look);
    }

    // The order a font's children come in, which is the order the schema
    // requires.
    private static readonly string[] FontOrder =
    [
        "b", "i", "strike", "condense", "extend", "outline", "shadow", "u", "vertAlign", "sz",
        "color", "name", "family", "charset", "scheme"
    ];

    // A cell reference, which is what a link keys; r1c1 references and whole rows
    // or columns do not name one place, so they are left out.
    public static bool TryCell(string reference, out int row, out int column)
    {
        row = 0;
        column = 0;
        var match = CellPattern().Match(reference);
        if (!match.Success)
            return false;
        column = ColumnNumber(match.Groups[1].Value);
        return int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out row)
            && row > 0 && column > 0;
    }

    public static int ColumnNumber(string letters)
    {
        // "A" is 1 and "Z" 26, with no zero digit, and Excel's grid ends at XFD,
        // 16 384.
        var value = 0;
        foreach (var c in letters.ToUpperInvariant())
        {
            // Bijective base 26: "AA" is 1*26+1 = 27 and "XFD" is 24*676+6*26+4 = 16 384. The
            // check inside the loop stops a four-letter run before it grows, and returns 0 as "not
            // a column".
            value = value * 26 + (c - 'A' + 1);
            if (value > 16384)
                return 0;
        }
        return value;
    }

    // A cell reference with optional absolute markers.
    [GeneratedRegex(@"^\$?([A-Za-z]{1,3})\$?(\d{1,7})$", RegexOptions.CultureInvariant)]
    private static partial Regex CellPattern();

    [GeneratedRegex(@"^\$?([A-Za-z]{1,3})$", RegexOptions.CultureInvariant)]
    private static partial Regex ColumnPattern();

    [GeneratedRegex(@"^\$?(\d{1,7})$", RegexOptions.CultureInvariant)]
    private static partial Regex RowPattern();
}
