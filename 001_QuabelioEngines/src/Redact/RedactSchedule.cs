using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Redact;

/// <summary>One thing a redactions schedule says — the box and the one it is marked with — with the document it is in.</summary>
/// <param name="Document">The document it is in, its own name.</param>
/// <param name="DocumentId">The Document ID the preparation has given it, empty where it has none yet.</param>
/// <param name="Box">The box, its place, what found it, its justification and its code.</param>
/// <param name="Printed">What the label on the box says, empty when it prints nothing.</param>
public sealed record RedactScheduleRow(string Document, string DocumentId, RedactBox Box, string Printed)
{
	/// <summary>What the box marks, or "Not given" when it is blank.</summary>
	public string Ground => Box.Ground.Trim().Length > 0 ? Box.Ground.Trim() : "Not given";

	/// <summary>What it prints, naming the plain box when it prints nothing.</summary>
	public string PrintedLine => Printed.Length > 0 ? Printed : "Nothing (plain black)";
}

/// <summary>The redactions schedule: each box with the document it is in, and its workbook.</summary>
public static class RedactSchedule
{
	/// <summary>The heading of each column; the measurements are in points (1/72 inch).</summary>
	private static readonly string[] Headings = ["Document", "Document ID", "Page", "Ground", "Code", "Printed on the box", "Marked", "Left (pt)", "Bottom (pt)", "Right (pt)", "Top (pt)"];

	/// <summary>The things redacted in a document, row by row, in order of where they are.</summary>
	/// <param name="source">The source document.</param>
	/// <param name="boxes">The boxes.</param>
	/// <param name="options">The redaction's settings, the label and the Document ID the boxes printed by when they carry nothing of their own.</param>
	/// <returns>The schedule.</returns>
	public static IReadOnlyList<RedactScheduleRow> Rows(string source, IReadOnlyList<RedactBox> boxes, RedactOptions options)
	{
		ArgumentNullException.ThrowIfNull(boxes);
		ArgumentNullException.ThrowIfNull(options);

		// Only the file name is shown in the schedule; the folder it came from is dropped.
		string document = Path.GetFileName(source);
		List<RedactScheduleRow> rows = [];
		// Rows run by page, then from the top of the page down (PDF points grow upward, so a
		// larger Top is higher), then left to right. A box's own label wins over the settings
		// label, even when it is empty, which prints nothing.
		rows.AddRange(boxes.OrderBy(box => box.Page).ThenByDescending(box => box.Top).ThenBy(box => box.Left).Select(box => new RedactScheduleRow(document, options.DocumentId.Trim(), box, (box.Label ?? options.Label).Trim())));
		return rows;
	}

	/// <summary>Writes the schedule to a workbook, one sheet.</summary>
	/// <param name="path">Where to write it.</param>
	/// <param name="rows">The schedule.</param>
	public static void Write(string path, IReadOnlyList<RedactScheduleRow> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);

		// The widths line up with Headings, eleven each, and the heading row always comes first,
		// so an empty schedule still gives a sheet with its headings.
		SimpleXlsx.Write(path,
		[
			new XlsxSheet("Redactions",
				[34, 18, 7, 32, 9, 20, 18, 10, 10, 10, 10],
				new List<IReadOnlyList<object>> { Headings.Cast<object>().ToList() }.Concat(
					rows.Select(row => (IReadOnlyList<object>)
					[
						row.Document,
						row.DocumentId,
						row.Box.Page,
						row.Ground,
						row.Box.Code.Trim(),
						row.PrintedLine,
						row.Box.Why,
						Math.Round(row.Box.Left, 1), Math.Round(row.Box.Bottom, 1), Math.Round(row.Box.Right, 1), Math.Round(row.Box.Top, 1)
					])).ToList()),
		]);
	}

	/// <summary>Writes the schedule of a set of redactions to a workbook in the folder, one sheet.</summary>
	/// <param name="folder">The folder to write it in, made when it is missing.</param>
	/// <param name="rows">The schedule.</param>
	/// <returns>Where the schedule was written.</returns>
	public static string WriteCombined(string folder, IReadOnlyList<RedactScheduleRow> rows)
	{
		Directory.CreateDirectory(folder);
		// A unique name keeps an earlier schedule in the folder from being overwritten.
		string path = OutputFiles.Unique(folder, "Redaction schedule.xlsx");

		try
		{
			Write(path, rows);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			// Only file errors clear the partly written ".writing" file before the error is passed
			// on; other failures leave it where it is.
			Scratch.TryDelete(path + ".writing");
			throw;
		}

		return path;
	}
}
