using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Quabelio.Engines.Links;

/// <summary>
/// Adds hyperlinks to the visible text of a .docx: the body and, when asked, the headers,
/// the footers, and the footnotes and endnotes. An ID can run across several plain runs of a
/// paragraph, so the runs are split where it starts and where it ends, and everything between
/// is wrapped in one link. A run that holds a bookmark, a picture or anything else beside its
/// text is not changed, and neither is a run inside a field. Linking is additive.
/// </summary>
internal static partial class WordLinker
{
    /// <summary>The parts of a package that take links: the body first, then, when
    /// <paramref name="extras"/> is asked for, its headers, footers, footnotes and endnotes.</summary>
    public static IEnumerable<(string part, string label)> Parts(ZipArchive zip, bool extras)
    {
        // The body is listed only when the package has one, and always ahead of the other parts.
        if (zip.GetEntry("word/document.xml") is not null)
        {
            yield return ("word/document.xml", "Body");
        }

        // Without extras only the body is linked, so the entry names are never walked.
        if (!extras)
        {
            yield break;
        }

        // Ordinal comparison: the default is culture-aware, and a culture that ignores case
        // would list the parts in a different order from one machine to the next.
        foreach (ZipArchiveEntry entry in zip.Entries.OrderBy(entry => entry.FullName, StringComparer.Ordinal))
        {
            Match match = PartName().Match(entry.FullName);
            if (match.Success)
            {
                string kind = match.Groups[1].Value;
                // The noun is the kind with a capital and no trailing "s", so "footnotes" gives
                // "Footnote" and "header" with "2" gives "Header 2".
                string noun = char.ToUpperInvariant(kind[0]) + kind[1..].TrimEnd('s');
                yield return (entry.FullName, match.Groups[2].Value.Length > 0 ? noun + " " + match.Groups[2].Value : noun);
            }
        }
    }

    [GeneratedRegex("^word/(header|footer|footnotes|endnotes)(\\d*)\\.xml$", RegexOptions.CultureInvariant)]
    private static partial Regex PartName();

    /// <summary>
    /// Links the IDs found in one part, reports each ID, stray and existing link to
    /// <paramref name="scan"/>, and returns whether anything was linked. <paramref name="link"/>
    /// turns an ID and its place into the relationship to point it at, or null when nothing
    /// can be done with it; <paramref name="label"/> names the part, for the report.
    /// </summary>
    public static bool Process(XDocument document, string label, IdMatcher matcher,
        LinkScanBuilder scan, Func<string, string, string?> link)
    {
        bool changed = false;
        int paragraphs = 0;

        // Each table's place among the tables of this part, by its place in document order.
        System.Collections.Generic.Dictionary<XElement, int> tableStane = document.Descendants(W + "tbl").Select((table, index) => (table, index)).ToDictionary(pair => pair.table, pair => pair.index + 1);

        // Linking splices new elements into a paragraph, so the paragraphs are listed
        // before any of them is changed.
        foreach (XElement paragraph in document.Descendants(W + "p").ToList())
        {
            XElement? row = paragraph.Ancestors(W + "tr").FirstOrDefault();
            string place;
            if (row is not null && row.Parent is { } table && tableStane.TryGetValue(table, out int number))
            {
                // The row number counts only the rows that sit directly in this table, so "row 3"
                // means the third row of the table the paragraph is in.
                int rowNumber = table.Elements(W + "tr").TakeWhile(each => each != row).Count() + 1;
                place = $"{label}, table {number}, row {rowNumber}";
            }
            else
            {
                // Paragraphs in tables are not counted, so "paragraph 4" is the fourth paragraph
                // outside any table.
                paragraphs++;
                place = $"{label}, paragraph {paragraphs}";
            }

            // An ID already as a link is left as it is, so a second run cannot point
            // an ID somewhere new.
            bool existing = paragraph.Elements(W + "hyperlink")
                .Any(existing => matcher.Find(Text(existing)).Any());

            // Each group is matched on its own, so an ID cut by a field, a bookmark or a picture
            // run is never found as one.
            foreach (List<XElement> group in Chunks(paragraph))
            {
                changed |= Chunk(group, place, matcher, scan, link);
            }

            if (existing)
            {
                scan.Note($"{place}: an ID there is already a link, and is left as it is.");
            }
        }

        return changed;
    }

    /// <summary>The text that would be printed, in the order it would be printed.</summary>
    public static string VisibleText(XDocument document) => string.Concat(document.Descendants(W + "t").Select(text => text.Value));

