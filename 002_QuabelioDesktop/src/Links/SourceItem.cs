/*
 * Describes one source the user put in: either a folder, whose file list is filled in later
 * through Files, or a group of files added directly, held in Added. Name, Meta and Tip are built
 * from whichever list applies. Remove hands the item back to the owner's callback.
 */
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Links;

/// <summary>One source put in: a folder, or files added on their own.</summary>
public sealed class SourceItem : Observable
{
    private IReadOnlyList<string> _files = [];

    public SourceItem(string path, bool isFolder, IReadOnlyList<string> files, Action<SourceItem> remove)
    {
        Path = path;
        IsFolder = isFolder;
        // For a folder the files passed in are dropped; its list arrives through Files instead.
        Added = isFolder ? [] : files;
        Remove = new Act(() => remove(this));
    }

    public string Path { get; }
    public bool IsFolder { get; }

    /// <summary>The files added on their own; empty for a folder.</summary>
    public IReadOnlyList<string> Added { get; }

    /// <summary>The files in a folder.</summary>
    public IReadOnlyList<string> Files
    {
        get => _files;
        // Meta is raised too, because a folder's meta line shows the file count.
        set { _files = value; Raise(nameof(Files)); Raise(nameof(Meta)); }
    }

    /// <summary>
    /// For added files, index 0 is read with no guard, so at least one file must be added. Two
    /// files give the first name, " and ", and the plural of 1 "more".
    /// </summary>
    public string Name => IsFolder
        ? Words.FileName(Path.TrimEnd('\\', '/'))
        : Added.Count == 1 ? Words.FileName(Added[0]) : Words.FileName(Added[0]) + " and " + Words.Plural(Added.Count - 1, "more");

    public string Meta => IsFolder
        ? Words.Plural(_files.Count, "file") + " · " + Words.Shorten(Words.ParentOf(Path))
        : Words.Plural(Added.Count, "file") + " added · " + Words.Shorten(Words.ParentOf(Added[0]));

    public string Tip => IsFolder
        ? Path
        : string.Join(Environment.NewLine, Added.Take(20)) + (Added.Count > 20 ? Environment.NewLine + "…" : string.Empty);

    public ICommand Remove { get; }
}
