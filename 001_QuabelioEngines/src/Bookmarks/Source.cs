/*
 * Immutable records describe a bookmark source file, an import's items and notes, one issue, and a
 * result that is valid only with a path and no failures.
 */
namespace Quabelio.Engines.Bookmarks;

public sealed record BookmarkSource
{
    public required string Path { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public int Pages { get; init; }
    public IReadOnlyList<string> FirstLines { get; init; } = [];
    public IReadOnlyList<BookmarkItem> Existing { get; init; } = [];
    public int NotToAPage { get; init; }
    public string? Problem { get; init; }
    /// <summary>
    /// Ready only when no problem is set and at least one page exists.
    /// </summary>
    public bool IsReady => Problem is null && Pages > 0;
    /// <summary>
    /// For a Path of "docs/a.pdf" this gives "a".
    /// </summary>
    public string Title => System.IO.Path.GetFileNameWithoutExtension(Path);
}

public sealed record BookmarkImport(
    IReadOnlyList<BookmarkItem> Items,
    IReadOnlyList<string> Notes,
    string? Problem = null);

public sealed record BookmarkIssue(int Index, string Text, bool Blocks);

public sealed record BookmarkResult
{
    public string? Path { get; init; }
    public IReadOnlyList<string> Checks { get; init; } = [];
    public IReadOnlyList<string> Failures { get; init; } = [];
    public bool Valid => Failures.Count == 0 && Path is not null;
}