    /// <summary>The links already in <paramref name="document"/> that point at one of
    /// <paramref name="ids"/>.</summary>
    public static int CountLinks(XDocument document, ISet<string> ids) => document.Descendants(W + "hyperlink").Count(link =>
    {
        string? id = (string?)link.Attribute(PackageParts.R + "id");
        return id is not null && ids.Contains(id);
    });

    /// <summary>The text an element would print, ignoring what is marked for deletion.</summary>
    private static string Text(XElement element) =>
        string.Concat(element.Descendants(W + "t").Select(text => text.Value));

    /// <summary>
    /// The paragraph cut where a link can be added: each run carrying nothing beside its own
    /// text, and any field the author wrote into the paragraph — which is walked without being
    /// changed and is not joined to the text either side of it. A run that carries a bookmark,
    /// a drawing or anything else is left untouched, and so are the runs inside a field,
    /// however plain they are.
    /// </summary>
    private static IEnumerable<List<XElement>> Chunks(XElement paragraph)
    {
        List<XElement> group = new();
        int depth = 0;

        foreach (XElement child in paragraph.Elements().ToList())
        {
            if (child.Name == W + "r")
            {
                // A "begin" and an "end" can share one run, so the depth is read from both —
                // after this run is assigned to its place, which is the field that opens in it.
                bool opens = child.Elements(W + "fldChar").Any(field => (string?)field.Attribute(W + "fldCharType") == "begin");
                bool ends = child.Elements(W + "fldChar").Any(field => (string?)field.Attribute(W + "fldCharType") == "end");

                if (opens)
                {
                    // The plain runs before a field are closed off before the depth rises, so no
                    // match spans into the field.
                    if (group.Count > 0)
                    {
                        yield return group;
                        group = new();
                    }

                    depth++;
                }

                // Only a plain run may take a link: one holding a bookmark, a picture or a tab
                // cannot be cut, and a run inside a field cannot both stay in it and take one
                // — so each breaks the group it would join, and nothing between two fields
                // or a field and an ID is offered to a match across them.
                if (depth == 0 && IsPlain(child))
                {
                    group.Add(child);
                }
                else if (group.Count > 0)
                {
                    yield return group;
                    group = new();
                }

                if (ends)
                {
                    // An "end" with no "begin" before it leaves the depth at zero rather than
                    // below it.
                    depth = Math.Max(0, depth - 1);
                }
            }
            else if (child.Name != W + "proofErr" && child.Name != W + "bookmarkStart" && child.Name != W + "bookmarkEnd" && group.Count > 0)
            {
                yield return group;
                group = new();
            }
        }

        if (group.Count > 0)
        {
            yield return group;
        }
    }

    private static bool IsPlain(XElement run)
    {
        List<XElement> content = run.Elements().Where(element => element.Name != W + "rPr").ToList();
        // Only a run whose sole content beside its properties is one text element counts as plain.
        return content.Count == 1 && content[0].Name == W + "t";
    }

    private static string RunText(XElement run) => run.Element(W + "t")!.Value;

