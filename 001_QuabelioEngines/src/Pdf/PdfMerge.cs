using PdfSharp.Pdf.IO;

namespace Quabelio.Engines.Pdf;

/// <summary>One bookmark in the tree a merge is given: where it comes from, its label, and what hangs
/// off it.</summary>
/// <param name="Path">The PDF the bookmark runs to; <c>null</c> for a group bookmark that only holds others.</param>
/// <param name="Title">Its bookmark label.</param>
/// <param name="Children">Bookmarks nested under this one.</param>
/// <param name="PageOffset">How far inside <paramref name="Path"/> the section begins, in pages.</param>
public sealed record MergePart (string? Path, string Title, IReadOnlyList<MergePart> Children, int PageOffset = 0);

/// <summary>One bookmark in the merged document: its label, the 1-based page it opens on, how many pages
/// it spans, and what hangs off it.</summary>
/// <param name="FirstPage">1-based, as a reader sees the page.</param>
/// <param name="Pages">0 for a group bookmark that points at no pages of its own.</param>
public sealed record MergedPart (string Title, int FirstPage, int Pages, IReadOnlyList<MergedPart> Children);

/// <summary>The result of a merge: its total size and the tree it wrote.</summary>
/// <param name="Parts">Top-level bookmarks only; their children are under them.</param>
public sealed record MergeResult (int Pages, IReadOnlyList<MergedPart> Parts);

/// Joins several PDFs into one, giving each of them a bookmark with children.
public static class PdfMerge
{
	/// <summary>Joins <paramref name="parts"/>, in order, into a single PDF.</summary>
	public static MergeResult Merge (IReadOnlyList <MergePart> parts, string outputPath)
	{
		ArgumentNullException.ThrowIfNull (parts);

		PdfFonts.EnsureConfigured ();

		using var merged = new PdfSharp.Pdf.PdfDocument ();
		merged.Info.Creator = "Quabelio";

		var tree = new List <MergedPart> ();

		foreach (var part in parts)
		{
			if (part.Path is null)
			{
				throw new InvalidOperationException ($"'{part.Title}' has no file, and only nested bookmarks may be without one.");
			}

			// Read the page count before appending, so the difference is this file's size. For
			// example, if 5 pages are already merged and the file adds 3, the file starts at
			// 0-based page 5, which is page 6 to a reader, and spans 3 pages.
			var firstZeroBased = merged.PageCount;
			Append (merged, part.Path);
			var pages = merged.PageCount - firstZeroBased;

			if (pages == 0)
			{
				throw new InvalidDataException ($"'{part.Title}' has no pages.");
			}

			var node = merged.Outlines.Add (part.Title, merged.Pages [firstZeroBased], opened: true);
			// The last page passed is this file's own last page, so child bookmarks can never
			// point into a later file.
			var children = AddChildren (merged, node, part.Children, firstZeroBased, merged.PageCount - 1);

			tree.Add (new MergedPart (part.Title, firstZeroBased + 1, pages, children));
		}

		// This line is reached only when parts is empty, because any file without pages has
		// already thrown.
		if (merged.PageCount == 0)
		{
			throw new InvalidDataException ("There were no pages to put together.");
		}

		// Open the document on its bookmarks rather than its first page.
		merged.PageMode = PdfSharp.Pdf.PdfPageMode.UseOutlines;

		var pageCount = merged.PageCount;
		merged.Save (outputPath);

		return new MergeResult (pageCount, tree);
	}

	/// <summary>This bookmark as one of another bookmark's children, carrying its own children and
	/// pointing at the page it opens on.</summary>
	public static MergePart AsChild (MergedPart part)
	{
		var title = part.Title;

		var children = new List <MergePart> ();

		children.AddRange (part.Children.Select (AsChild));

		// FirstPage is 1-based and the offset is 0-based, so page 1 becomes offset 0. Path is
		// null, so this part is accepted only as a child, since Merge throws on a top-level part
		// without a file.
		return new MergePart (null, title, children.AsReadOnly (), PageOffset: part.FirstPage - 1);
	}

	/// <summary>Copies <paramref name="path"/>'s pages onto the end of <paramref name="output"/>, without
	/// carrying its own bookmarks along.</summary>
	public static void Append (PdfSharp.Pdf.PdfDocument output, string path)
	{
		PdfSharp.Pdf.PdfDocument source;

		try
		{
			// Import mode is what allows these pages to be added to another document.
			source = PdfReader.Open (path, PdfDocumentOpenMode.Import);
		}
		catch (Exception exception) when (exception is not (OutOfMemoryException or OperationCanceledException))
		{
			throw new InvalidDataException ($"'{Path.GetFileName (path)}' could not be read as a PDF: {exception.Message}", exception);
		}

		using (source)
		{
			foreach (var page in source.Pages)
			{
				output.AddPage (page);
			}
		}
	}

	/// <summary>Builds <paramref name="children"/> under <paramref name="parent"/>, each child landing
	/// <c>PageOffset</c> pages into its own file, clamped inside <c>[basePage, lastPage]</c> so a page
	/// that does not answer to the offset still gets a bookmark of its own.</summary>
	static List <MergedPart> AddChildren (PdfSharp.Pdf.PdfDocument output, PdfSharp.Pdf.PdfOutline parent, IReadOnlyList <MergePart> children, int basePage, int lastPage)
	{
		var added = new List <MergedPart> ();

		foreach (var child in children)
		{
			// Offsets count from the start of this file, even for deeper nested children. An
			// offset past the file's end lands on its last page, and a negative one lands on its
			// first page.
			var zeroBased = Math.Clamp (basePage + child.PageOffset, basePage, lastPage);

			var node = parent.Outlines.Add (child.Title, output.Pages [zeroBased], opened: false);
			var nested = AddChildren (output, node, child.Children, basePage, lastPage);

			// Only the file itself's bookmark gets a Pages; these point into it.
			added.Add (new MergedPart (child.Title, zeroBased + 1, 0, nested));
		}

		return added;
	}
}
