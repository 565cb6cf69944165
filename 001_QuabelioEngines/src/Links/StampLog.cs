using Quabelio.Engines.Bundle;

namespace Quabelio.Engines.Links;

/// <summary>One produced document as recorded in the log Stamp writes beside its output.</summary>
public sealed record StampLogEntry(
	string File,
	string DocumentId,
	string FirstNumber,
	string LastNumber);

/// <summary>What reading a log came to: the entries and what was somewhere they were not.</summary>
public sealed record StampLogRead(
	IReadOnlyList<StampLogEntry> Entries,
	IReadOnlyList<string> Notes);

/// <summary>
/// Reading the production log Stamp writes beside the files it stamped, so an index written later
/// can point at each document from its own bates numbers.
/// </summary>
/// <remarks>
/// The log is only read here, never written. The reader is lenient about naming and strict about
/// presence: the header row is found by its "Stamped file" column wherever it sits, and the column
/// names of several log forms are accepted.
///
/// A logged file that is not beside the log under its own name is looked up among the given files
/// by name, ignoring case. Anything still unfindable is reported rather than linked to a path that
/// does not exist.
/// </remarks>
public static class StampLog
{
	private static readonly string[] FileHeads = ["Stamped file", "Stamped", "Output file"];
	private static readonly string[] IdHeads = ["Document ID", "Doc ID"];
	private static readonly string[] FirstHeads = ["First number", "First stamp", "Begin Bates", "Beg Bates", "First Bates"];
	private static readonly string[] LastHeads = ["Last number", "Last stamp", "End Bates", "Last Bates"];
	private static readonly string[] OutcomeHeads = ["Outcome"];

	/// <summary>Whether a path is named like the log Stamp writes beside its output.</summary>
	public static bool LooksLikeLog(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		var name = Path.GetFileName(path);
		var extension = Path.GetExtension(path);
		return (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
				|| extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
			&& (name.StartsWith("Bates log", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("Production log", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The entries a log records, resolving each file next to the log and, when the logged one is
	/// absent, to a given file of the same name in any case. Refused when the file is not a log at all.
	/// </summary>
	public static StampLogRead Read(string path, IEnumerable<string>? others = null)
	{
		ArgumentNullException.ThrowIfNull(path);
		var leaf = Path.GetFileName(path);
		var rows = ReadRowsGuarded(path, leaf);

		// The header row is the first row holding any accepted file heading, so title rows above
		// the table are passed over.
		var table = rows.FindIndex(row => Column(row, FileHeads) >= 0);
		if (table < 0)
			throw new InvalidDataException(leaf + " is not a log from Stamp: it has no “Stamped file” column.");
		var header = rows[table];
		var file = Column(header, FileHeads);
		// Any column other than the file column may be -1; Cell then yields an empty string, so a
		// log lacking an id or number column still reads.
		var id = Column(header, IdHeads);
		var first = Column(header, FirstHeads);
		var last = Column(header, LastHeads);
		var outcome = Column(header, OutcomeHeads);

		var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";

		// The given files by name, ignoring case; the first of each name wins.
		var byName = (others ?? [])
			.GroupBy(other => Path.GetFileName(other), StringComparer.OrdinalIgnoreCase)
			.ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

		var entries = new List<StampLogEntry>();
		var skipped = 0;
		var missing = new List<string>();
		foreach (var row in rows.Skip(table + 1))
		{
			// Rows made only of blanks are neither counted as skipped nor reported missing.
			if (row.All(cell => cell.Trim().Length == 0))
				continue;
			string Cell(int column) => column >= 0 && column < row.Count ? row[column].Trim() : string.Empty;

			var path2 = Cell(file);
			// An outcome beginning "Not" marks a document that was not stamped, as does an empty
			// file cell; both are only counted as skipped.
			if (path2.Length == 0 || Cell(outcome).StartsWith("Not", StringComparison.OrdinalIgnoreCase))
			{
				skipped++;
				continue;
			}
			// A relative name is taken against the log's own folder, not the working directory.
			var resolved = Path.IsPathRooted(path2) ? path2 : Path.Combine(folder, path2);
			// The name-only fallback is used only when the logged path does not exist, and it
			// ignores any folder the log recorded.
			if (!File.Exists(resolved) && byName.TryGetValue(Path.GetFileName(path2), out var neighbour))
				resolved = neighbour;
			if (!File.Exists(resolved))
			{
				// Only the leaf name is kept for the note, and at most five names are listed, with
				// the rest given as a count.
				missing.Add(Path.GetFileName(path2));
				continue;
			}
			entries.Add(new StampLogEntry(resolved, Cell(id), Cell(first), Cell(last)));
		}

		var notes = new List<string>();
		if (skipped > 0)
			notes.Add($"{skipped} document{(skipped == 1 ? " in the log was" : "s in the log were")} not stamped, so {(skipped == 1 ? "has" : "have")} no file to link to.");
		if (missing.Count > 0)
			notes.Add($"{missing.Count} stamped file{(missing.Count == 1 ? " is" : "s are")} in the log but not beside it: {string.Join(", ", missing.Take(5))}{(missing.Count > 5 ? $" and {missing.Count - 5} more" : string.Empty)}.");
		return new StampLogRead(entries, notes);
	}

	private static int Column(List<string> row, string[] names) =>
		row.FindIndex(cell => names.Any(name => string.Equals(cell.Trim(), name, StringComparison.OrdinalIgnoreCase)));

	/// <summary>
	/// The log's rows, with a failure to read or parse it turned into a refusal that names the file.
	/// </summary>
	private static List<List<string>> ReadRowsGuarded(string path, string leaf)
	{
		try
		{
			return BundleIndexCsv.ReadRows(path);
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
		{
			throw new InvalidDataException(leaf + " could not be read: " + exception.Message, exception);
		}
	}
}
