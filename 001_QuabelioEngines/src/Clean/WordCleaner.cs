using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Quabelio.Engines.Clean;

/// <summary>
/// Makes a clean copy of a Word (.docx) file: its tracked changes accepted, its comments taken
/// out and the names in its properties emptied, as the options ask. The copy is opened again and
/// checked; the original is only ever read.
/// </summary>
public static class WordCleaner
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    /// <summary>What a tracked change is made of: kept as it now reads, taken out, or only a record of old formatting.</summary>
    static readonly string[] Inserted = ["ins", "moveTo"];
    static readonly string[] Deleted = ["del", "moveFrom"];
    static readonly string[] Formatting = ["rPrChange", "pPrChange", "sectPrChange", "tblPrChange", "trPrChange", "tcPrChange", "tblGridChange", "tblPrExChange", "numberingChange"];
    static readonly string[] Markers = ["moveFromRangeStart", "moveFromRangeEnd", "moveToRangeStart", "moveToRangeEnd", "cellIns", "cellDel",
        "customXmlInsRangeStart", "customXmlInsRangeEnd", "customXmlDelRangeStart", "customXmlDelRangeEnd"];
    static readonly string[] CommentParts = ["word/comments.xml", "word/commentsExtended.xml", "word/commentsIds.xml", "word/commentsExtensible.xml"];

    /// <summary>Only a .docx is a zip of XML parts the cleaner can rewrite.</summary>
    public static bool CanClean(string path) => string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes the clean copy into <paramref name="outputFolder"/> under the file's own name (made unique).</summary>
    public static CleanResult Clean(string source, string outputFolder, CleanOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        if (!CanClean(source)) return new CleanResult { SourcePath = source, Problem = "Only a .docx can be cleaned." };
        if (!File.Exists(source)) return new CleanResult { SourcePath = source, Problem = "The file is not there any more." };

        string before;
        byte[] bytes;
        try
        {
            before = FileHash.Sha256(source);
            bytes = File.ReadAllBytes(source);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CleanResult { SourcePath = source, Problem = "It could not be read: " + exception.Message };
        }

        int accepted = 0, comments = 0;
        var properties = new List<string>();
        var failures = new List<string>();
        using var copy = new MemoryStream();
        copy.Write(bytes);
        try
        {
            using var zip = new ZipArchive(copy, ZipArchiveMode.Update, leaveOpen: true);
            foreach (ZipArchiveEntry entry in zip.Entries.Where(IsWordPart).ToList())
            {
                XDocument document;
                try { document = Load(entry); }
                catch (XmlException) { failures.Add(entry.FullName + " could not be read, so it is as it was."); continue; }
                int changes = options.AcceptChanges ? Accept(document) : 0;
                int anchors = options.RemoveComments ? Uncomment(document) : 0;
                accepted += changes;
                if (changes + anchors > 0) Save(entry, document);
            }
            if (options.RemoveComments) comments = RemoveComments(zip);
            if (options.RemoveAuthors) properties.AddRange(Unname(zip));
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            return new CleanResult { SourcePath = source, Problem = "It could not be opened as a Word file: " + exception.Message };
        }

        Directory.CreateDirectory(outputFolder);
        string output = OutputFiles.Unique(outputFolder, Path.GetFileName(source));
        File.WriteAllBytes(output, copy.ToArray());
        failures.AddRange(Check(output, options));

        return new CleanResult
        {
            SourcePath = source,
            OutputPath = output,
            ChangesAccepted = accepted,
            CommentsRemoved = comments,
            PropertiesRemoved = properties,
            Failures = failures,
            SourceUnchanged = File.Exists(source) && FileHash.Sha256(source) == before,
        };
    }

    /// <summary>The parts that hold the text: the body, headers, footers, notes and comments.</summary>
    static bool IsWordPart(ZipArchiveEntry entry) =>
        entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase)
        && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
        && !entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Accepts every tracked change in the part, and says how many there were.</summary>
    static int Accept(XDocument document)
    {
        var found = document.Descendants().Where(element => element.Name.Namespace == W).ToList();
        int count = 0;
        foreach (XElement element in found)
        {
            string name = element.Name.LocalName;
            if (Inserted.Contains(name))
            {
                // An insertion stays as it reads now, no longer marked. Its nodes are moved, not
                // copied, so a change found inside it is the one left in the document.
                var kept = element.Nodes().ToList();
                kept.ForEach(node => node.Remove());
                element.ReplaceWith(kept);
            }
            else if (Deleted.Contains(name))
            {
                // A deleted table row goes with its mark; deleted text goes with the mark around it.
                (element.Parent?.Name == W + "trPr" ? element.Parent.Parent! : element).Remove();
            }
            else if (Formatting.Contains(name))
            {
                // The formatting as it was before the change is dropped; the formatting now stays.
                element.Remove();
            }
            else
            {
                if (Markers.Contains(name)) element.Remove();
                continue;
            }
            count++;
        }
        return count;
    }

    /// <summary>Takes the comment marks out of the text, and a run left with nothing but its formatting.</summary>
    static int Uncomment(XDocument document)
    {
        var anchors = document.Descendants().Where(element => element.Name == W + "commentRangeStart"
            || element.Name == W + "commentRangeEnd" || element.Name == W + "commentReference").ToList();
        foreach (XElement anchor in anchors)
        {
            XElement? run = anchor.Parent?.Name == W + "r" ? anchor.Parent : null;
            anchor.Remove();
            if (run is not null && run.Elements().All(element => element.Name == W + "rPr")) run.Remove();
        }
        return anchors.Count;
    }

    /// <summary>Deletes the comment parts, with the links to them, and says how many comments and replies they held.</summary>
    static int RemoveComments(ZipArchive zip)
    {
        int count = zip.GetEntry("word/comments.xml") is { } entry ? Load(entry).Descendants(W + "comment").Count() : 0;
        foreach (string part in CommentParts)
            zip.GetEntry(part)?.Delete();

        Rewrite(zip, "word/_rels/document.xml.rels", document => document.Root!.Elements()
            .Where(relation => CommentParts.Contains("word/" + Path.GetFileName((string?)relation.Attribute("Target") ?? string.Empty), StringComparer.OrdinalIgnoreCase)));
        Rewrite(zip, "[Content_Types].xml", document => document.Root!.Elements()
            .Where(type => CommentParts.Contains(((string?)type.Attribute("PartName") ?? string.Empty).TrimStart('/'), StringComparer.OrdinalIgnoreCase)));
        return count;
    }

    /// <summary>Empties the names, company and revision count in the file's properties, and drops its custom properties.</summary>
    static List<string> Unname(ZipArchive zip)
    {
        var emptied = new List<string>();
        (string Part, string Element, string Said)[] named =
        [
            ("docProps/core.xml", "creator", "Author"), ("docProps/core.xml", "lastModifiedBy", "Last saved by"),
            ("docProps/core.xml", "revision", "Revision"), ("docProps/app.xml", "Company", "Company"),
            ("docProps/app.xml", "Manager", "Manager"), ("docProps/custom.xml", "property", "Custom properties"),
        ];
        foreach (var part in named.GroupBy(each => each.Part))
        {
            Rewrite(zip, part.Key, document =>
            {
                var found = new List<XElement>();
                foreach (var (_, element, said) in part)
                {
                    var holding = document.Descendants().Where(each => each.Name.LocalName == element && each.Value.Trim().Length > 0).ToList();
                    if (holding.Count > 0) emptied.Add(said);
                    if (element == "property") found.AddRange(holding);
                    else holding.ForEach(each => each.Value = string.Empty);
                }
                return found;
            });
        }
        return emptied;
    }

    /// <summary>Loads a part, takes out what <paramref name="remove"/> picks, and saves it again.</summary>
    static void Rewrite(ZipArchive zip, string part, Func<XDocument, IEnumerable<XElement>> remove)
    {
        if (zip.GetEntry(part) is not { } entry) return;
        XDocument document = Load(entry);
        remove(document).ToList().ForEach(element => element.Remove());
        Save(entry, document);
    }

    /// <summary>Opens the copy again: what was to be taken out must be gone.</summary>
    static List<string> Check(string path, CleanOptions options)
    {
        var problems = new List<string>();
        using ZipArchive zip = ZipFile.OpenRead(path);
        var names = zip.Entries.Where(IsWordPart).SelectMany(entry => Load(entry).Descendants().Where(element => element.Name.Namespace == W))
            .Select(element => element.Name.LocalName).ToList();
        int tracked = names.Count(name => Inserted.Contains(name) || Deleted.Contains(name) || Formatting.Contains(name));
        if (options.AcceptChanges && tracked > 0)
            problems.Add(Counts.Of(tracked, "tracked change") + " still in the copy.");
        if (options.RemoveComments && (zip.GetEntry("word/comments.xml") is not null || names.Contains("commentReference")))
            problems.Add("Comments are still in the copy.");
        if (options.RemoveAuthors && zip.GetEntry("docProps/core.xml") is { } core
            && Load(core).Descendants().Any(element => element.Name.LocalName is "creator" or "lastModifiedBy" && element.Value.Trim().Length > 0))
            problems.Add("An author's name is still in the copy's properties.");
        return problems;
    }

    static XDocument Load(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using XmlReader reader = XmlReader.Create(stream, Settings);
        return XDocument.Load(reader);
    }

    static void Save(ZipArchiveEntry entry, XDocument document)
    {
        using Stream stream = entry.Open();
        stream.SetLength(0);
        document.Save(stream, SaveOptions.DisableFormatting);
    }
}
