namespace Quabelio.Engines.Bundle;

/// <summary>
/// Where a bundle is written when no place has been chosen.
/// </summary>
public static class BundleOutput
{
    /// <summary>
    /// A folder beside the documents' shared folder rather than inside it, so
    /// that the bundle does not land among the documents it is built from.
    /// </summary>
    /// <remarks>
    /// The first of "Bundle", "Built bundle", "Built bundle 2" and
    /// "Built bundle 3" that holds none of the documents is taken; failing
    /// that, a "Built bundle" name stamped with the current time.
    /// </remarks>
    public static string DefaultFolder(IEnumerable<string> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // Empty paths are dropped before GetFullPath, which would throw on them.
        var full = documents.Where(static path => path.Length > 0).Select(Path.GetFullPath).ToList();
        if (full.Count == 0)
        {
            throw new ArgumentException("There are no documents to put a bundle beside.", nameof(documents));
        }

        // The folder the documents share, walking up until every one of them is inside it.
        var shared = Path.GetDirectoryName(full[0])!;
        // Stops at a drive or filesystem root, so documents on different drives end with the first
        // document's root as the shared folder.
        while (full.Any(path => !IsWithin(path, shared)))
        {
            var above = Path.GetDirectoryName(shared);
            if (above is null)
            {
                break;
            }
            shared = above;
        }

        // Beside the shared folder, and not inside it.
        var parent = Path.GetDirectoryName(shared) ?? shared;
        foreach (var name in new[] { "Bundle", "Built bundle", "Built bundle 2", "Built bundle 3" })
        {
            var candidate = Path.Combine(parent, name);
            // A name is refused only when one of the documents lies inside it; an existing folder
            // holding none of them is still taken.
            if (!full.Any(path => IsWithin(path, candidate)))
            {
                return candidate;
            }
        }

        return Path.Combine(parent, $"Built bundle {DateTime.Now:yyyyMMdd-HHmmss}");
    }

    private static bool IsWithin(string path, string folder) =>
        path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
