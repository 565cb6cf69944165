using Avalonia;
using Avalonia.Media.Imaging;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Pages;

/// <summary>One page, as a tile in the Pages column.</summary>
public sealed class PageTile : Observable
{
    private bool _isSelected;
    private Bitmap? _image;
    private bool _isFocused;

    /// <summary>Where the page came from; empty hides it.</summary>
    public string Origin { get; init; } = string.Empty;
    public bool HasOrigin => Origin.Length > 0;

    public required PagesViewModel Owner { get; init; }

    /// <summary>The place of the page in what is done.</summary>
    public required int Position { get; init; }

    /// <summary>The page itself, which the edits work on rather than a copy.</summary>
    public required PlannedPage Page { get; init; }

    /// <summary>
    /// Position counts from 0; the shown number counts from 1.
    /// </summary>
    public string Number => (Position + 1).ToString(Words.Culture);
    public bool IsBlank => Page.IsBlank;
    public bool IsPage => !Page.IsBlank;
    public double Turn => Page.Turn;

    /// <summary>
    /// A reshaped page counts as turned even with no turn, except when blank.
    /// </summary>
    public bool IsTurned => (Page.Turn != 0 || Page.IsReshaped) && !Page.IsBlank;

    public string TurnLabel
    {
        get
        {
            var turn = Page.Turn switch
            {
                90 => "Turned right",
                180 => "Turned over",
                270 => "Turned left",
                _ => string.Empty,
            };
            // Empty parts are dropped, so a page with only a crop reads "Cropped" with no
            // separator. A crop hides "Edges cleaned".
            return string.Join(" · ", new[]
            {
                turn,
                Math.Abs(Page.Skew) >= 0.05 ? "Straightened" : string.Empty,
                Page.Crop is { IsEmpty: false } ? "Cropped" : Page.Clean is { IsEmpty: false } ? "Edges cleaned" : string.Empty,
            }.Where(part => part.Length > 0));
        }
    }

    /// <summary>The angle that would bring the page upright again, where it has been straightened.</summary>
    public double Straighten => Page.IsBlank || Math.Abs(Page.Skew) < 0.05 ? 0 : -Page.Skew;

    /// <summary>The edges of the page picked as the part to keep, set off from its own edge so it always shows.</summary>
    public Thickness CleanEdges
    {
        get
        {
            if (Page.IsBlank || Page.Clean is not { IsEmpty: false } edges) return default;
            // The 80 offset is added after scaling, so it does not grow or shrink with zoom.
            const double gap = 80;
            // Points scale to the box; the divisor is at least 1 so a zero size cannot divide by
            // zero.
            var scaleX = BoxWidth / Math.Max(1f, ShownWidth);
            var scaleY = BoxHeight / Math.Max(1f, ShownHeight);
            return new Thickness(
                Math.Max(0, edges.Left) * scaleX + gap, Math.Max(0, edges.Top) * scaleY + gap,
                Math.Max(0, edges.Right) * scaleX + gap, Math.Max(0, edges.Bottom) * scaleY + gap);
        }
    }

    public bool HasCleanEdges => !Page.IsBlank && Page.Clean is { IsEmpty: false };

    public double CleanLean => Page.CleanLean;

    /// <summary>
    /// The first tile never shows a split mark, since nothing comes before it to split from.
    /// </summary>
    public bool StartsNewFile => Page.StartsNewFile && Position > 0;

    public double BoxWidth => Fit().Width;
    public double BoxHeight => Fit().Height;

    public Bitmap? Image
    {
        get => _image;
        set
        {
            if (Set(ref _image, value))
            {
                Raise(nameof(HasImage));
                Raise(nameof(Waiting));
            }
        }
    }

    public bool HasImage => _image is not null;
    /// <summary>
    /// Only real pages wait for a picture; blanks never get one.
    /// </summary>
    public bool Waiting => _image is null && !Page.IsBlank;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>Where the arrows are heading, which is not the same as where the mouse has got to.</summary>
    public bool IsFocused
    {
        get => _isFocused;
        set => Set(ref _isFocused, value);
    }

    /// <summary>The slot a tile sits in: always the same whatever way up the page is.</summary>
    public double SlotWidth => 128 * Owner.TileZoom;
    public double SlotHeight => 168 * Owner.TileZoom;

    /// <summary>The page's size in points, which <see cref="Fit"/> scales from.</summary>
    public double ShownWidth { get; init; } = 595;
    public double ShownHeight { get; init; } = 842;

    /// <summary>
    /// The page's own size, scaled so that it fits the box once it is turned.
    /// </summary>
    private (double Width, double Height) Fit()
    {
        // The box is 8 units narrower and shorter than the slot, at the same zoom.
        var boxW = 120 * Owner.TileZoom;
        var boxH = 160 * Owner.TileZoom;
        var pageW = Page.IsBlank ? ShownWidth : ShownWidth;
        var pageH = Page.IsBlank ? ShownHeight : ShownHeight;
        // At 90 or 270 the sides swap for fitting, but the returned size stays unturned so the
        // turn can be applied afterward. At zoom 1, an A4 595 by 842 turned 90 fits 160/595, about
        // 0.269, giving about 160 by 226.
        var swap = Page.Turn % 180 != 0;
        var w = swap ? pageH : pageW;
        var h = swap ? pageW : pageH;
        // Sizes are held to at least 1 so a zero size cannot divide by zero.
        var scale = Math.Min(boxW / Math.Max(1, w), boxH / Math.Max(1, h));
        return (pageW * scale, pageH * scale);
    }

    /// <summary>
    /// Call after TileZoom changes; every size that depends on it is raised again.
    /// </summary>
    public void Resized()
    {
        Raise(nameof(SlotWidth));
        Raise(nameof(SlotHeight));
        Raise(nameof(BoxWidth));
        Raise(nameof(BoxHeight));
        Raise(nameof(CleanEdges));
    }
}

/// <summary>One row of tiles, for the ItemsControl that has no grid of its own.</summary>
public sealed class TileRow
{
    public TileRow(IReadOnlyList<PageTile> tiles) => Tiles = tiles;
    public IReadOnlyList<PageTile> Tiles { get; }
}
