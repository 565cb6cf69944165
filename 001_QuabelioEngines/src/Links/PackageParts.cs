using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Quabelio.Engines.Links;

/// <summary>
/// The Open XML half of the link-pasters: opening one part of a package with hostile input refused
/// up front, following a part's relationship file, and writing an external hyperlink relationship a
/// viewer is allowed to follow.
/// </summary>
/// <remarks>
/// A <c>.docx</c> is a zipped bag of XML parts, and reading one with plain XmlDocument is an
/// invitation to an XXE expansion bomb. Every part this touches is opened through a reader that
/// prohibits DTDs and external entities, so a crafted file comes back as a clean load error rather
/// than as a read of another file.
///
/// A paragraph's content model is fixed, so a new child is placed by its position in that model
/// rather than appended - an element dropped after a trailing <c>&lt;w:bookmarkEnd/&gt;</c> can
/// land out of order.
/// </remarks>
internal static class PackageParts
{
	public const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
	public const string HyperlinkType =
		"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink";

	public static readonly XNamespace R =
		"http://schemas.openxmlformats.org/officeDocument/2006/relationships";

	private static readonly XNamespace Rel = RelationshipsNs;
	private static readonly XNamespace ContentTypes =
		"http://schemas.openxmlformats.org/package/2006/content-types";

	/// <summary>One part's XML, or null when the part is absent.</summary>
	public static XDocument? Load(ZipArchive zip, string partName)
	{
		var entry = zip.GetEntry(partName);
		if (entry is null)
			return null;
		using var stream = entry.Open();
		// Prohibiting DTDs and dropping the resolver makes a part with a doctype fail as an
		// XmlException instead of expanding entities or fetching other files.
		var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
		using var reader = XmlReader.Create(stream, settings);
		// Whitespace is preserved so text in runs keeps its spaces when the part is saved back.
		return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
	}

