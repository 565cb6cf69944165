using Quabelio.Engines.Bookmarks;

namespace Quabelio.Engines.Pages;

/// <summary>
/// Where a page comes from, before any pages have been planned – Path is where
/// the PDF lives, Original the name it was given.
/// </summary>
public sealed record PagesSource
{
  /// <summary>Where the PDF lives on disk after any conversion or repair.</summary>
  public required string Path { get; init; }

  /// <summary>The path the user dropped, should it differ from <see cref="Path"/>; null otherwise.</summary>
  public string? Original { get; init; }

  /// <summary>Where the PDF came from – "PDF" when dropped directly, otherwise the step it passed through to become one.</summary>
  public string Route { get; init; } = "PDF";

  /// <summary>Any conversion asides shown with the route.</summary>
  public IReadOnlyList<string> Notes { get; init; } = [];

  /// <summary>True when the route lent only pages – word positions were still discarded.</summary>
  public bool LendsPagesOnly { get; init; }

  /// <summary>
  /// The name the user knows the file by: the dropped path when one was recorded, otherwise the
  /// on-disk path. Title is taken from this, so a converted file keeps the name it arrived with.
  /// </summary>
  public string Given => Original ?? Path;

  /// <summary>
  /// Digest of the PDF's bytes – how the document is recognised across runs and
  /// re-opens, whatever route produced the file.
  /// </summary>
  public string Sha256 { get; init; } = string.Empty;

  /// <summary>Per-page fingerprints, in order.</summary>
  public IReadOnlyList<PageFacts> Pages { get; init; } = [];

  /// <summary>Present when the file could not be read or converted, in which case no pages exist.</summary>
  public string? Problem { get; init; }

  /// <summary>True when the file is enciphered – fingerprinting waits until it opens.</summary>
  public bool NeedsPassword { get; init; }

  /// <summary>The document's table of contents, in reading order; empty when it has none.</summary>
  public IReadOnlyList<BookmarkItem> Bookmarks { get; init; } = [];

  /// <summary>How the logical folios run; empty when they merely echo the physical numbers.</summary>
  public IReadOnlyList<PageLabelRange> Labels { get; init; } = [];

  /// <summary>Ready when the file converted and yielded pages.</summary>
  public bool IsReady => Problem is null && Pages.Count > 0;

  /// <summary>Title – the source's name without its extension.</summary>
  public string Title => System.IO.Path.GetFileNameWithoutExtension(Given.Replace('\\', '/').Split('/').Last());
}
