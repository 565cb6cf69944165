using System.Collections.Immutable;

namespace Quabelio.Engines.Pages;

/// <summary>
/// A page as the plan sees it – which source it was drawn from and what was
/// read off it. A negative source means a blank page inserted for printing.
/// </summary>
public sealed record PlannedPage
{
  /// <summary>Index into the merge's sources; negative for a blank page.</summary>
  public int Source { get; init; }

  /// <summary>One-based page within its source.</summary>
  public int Page { get; init; }

  /// <summary>Which book the page fell in.</summary>
  public int Turn { get; init; }

  /// <summary>True where this page opens a new output file under the per-section split policy.</summary>
  public bool StartsNewFile { get; init; }

  /// <summary>Base name of the per-section output file this page is saved into ("Chapter 2", "Chapter 2 pt1"…); overrides the document's name when set, unset → document name.</summary>
  public string? PartName { get; init; }

  /// <summary>How far the page leans, in degrees.</summary>
  public double Skew { get; init; }

  /// <summary>How much to trim from each edge, in points.</summary>
  public PageCrop? Crop { get; init; }

  /// <summary>How much to trim from each edge after the page has been squared up, in points.</summary>
  public PageCrop? Clean { get; init; }

  /// <summary>How far the squared-up page still leans off the text lines, in degrees.</summary>
  public double CleanLean { get; init; }

  /// <summary>
  /// Any negative source counts as blank, not just the -1 that Blank() sets, so code testing for
  /// blanks should use this rather than comparing with -1.
  /// </summary>
  public bool IsBlank => Source < 0;

  /// <summary>True where the output must redraw rather than copy – squared up or trimmed.</summary>
  public bool IsReshaped => !IsBlank && (Math.Abs(Skew) >= 0.05 || Crop is { IsEmpty: false } || Clean is { IsEmpty: false });

  /// <summary>
  /// Page is one-based; PlannedDocument.From passes 1 to the page count, never 0.
  /// </summary>
  public static PlannedPage Of(int source, int page) => new() { Source = source, Page = page };

  /// <summary>
  /// Page 0 marks that there is no source page to draw from.
  /// </summary>
  public static PlannedPage Blank() => new() { Source = -1, Page = 0 };
}

/// <summary>
/// Amounts to cut off each edge of a page, in points – partial amounts are allowed,
/// so the crop can follow a straightened page rather than a right-angled rectangle.
/// </summary>
public sealed record PageCrop(double Left, double Top, double Right, double Bottom)
{
  /// <summary>
  /// Negative amounts count as no trim, so a crop made only of zero or negative edges is empty.
  /// </summary>
  public bool IsEmpty => Left <= 0 && Top <= 0 && Right <= 0 && Bottom <= 0;

  /// <summary>PDF measures in points – 1/72 of an inch.</summary>
  public static PageCrop FromMillimetres(double left, double top, double right, double bottom) =>
    new(left * 72 / 25.4, top * 72 / 25.4, right * 72 / 25.4, bottom * 72 / 25.4);
}

/// <summary>A document in the result, with its pages already collected.</summary>
public sealed record PlannedDocument
{
  /// <summary>What the document would be called on disk.</summary>
  public required string Name { get; init; }

  /// <summary>What it holds, in order.</summary>
  public required IReadOnlyList<PlannedPage> Pages { get; init; }

  /// <summary>Pages the document's manifest left out, shown so marking stays honest.</summary>
  public IReadOnlyList<PlannedPage> Removed { get; init; } = [];

  /// <summary>
  /// A document holding every page of one of the sources, in order – what the
  /// queue offers when a source is to be merged as it stands.
  /// </summary>
  public static PlannedDocument From(PagesSource source, int index) =>
    new()
    {
      Name = source.Title,
      Pages = ImmutableArray.CreateRange(
        Enumerable.Range(1, source.Pages.Count).Select(page => PlannedPage.Of(index, page)))
    };
}
