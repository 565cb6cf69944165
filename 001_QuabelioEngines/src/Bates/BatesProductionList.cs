using Quabelio.Engines.Bundle;
using System.Globalization;

namespace Quabelio.Engines.Bates;

/// <summary>
/// The production list for a stamping run: one row for each document produced,
/// with its date, author, recipient, title, document ID, pages, privilege,
/// Host ID and attachments. The numbering fields (Document ID, Pages, the two
/// numbers, Host ID, Attachments) are exact. The descriptive ones are read out
/// of the document, and a blank cell means nothing in it said so.
/// </summary>
public static class BatesProductionList
{
	public const string Name = "Production list";

	public static readonly IReadOnlyList<string> Headings = [
		"Document ID",
		"Date",
		"Type",
		"Title / description",
		"Author",
		"Recipient",
		"Host ID",
		"Privilege / confidentiality",
		"Pages",
		"First number",
		"Last number",
		"Attachments",
		"Stamped file",
		"Details read from"];

	public static bool Wanted(BatesResult result, BatesOptions options)
	{
		ArgumentNullException.ThrowIfNull(result);
		ArgumentNullException.ThrowIfNull(options);
		// The list is wanted only when at least one stamped document has either a document ID or a
		// first number to identify it.
		return options.ProductionList && result.Documents.Any(document => document.Stamped && (document.DocumentId.Length > 0 || document.FirstNumber.Length > 0));
	}

	/// <summary>
	/// The rows, one per document produced, in the order they were numbered. A
	/// document shown inside an email follows it, with the email's ID as its
	/// host.
	/// </summary>
	public static IReadOnlyList<IReadOnlyList<object>> Rows(BatesResult result, BatesOptions options, IReadOnlyDictionary<string, FamilyFile>? families = null)
	{
		ArgumentNullException.ThrowIfNull(result);
		ArgumentNullException.ThrowIfNull(options);
		// With no family manifest, no attachment rows are added.
		families ??= new Dictionary<string, FamilyFile>();
		// The label stamped on each document, where it is said once for everyone.
		string labelled = string.Join(" ", options.Stamps.Select(stamp => stamp.Text.Trim()).Where(text =>
			!text.Contains('{', StringComparison.Ordinal) && (text.Contains("confidential", StringComparison.OrdinalIgnoreCase) || text.Contains("privilege", StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase));
		// The headings are the first row, so every row after them must keep the same fourteen
		// cells in the same order.
		List<IReadOnlyList<object>> rows = [Headings.Cast<object>().ToList()];
		foreach (StampedDocument document in result.Documents.Where(document => document.Stamped))
		{
			// Both slash kinds are split on, so a Windows path gives its file name on any
			// platform.
			string stem = Path.GetFileNameWithoutExtension(document.SourcePath.Replace('\\', '/').Split('/')[^1]);
			FoundDetails details = DocumentDetails.Find(document.SourcePath);
			(string typeName, string author, string recipient, _) = BundleIndexExport.Details(document.SourcePath, stem, string.Empty, document.DocumentId);
			// An email's subject is its title when one was read. Any other document is titled by
			// its file name.
			string title = details.Type == "Email" && details.Title.Length > 0 ? details.Title : stem;
			// A document without a document ID is identified by its first number.
			string identifier = document.DocumentId.Length > 0 ? document.DocumentId : document.FirstNumber;
			// Where the date and author were read from.
			string readFrom = details.IsEmpty ? typeName.Length > 0 ? "its title" : string.Empty : details.Source;
			rows.Add([
				identifier,
				details.Date,
				typeName.Length > 0 ? typeName : details.Type,
				title,
				author,
				recipient,
				document.HostId,
				document.Confidentiality.Length > 0 ? document.Confidentiality : labelled,
				document.Pages,
				document.FirstNumber,
				document.LastNumber,
				document.Attachments,
				document.OutputPath is null ? string.Empty : Path.GetFileName(document.OutputPath),
				readFrom]);
			// An email stamped with its attachments carries them in one file.
			// Shown as a row here, each part has the ID its pages are stamped
			// with, so the list answers which attachment a given number is.
			if (document.Numbers.Count > 0 && families.TryGetValue(Path.GetFullPath(document.SourcePath), out FamilyFile? family))
			{
				// Only parts whose first page falls inside this document's numbered pages become
				// rows, so a part starting past the last page, or at page zero, is never listed.
				foreach (FamilyPart part in family.Inside.Where(part => part.FirstPage >= 1 && part.FirstPage <= document.Numbers.Count))
				{
					// A part with no page count is still given one page, and its end is cut at the
					// document's last page. Starting on page 3 with 4 pages in a 5-page email
					// gives pages 3 to 5.
					int last = Math.Min(document.Numbers.Count, part.FirstPage + Math.Max(1, part.Pages) - 1);
					// Only the part's name is given here, so the type comes from the name alone,
					// as it would for a title.
					string shownType = BundleIndexExport.Details(string.Empty, Path.GetFileNameWithoutExtension(part.Name), "", "").Type;
					rows.Add([
						document.Numbers[part.FirstPage - 1],
						string.Empty,
						shownType,
						part.Name,
						string.Empty,
						string.Empty,
						identifier,
						document.Confidentiality.Length > 0 ? document.Confidentiality : labelled,
						last - part.FirstPage + 1,
						document.Numbers[part.FirstPage - 1],
						document.Numbers[last - 1],
						string.Empty,
						document.OutputPath is null ? string.Empty : Path.GetFileName(document.OutputPath),
						"the email family manifest"]);
				}
			}
		}
		return rows;
	}

	/// <summary>
	/// The production list as a workbook: the documents first, then a sheet
	/// saying what each column means and what was left out.
	/// </summary>
	public static string Write(BatesResult result, BatesOptions options, IReadOnlyDictionary<string, FamilyFile>? families = null)
	{
		ArgumentNullException.ThrowIfNull(result);
		string path = OutputFiles.Unique(result.OutputFolder, Name + ".xlsx");
		int notStamped = result.Documents.Count(document => !document.Stamped);
		List<IReadOnlyList<object>> about = [["About this list"],
			["One row for each document produced, in the order it was numbered. Attachments shown inside an email are listed under it, with the email's ID as their Host ID."],
			["Document ID, Pages, First number, Last number, Host ID and Attachments are exact: they are what was stamped."],
			["Date, Type, Title / description, Author and Recipient are suggestions read from each document (its title, an email's headers, a document's properties or first page). Check them before the list is served. A blank cell means nothing in the document said."],
			["Privilege / confidentiality is the marking given for each document, or the marking stamped on every page."]];
		if (notStamped > 0)
		{
			// The count is written in the invariant culture so the sentence reads the same on any
			// machine.
			about.Add([$"{notStamped.ToString(CultureInfo.InvariantCulture)} document{(notStamped == 1 ? " in the list was" : "s in the list were")} not stamped and {(notStamped == 1 ? "is" : "are")} not in this list. The production log says why."]);
		}
		// The column widths line up one to one with the headings, so adding a column means adding
		// a width here too.
		SimpleXlsx.Write(path,
		[
			new XlsxSheet(Name, [20, 16, 16, 44, 24, 24, 20, 22, 8, 20, 20, 44, 40, 30], Rows(result, options, families)),
			new XlsxSheet("About this list", [120], about)
		]);
		return path;
	}
}
