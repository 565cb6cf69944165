namespace Quabelio.Engines.Bookmarks;

/// <summary>One bookmark: its title, the 1-based page it goes to, and its depth (0 is the top level).</summary>
public sealed record BookmarkItem(string Title, int Page, int Level);
