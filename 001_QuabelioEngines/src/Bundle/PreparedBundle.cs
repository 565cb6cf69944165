using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Bundle;

public sealed record IndexImport(BundlePlan Plan, IReadOnlyList<string> Exceptions,
    IReadOnlyDictionary<string, string> Columns);

/// <summary>
/// A bundle with every document already readable, ready to be assembled
/// without being read again.
/// </summary>
public sealed record PreparedBundle(
    BundlePlan Plan, IReadOnlyList<PreparedItem> Items, string WorkFolder) : IDisposable
{
    /// <summary>
    /// Workspaces reused from an earlier preparation.  They are removed
    /// together with this one's work folder.
    /// </summary>
    public IReadOnlyList<string> Inherited { get; init; } = [];

    public string Rules { get; init; } = string.Empty;

    public bool Searchable { get; init; }

    /// <summary>
    /// Deletes inherited workspaces and then this bundle's own folder.
    /// </summary>
    public void Dispose()
    {
        foreach (string folder in Inherited.Append(WorkFolder))
        {
            // Locked or protected folders are skipped so one undeletable folder never stops
            // removal of the rest, and Dispose never throws for them.
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
