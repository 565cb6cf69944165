using System.Collections.Generic;
using Quabelio.Engines.Bookmarks;

namespace Quabelio.Desktop.Bookmarks;

/// <summary>
/// Bookmark review state.
///
/// Default for Fingerprint is "" (not null).
/// </summary>
public sealed record BookmarkState(
    string Pdf,
    IReadOnlyList<BookmarkItem> Items,
    string OutputName,
    string OutputFolder,
    string Fingerprint = "");
