using Quabelio.Domain;
using Quabelio.Engines.Bundle;

namespace Quabelio.Engines.Bates;

/// <summary>
/// Bates / document register import — brief / SUD-26 §3 / docs/build/06-bates.md.
///
/// Solicitors live in spreadsheets. The register is a CSV or XLSX with a
/// column for the original file and columns for Bates id / confidentiality /
/// box / folder. Quabelio matches rows back to documents and writes the values
/// as STATIC imports (W13.2b — "Imported" source).
///
/// Rows are matched by file name when the register has a File column, and
/// by Document ID otherwise, provided there is another column to take from.
/// </summary>
public static class BatesImport
{
    private static readonly string[] FileHeads = ["file", "file name", "filename", "path", "file path", "document file", "source"];
    private static readonly string[] IdHeads = ["document id", "doc id", "id", "document no", "doc no", "document number", "bates", "bates number", "production number"];
    private static readonly string[] ConfidentialityHeads = ["confidentiality", "confidential", "marking", "designation", "privilege", "privilege / confidentiality", "privilege/confidentiality", "privilege status"];
    private static readonly string[] BoxHeads = ["box", "box no", "box number"];
    private static readonly string[] FolderHeads = ["folder", "folder no", "folder number"];

    public static BatesImportResult Read(ValueTable table, IReadOnlyList<DocumentKey> documents)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(documents);

        var headings = table.Headings.Select(heading => heading.Trim().ToLowerInvariant()).ToList();
        // Headings are trimmed and lower-cased before an exact match, so " File Name " finds the
        // file column; when several headings fit, the leftmost wins, and -1 means none was found.
        int Find(string[] heads) => headings.FindIndex(heading => heads.Contains(heading));

        var file = Find(FileHeads);
        var id = Find(IdHeads);
        var confidentiality = Find(ConfidentialityHeads);
        var box = Find(BoxHeads);
        var folder = Find(FolderHeads);

        // An ID column alone is not enough to match by, since matching by ID and reading only that
        // ID would import nothing new.
        var hasOtherColumn = confidentiality >= 0 || box >= 0 || folder >= 0;
        int matchColumn;
        MatchBy matchBy;
        if (file >= 0)
        {
            matchColumn = file;
            matchBy = MatchBy.FileName;
        }
        else if (id >= 0 && hasOtherColumn)
        {
            matchColumn = id;
            matchBy = MatchBy.DocumentId;
        }
        else
        {
            return new BatesImportResult(
                new Dictionary<int, ImportedValues>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "It needs a File column to match the documents by, and a Document ID, Confidentiality, Box or Folder column to take from.");
        }

        // When the match column is the document id, the id column cannot also
        // be taken from — the column you matched by is the column you read.
        var takesId = id >= 0 && id != matchColumn;
        if (!takesId && !hasOtherColumn)
        {
            return new BatesImportResult(
                new Dictionary<int, ImportedValues>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "It has no Document ID, Confidentiality, Box or Folder column to take from.");
        }

        // A missing column (-1) and an empty cell both come back as null, so a blank cell imports
        // no value rather than an empty one.
        string? Cell(int row, int column)
        {
            var value = column >= 0 ? table.Cell(row, column) : null;
            return value is { Length: > 0 } ? value : null;
        }

        var match = BundleValues.Match(table, matchColumn, matchBy, documents);
        // Only documents the match paired with a row get an entry, keyed by document; rows that
        // paired with nothing go into UnmatchedRows.
        var by = match.RowOfDocument.ToDictionary(
            pair => pair.Key,
            pair => new ImportedValues(
                takesId ? Cell(pair.Value, id) : null,
                Cell(pair.Value, confidentiality),
                Cell(pair.Value, box),
                Cell(pair.Value, folder)));

        // The list names the kinds of value taken, in a fixed order; with file matching it holds
        // at least one entry, since the earlier return ruled out an empty list.
        var used = new List<string>();
        if (takesId) used.Add("IDs");
        if (confidentiality >= 0) used.Add("markings");
        if (box >= 0) used.Add("boxes");
        if (folder >= 0) used.Add("folders");

        return new BatesImportResult(by, match.UnmatchedRows, used, null);
    }
}