	/// <summary>Writes a part's XML back into the package.</summary>
	public static void Save(ZipArchive zip, string partName, XDocument document)
	{
		// An entry cannot be rewritten in place, so the old one is deleted and a fresh one created
		// under the same name; without the delete the archive would hold two entries of that name.
		zip.GetEntry(partName)?.Delete();
		using var stream = zip.CreateEntry(partName, CompressionLevel.Optimal).Open();
		// UTF-8 without a byte order mark, and no indenting, since added whitespace could become
		// visible text inside a paragraph.
		var settings = new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = false };
		using var writer = XmlWriter.Create(stream, settings);
		document.Save(writer);
	}

	/// <summary>The relationship file of a part: <c>word/_rels/document.xml.rels</c>.</summary>
	public static string RelsPath(string partName)
	{
		var slash = partName.LastIndexOf('/');
		// A part at the root gets a rels file in a root _rels folder; "word/document.xml" gives
		// "word/_rels/document.xml.rels".
		return slash < 0
			? "_rels/" + partName + ".rels"
			: partName[..slash] + "/_rels/" + partName[(slash + 1)..] + ".rels";
	}

	/// <summary>
	/// A relationship's target resolved against the part that declared it, with the package root
	/// first segment dropped, so it names an entry in the archive.
	/// </summary>
	public static string ResolvePart(string fromPart, string target)
	{
		// A leading slash means the target is relative to the package root, so only the slash is
		// removed.
		if (target.StartsWith('/'))
			return target.TrimStart('/');
		var directory = fromPart.Contains('/', StringComparison.Ordinal)
			? fromPart[..fromPart.LastIndexOf('/')]
			: string.Empty;
		var parts = ((directory.Length > 0 ? directory + "/" + target : target))
			.Split('/')
			.ToList();
		var resolved = new List<string>();
		foreach (var part in parts)
		{
			if (part == "..")
			{
				// A ".." above the root is dropped rather than kept, so "../../media/a.png" from
				// "word/document.xml" resolves to "media/a.png" and never escapes the archive.
				if (resolved.Count > 0)
					resolved.RemoveAt(resolved.Count - 1);
				continue;
			}
			if (part is not ("" or "."))
				resolved.Add(part);
		}
		return string.Join('/', resolved);
	}

	/// <summary>Every relationship of a part, by id, with its type, target and whether it is external.</summary>
	public static Dictionary<string, (string Type, string Target, bool External)>
		Relationships(ZipArchive zip, string partName)
	{
		var rels = new Dictionary<string, (string, string, bool)>(StringComparer.Ordinal);
		var document = Load(zip, RelsPath(partName));
		if (document?.Root is null)
			return rels;
		foreach (var node in document.Root.Elements(Rel + "Relationship"))
		{
			var id = (string?)node.Attribute("Id");
			// A relationship without an Id cannot be referenced, so it is skipped; a repeated Id
			// keeps the last one read.
			if (id is null)
				continue;
			rels[id] = ((string?)node.Attribute("Type") ?? string.Empty,
				(string?)node.Attribute("Target") ?? string.Empty,
				string.Equals((string?)node.Attribute("TargetMode"), "External",
					StringComparison.OrdinalIgnoreCase));
		}
		return rels;
	}

	/// <summary>Adds external hyperlink relationships to a part's rels file, creating it if needed.</summary>
	public static void AddHyperlinks(ZipArchive zip, string partName,
		IReadOnlyList<(string Id, string Target)> links)
	{
		if (links.Count == 0)
			return;
		var relsPath = RelsPath(partName);
		// A missing rels file is started empty, so the first link on a part creates it.
		var document = Load(zip, relsPath) ?? new XDocument(
			new XDeclaration("1.0", "UTF-8", "yes"),
			new XElement(Rel + "Relationships"));
		foreach (var (id, target) in links)
		{
			document.Root!.Add(new XElement(Rel + "Relationship",
				new XAttribute("Id", id),
				new XAttribute("Type", HyperlinkType),
				new XAttribute("Target", target),
				new XAttribute("TargetMode", "External")));
		}
		Save(zip, relsPath, document);
		// Called after saving the rels file, so a package that never had a rels default gains one
		// as soon as a rels entry exists.
		EnsureRelsContentType(zip);
	}

	/// <summary>A function returning a relationship id this part does not already use.</summary>
	public static Func<string> IdMaker(ZipArchive zip, string partName)
	{
		var used = Relationships(zip, partName).Keys.ToHashSet(StringComparer.Ordinal);
		var next = 1;
		return () =>
		{
			string id;
			do
			{
				// The prefix keeps these ids apart from the usual rIdN numbering; with "rIdLW1"
				// and "rIdLW2" already used, the first call returns "rIdLW3".
				id = "rIdLW" + next++;
			} while (!used.Add(id));
			return id;
		};
	}

	/// <summary>
	/// A package written without the rels default cannot be opened by Word at all, so once anything
	/// hangs from a relationship file the content types gain one if they lack it.
	/// </summary>
	private static void EnsureRelsContentType(ZipArchive zip)
	{
		var content = Load(zip, "[Content_Types].xml");
		if (content?.Root is null)
			return;
		var hasDefault = content.Root.Elements(ContentTypes + "Default")
			.Any(item => string.Equals((string?)item.Attribute("Extension"), "rels",
				StringComparison.OrdinalIgnoreCase));
		if (!hasDefault)
		{
			// A Default is placed first so it sits ahead of the Override elements.
			content.Root.AddFirst(new XElement(ContentTypes + "Default",
				new XAttribute("Extension", "rels"),
				new XAttribute("ContentType",
					"application/vnd.openxmlformats-package.relationships+xml")));
			Save(zip, "[Content_Types].xml", content);
		}
	}

	/// <summary>
	/// Inserts a child where its name falls in a content model's own sequence rather than where
	/// order happens to allow it: after the last sibling ranked no later, else before the first
	/// sibling ranked later, else at the end.
	/// </summary>
	public static void InsertInOrder(XElement parent, XElement child, IReadOnlyList<string> order)
	{
		// A name not in the order ranks -1, so no sibling counts as no later and the child goes
		// before the first ranked sibling, or at the end.
		var rank = IndexOf(order, child.Name.LocalName);
		var after = parent.Elements().LastOrDefault(existing =>
		{
			var index = IndexOf(order, existing.Name.LocalName);
			// Unranked siblings are ignored, so the child lands after the last known sibling it
			// may follow, even if unknown elements come after it.
			return index >= 0 && index <= rank;
		});
		if (after is not null)
		{
			after.AddAfterSelf(child);
			return;
		}
		var before = parent.Elements().FirstOrDefault(existing =>
			IndexOf(order, existing.Name.LocalName) > rank);
		if (before is not null)
		{
			before.AddBeforeSelf(child);
			return;
		}
		parent.Add(child);
	}

	private static int IndexOf(IReadOnlyList<string> order, string name)
	{
		for (var i = 0; i < order.Count; i++)
			if (order[i] == name)
				return i;
		return -1;
	}
}
