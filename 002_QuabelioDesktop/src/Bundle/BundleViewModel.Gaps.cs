using Quabelio.Desktop.Tools;
using Quabelio.Engines.Inspect;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel
{
    /// <summary>
    /// Builds the example matter's bundle in view: its documents taken out of the program, its cover,
    /// and its own folder to build into. The build passes the licence gate like any other.
    /// </summary>
    public async Task TryExampleAsync()
    {
        if (_isBusy)
            return;
        var documents = await Task.Run(ExampleMatter.Extract);
        Reset();
        AddPaths([documents]);
        CoverTop = string.Join(Environment.NewLine, ExampleMatter.CoverTop);
        CoverBottom = string.Join(Environment.NewLine, ExampleMatter.CoverBottom);
        SetOutputFolder(ExampleMatter.OutputFolder);
        await BuildAsync();
    }

    /// <summary>A likely copy that is meant to be there: it is not offered again.</summary>
    private void KeepBoth(DocumentRow row) => row.NotDuplicate = true;

    /// <summary>A likely copy left out of the bundle, with a way back.</summary>
    private void LeaveOut(DocumentRow row) => RemoveDocument(row);

    private ImportProgress? _progress;

    /// <summary>How far reading the documents has got, while it runs.</summary>
    public ImportProgress? Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    /// <summary>The key the answer to the saving question is kept under, once it has been asked.</summary>
    private const string AskedDefaultSaving = "bundle-asked-default-saving";

    /// <summary>What a document on disk says of itself for the index: its date, an email's subject, its type, and who it is from and to.</summary>
    private static (DocumentRow Row, (string Date, string Title, string Type, string InForce) Details, (string Type, string Author, string Recipient, string Party) Index) ReadDetails(DocumentRow row)
    {
        var facts = Inventory.Inspect(row.SourcePath, Path.GetDirectoryName(row.SourcePath) ?? string.Empty);
        var email = facts.Kind == FileKind.Email;
        var when = email ? facts.Sent : facts.Created;
        var type = email ? "Email" : Inventory.Kind(facts.Kind);
        return (row, (when is null ? string.Empty : Words.Short(when), email ? facts.Subject : facts.Title, type, string.Empty),
            (type, email ? facts.From : facts.Author, email ? facts.To : string.Empty, string.Empty));
    }

    /// <summary>The key of the index column headed by any of these names, or null when there is none.</summary>
    private string? ColumnKeyFor(IReadOnlyList<string> names) =>
        Columns.FirstOrDefault(column => names.Any(name => string.Equals(column.Heading, name, StringComparison.OrdinalIgnoreCase)))?.Key;

    /// <summary>Puts every document back as it was before a fill.</summary>
    private void RestoreSnapshots(Dictionary<DocumentRow, (string Title, string Date, string DocumentId, Dictionary<string, string> Fields)> before)
    {
        foreach (var (row, snapshot) in before) row.Restore(snapshot);
        Changed(false);
    }

    /// <summary>A description that says nothing yet.</summary>
    private static bool IsBlank(string title) => title.Trim().Length == 0;
}