    private static void SetText(XElement run, string text)
    {
        XElement target = run.Element(W + "t")!;
        target.Value = text;

        // Without xml:space="preserve", leading or trailing spaces in the text would be dropped
        // when it is read back.
        if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1])))
        {
            target.SetAttributeValue(Xml + "space", "preserve");
        }
    }

    /// <summary>
    /// Splits the runs where a match starts and where it ends, and wraps everything between
    /// in one hyperlink.
    /// </summary>
    private static bool Chunk(List<XElement> runs, string place, IdMatcher matcher,
        LinkScanBuilder scan, Func<string, string, string?> link)
    {
        List<string> texts = runs.Select(RunText).ToList();
        string joined = string.Concat(texts);

        List<(int start, int length, string id)> candidates = matcher.Find(joined).ToList();

        foreach (string stray in matcher.Strays(joined))
        {
            scan.Stray(stray, place);
        }

        foreach ((int start, int length, string id) in candidates)
        {
            scan.Found(id, place, joined.Substring(start, length));
        }

        // A null callback still reports every ID and stray, but changes nothing.
        if (link is null || candidates.Count == 0)
        {
            return false;
        }

        bool changed = false;

        // Matches are linked from the last to the first, so the positions of those still
        // to come stay valid while the runs after them are rebuilt.
        foreach ((int start, int length, string id) in ((IEnumerable<(int, int, string)>)candidates).Reverse())
        {
            string? relationship = link(id, place);
            if (relationship is null)
            {
                // An ID that the callback cannot place keeps its plain text.
                continue;
            }

            (int first, int firstOffset) = Locate(texts, start);
            (int last, int lastOffset) = Locate(texts, start + length - 1);

            XElement lastRun = runs[last];

            // The last run is split before the first, and its text is trimmed, so when both ends
            // fall in one run the first split sees the shortened text. For "abcXYZdef" with a
            // match at 3 of length 3, "def" is split off first, then "abc", leaving "XYZ".
            if (lastOffset + 1 < texts[last].Length)
            {
                XElement rest = new(lastRun);
                SetText(rest, texts[last][(lastOffset + 1)..]);
                SetText(lastRun, texts[last][..(lastOffset + 1)]);
                lastRun.AddAfterSelf(rest);
                texts[last] = texts[last][..(lastOffset + 1)];
            }

            XElement firstRun = runs[first];
            XElement? leading = null;

            // A match that starts at the start of its run needs no leading piece.
            if (firstOffset > 0)
            {
                leading = new(firstRun);
                SetText(leading, texts[first][..firstOffset]);
                SetText(firstRun, texts[first][firstOffset..]);
                firstRun.AddBeforeSelf(leading);
            }

            // Everything from the first run taken to the last, the nodes between them included.
            var linked = new List<XNode> { firstRun };
            if (!ReferenceEquals(firstRun, lastRun))
            {
                linked.AddRange(firstRun.NodesAfterSelf().TakeWhile(node => !ReferenceEquals(node, lastRun)));
                linked.Add(lastRun);
            }

            XElement hyperlink = new(W + "hyperlink",
                new XAttribute(PackageParts.R + "id", relationship),
                new XAttribute(W + "history", "1"));

            // The link goes where the first run taken stood, before the runs are moved into it.
            firstRun.AddBeforeSelf(hyperlink);

            // Each run moved into the link takes the link look.
            foreach (XNode node in linked)
            {
                node.Remove();

                if (node is XElement run && run.Name == W + "r")
                {
                    LinkLook(run);
                }

                hyperlink.Add(node);
            }

            if (leading is not null)
            {
                // The leading piece takes the slot of the run it was cut from, so earlier matches
                // still find their text by position.
                runs[first] = leading;
                texts[first] = texts[first][..firstOffset];
            }

            // Every run from the first one taken on is now in the link or after it, and the
            // matches still to come all lie before it.
            runs.RemoveRange(first + 1, runs.Count - first - 1);
            texts.RemoveRange(first + 1, texts.Count - first - 1);

            if (leading is null)
            {
                // With no leading piece, the first run itself went into the link, so it is dropped
                // from the lists too.
                runs.RemoveAt(first);
                texts.RemoveAt(first);
            }

            changed = true;
        }

        return changed;
    }

    /// <summary>The run a position within the whole text falls in, and how far into it.</summary>
    private static (int run, int offset) Locate(List<string> texts, int position)
    {
        int start = 0;

        for (int index = 0; index < texts.Count; index++)
        {
            if (position < start + texts[index].Length)
            {
                return (index, position - start);
            }

            start += texts[index].Length;
        }

        // A position past the end falls back to the last character of the last run.
        return (texts.Count - 1, Math.Max(0, texts[^1].Length - 1));
    }

    /// <summary>
    /// Gives a run Word's own link look: a blue colour and a single underline, in place of
    /// any colour or underline it had.
    /// </summary>
    private static void LinkLook(XElement run)
    {
        XElement? properties = run.Element(W + "rPr");
        if (properties is null)
        {
            properties = new XElement(W + "rPr");
            run.AddFirst(properties);
        }

        // A second color or u would make the properties invalid, so any already there goes first.
        properties.Element(W + "color")?.Remove();
        properties.Element(W + "u")?.Remove();

        // The colour and underline are set directly on the run rather than through a character
        // style.
        PackageParts.InsertInOrder(properties, new XElement(W + "color", new XAttribute(W + "val", "0563C1")), RunPropertyOrder);
        PackageParts.InsertInOrder(properties, new XElement(W + "u", new XAttribute(W + "val", "single")), RunPropertyOrder);
    }

    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private static readonly XNamespace Xml = XNamespace.Xml;

    /// <summary>The order of a run's properties — where each must go, rather than to its end.</summary>
    private static readonly string[] RunPropertyOrder =
    [
        "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike",
        "outline", "shadow", "emboss", "imprint", "noProof", "snapToGrid", "vanish", "webHidden",
        "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect",
        "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout",
        "specVanish", "oMath",
    ];
}
