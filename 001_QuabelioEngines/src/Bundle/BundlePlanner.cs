namespace Quabelio.Engines.Bundle;

/// <summary>Turns files and folders into the documents of a bundle plan, setting aside what is not a document.</summary>
public static class BundlePlanner
{
    /// <summary>A document for each file that is one, in the order given; the others are added to <paramref name="ignored"/>.</summary>
    public static IReadOnlyList<BundleItem> FromFiles(IEnumerable<string> files, List<string> ignored)
    {
        var items = new List<BundleItem>();
        foreach (var file in files)
        {
            if (IsDocument(file))
                items.Add(new BundleItem(file, Path.GetFileNameWithoutExtension(file)));
            else
                ignored.Add(file);
        }
        return items;
    }

    /// <summary>
    /// A plan of a folder: its own files first, untitled, then a section for each folder inside it,
    /// each in name order.
    /// </summary>
    public static (BundlePlan Plan, IReadOnlyList<string> Ignored) FromFolder(string folder)
    {
        var ignored = new List<string>();
        var sections = new List<BundleSection>();
        var folders = Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).Order(NaturalOrder.Instance)
            .Select(inner => (Path: inner, Title: Path.GetRelativePath(folder, inner).Replace(Path.DirectorySeparatorChar, '/')));
        foreach (var (path, title) in folders.Prepend((folder, string.Empty)))
        {
            var items = FromFiles(Directory.EnumerateFiles(path).Order(NaturalOrder.Instance), ignored);
            if (items.Count > 0)
                sections.Add(new BundleSection(title, items));
        }
        return (new BundlePlan(sections), ignored);
    }

    /// <summary>Whether the file is of a kind a bundle takes.</summary>
    public static bool IsDocument(string path) =>
        DocumentTypes.Is(DocumentTypes.AllExtensions, path) && WhyIgnored(path) is null;

    /// <summary>What the file is, when it is plainly not a document; null otherwise.</summary>
    public static string? WhyIgnored(string path)
    {
        var name = Path.GetFileName(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return name.StartsWith("~$", StringComparison.Ordinal) ? "the temporary file Office keeps while a document is open"
            : name.StartsWith('.') ? "a hidden file"
            : DocumentTypes.Is(DocumentTypes.MediaExtensions, path) ? "a sound or video recording"
            : extension is ".lnk" or ".url" ? "a shortcut"
            : extension is ".exe" or ".dll" or ".bat" or ".cmd" or ".msi" ? "a program"
            : null;
    }

    /// <summary>The documents in the order a folder lists their files.</summary>
    public static IReadOnlyList<BundleItem> Alphabetical(IEnumerable<BundleItem> items) =>
        [.. items.OrderBy(item => Path.GetFileName(item.SourcePath), NaturalOrder.Instance)];
}
