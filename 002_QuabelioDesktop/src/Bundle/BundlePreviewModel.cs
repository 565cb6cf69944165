using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Pdf;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// The preview of a bundle's pages, shown one part of the bundle at a time.
/// </summary>
public sealed class BundlePreviewModel : Observable
{
    /// <summary>The space between two pages, in logical pixels.</summary>
    public const double Gap = 14;

    private readonly Func<PreviewRequest> _request;
    private readonly Action<int> _select;
    private readonly DispatcherTimer _later;
    private BundlePreview? _preview;
    private int? _selectedOrder;
    private int _version;
    private bool _isUpdating;
    private bool _wholePage;
    private CancellationTokenSource? _drawing;
    private int? _revealed;
    private bool _isEstimate;

    /// <summary>Which part of the bundle is shown.</summary>
    private PreviewTopic _topic = PreviewTopic.Index;

    /// <summary>Whether the preview is open.</summary>
    private bool _isOpen = true;

    /// <summary>The latest notes, or why there is nothing to show.</summary>
    private string _statusLine = string.Empty;

    /// <summary>What the preview covers.</summary>
    private string _heading = string.Empty;

    /// <summary>How wide the preview is, in logical pixels.</summary>
    private double _viewWidth = 400;

    /// <summary>How tall the preview is.</summary>
    private double _viewHeight = 700;

    /// <summary>The screen's own scale, so pages are drawn at the right sharpness.</summary>
    private double _renderScaling = 1;

    public BundlePreviewModel(Func<PreviewRequest> request, Action<int> select)
    {
        _request = request;
        _select = select;
        // The timer collects a burst of changes into a single update, 350 ms after the last one,
        // because Invalidate restarts it each time.
        _later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _later.Tick += (_, _) =>
        {
            // Stopped first so that each wait leads to exactly one update, not one per interval.
            _later.Stop();
            _ = UpdateAsync();
        };

        Topics = new List<Choice>(
        [
            new Choice("Document", () => ShowTopic(PreviewTopic.Document)) { Tip = "The selected document: its divider, and its first page numbered as it will be." },
            new Choice("Cover", () => ShowTopic(PreviewTopic.Cover)) { Tip = "The cover, and any pages you add before the index." },
            new Choice("Index", () => ShowTopic(PreviewTopic.Index)),
            new Choice("Dividers", () => ShowTopic(PreviewTopic.Dividers)) { Tip = "Section and tab dividers." },
            new Choice("All pages", () => ShowTopic(PreviewTopic.Book)) { Tip = "Every page in order, small. Documents show as a stack of their pages; click one to select it." },
        ]);
        // The cast relies on the choices being listed in the same order as PreviewTopic's values;
        // ShowTopic relies on this too.
        Topics[(int)_topic].IsSelected = true;

        Fits = new List<Choice>(
        [
            new Choice("Width", () => SetWholePage(false)) { Tip = "Pages as wide as the preview." },
            new Choice("Page", () => SetWholePage(true)) { Tip = "Each page whole, to see it at a glance." },
        ]);
        // Fits[0] is "Width", which matches _wholePage starting false.
        Fits[0].IsSelected = true;
    }

    /// <summary>Raised once per selection with the item that holds the selected document.</summary>
    public event Action<PreviewItem>? Reveal;

    /// <summary>A page's size, against the width of the preview.</summary>
    public IReadOnlyList<Choice> Fits { get; }

    private void SetWholePage(bool whole)
    {
        _wholePage = whole;
        Fits[0].IsSelected = !whole;
        Fits[1].IsSelected = whole;
        Resize();
    }

    /// <summary>What the preview shows, chosen from a single row.</summary>
    public IReadOnlyList<Choice> Topics { get; }

    public PreviewTopic Topic => _topic;

    /// <summary>The pages shown, in order.</summary>
    public ObservableCollection<PreviewItem> Items { get; } = [];

    /// <summary>Whether the preview is open.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (Set(ref _isOpen, value))
            {
                Raise(nameof(IsClosed));

                // Updates are skipped while the preview is shut, so catch up on opening.
                if (value)
                {
                    // Restarts the wait rather than updating at once, so opening and then editing
                    // straight away gives one update.
                    Invalidate();
                }
            }
        }
    }

    public bool IsClosed => !_isOpen;

    public ICommand Show => new Act(() => IsOpen = true);

    public ICommand Hide => new Act(() => IsOpen = false);

    public bool IsUpdating
    {
        get => _isUpdating;
        private set => Set(ref _isUpdating, value);
    }

    public string StatusLine
    {
        get => _statusLine;
        private set
        {
            if (Set(ref _statusLine, value))
            {
                Raise(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => _statusLine.Length > 0;

    public bool IsEstimate
    {
        get => _isEstimate;
        private set => Set(ref _isEstimate, value);
    }

    public string Heading
    {
        get => _heading;
        private set => Set(ref _heading, value);
    }

    /// <summary>
    /// Counts as empty only once no update is running, so a blank list during the first build does
    /// not show the empty message.
    /// </summary>
    public bool IsEmpty => Items.Count == 0 && !_isUpdating;

    public string EmptyLine => _topic switch
    {
        PreviewTopic.Document => "Select a document to see its divider and first page.",
        PreviewTopic.Cover => "The cover is turned off, and no pages are added before the index.",
        PreviewTopic.Index => "The index is turned off.",
        PreviewTopic.Dividers => "No divider pages: turn on section or tab dividers under What goes in.",
        _ => "Add documents to see the bundle.",
    };

    public void Invalidate()
    {
        // While shut, nothing is queued; opening calls Invalidate again.
        if (!_isOpen)
        {
            return;
        }

        _later.Stop();
        _later.Start();
    }

    /// <summary>
    /// Shows the given part of the bundle, unless it is already shown.
    /// </summary>
    public void Follow(PreviewTopic topic)
    {
        if (topic != _topic)
        {
            ShowTopic(topic);
        }
    }

    public void ShowTopic(PreviewTopic topic)
    {
        _topic = topic;
        // The index into Topics is the enum's value, in the same order as the constructor lists
        // them.
        var selected = (int)topic;
        for (var index = 0; index < Topics.Count; index++)
        {
            Topics[index].IsSelected = index == selected;
        }

        Raise(nameof(Topic));
        Raise(nameof(EmptyLine));
        // fresh is true so the list is rebuilt, since a different part has different pages, even
        // when the counts happen to match.
        Arrange(fresh: true);
    }

    /// <summary>Tells the preview how big it is.</summary>
    public void SetViewport(double width, double height, double renderScaling)
    {
        // Sizes are floored at 160 by 200 so that page and thumbnail widths stay positive in a
        // tiny panel.
        width = Math.Max(160, width);
        height = Math.Max(200, height);
        // Changes under 16 pixels, and scaling changes under 0.01, are ignored, so small layout
        // jitters do not set off a full redraw.
        if (Math.Abs(width - _viewWidth) < 16 && Math.Abs(height - _viewHeight) < 16
            && Math.Abs(renderScaling - _renderScaling) < 0.01)
        {
            return;
        }

        _viewWidth = width;
        _viewHeight = height;
        _renderScaling = renderScaling;
        Resize();
    }

    private double PageWidthNow => _topic switch
    {
        PreviewTopic.Book => ThumbnailWidth,

        // In whole pages, the tallest page that fits; otherwise the width of the preview.
        _ when _wholePage => Math.Min(_viewWidth, Math.Max(160, (_viewHeight - 48) / 1.414)),
        _ => _viewWidth,
    };

    /// <summary>The width of the small pages shown under "All pages".</summary>
    private double ThumbnailWidth
    {
        get
        {
            // At least two columns, each about 124 wide including its gap. For example, a width of
            // 400 gives (400 + 14) / 124 = 3 columns, each floor((400 - 28) / 3) = 124 wide.
            var columns = Math.Max(2, (int)((_viewWidth + Gap) / 124));
            return Math.Floor((_viewWidth - ((columns - 1) * Gap)) / columns);
        }
    }

    /// <summary>
    /// Sets one item's sizes without disturbing its picture.
    /// </summary>
    private void Size(PreviewItem item)
    {
        var width = PageWidthNow;
        item.IsThumbnail = _topic == PreviewTopic.Book;
        // Headings, and dividers shown full size, span the whole preview; pages take the page
        // width.
        item.ItemWidth = item.IsHeading || (item.IsBlock && !item.IsThumbnail) ? _viewWidth : width;
        // Space is held at the page's shape before its picture arrives, so the list does not jump
        // as pictures come in.
        item.ReservedHeight = width * 1.414;

        // A small divider's place-holder is shaped as the page it stands for.
        item.BlockHeight = item.IsBlock && item.IsThumbnail ? width * 1.414 : double.NaN;
    }

    private void Resize()
    {
        foreach (var item in Items)
        {
            Size(item);
            // The old picture is dropped so the page is drawn again at the new size and sharpness.
            item.Image = null;
        }

        // Only pages without a picture are drawn, so every page is drawn again here.
        _ = DrawAsync();
    }

    private async Task UpdateAsync()
    {
        var request = _request();
        // Each update takes a new number. If a later one has started by the time this one's result
        // arrives, that result is dropped.
        var version = ++_version;
        IsUpdating = true;
        try
        {
            if (!PdfRenderer.IsAvailable)
            {
                StatusLine = PdfRenderer.Problem ?? "Pages cannot be shown here.";
                return;
            }

            // The bundle is built off the UI thread; the request is read before this, on the UI
            // thread.
            var preview = await Task.Run(() => BundleBuilder.Preview(request.Documents, request.Options, request.SelectedOrder));
            if (version != _version)
            {
                return;
            }

            _preview = preview;
            _selectedOrder = request.SelectedOrder;
            IsEstimate = !preview.PagesKnown;

            StatusLine = string.Join(" ", preview.Notes);
            Arrange(fresh: false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (version == _version)
            {
                StatusLine = "The preview could not be drawn: " + FileProblems.Describe(exception);
            }
        }
        finally
        {
            // Only the latest update clears the busy flag; if an older one finished last, it would
            // hide the work still running.
            if (version == _version)
            {
                IsUpdating = false;
                Raise(nameof(IsEmpty));
            }
        }
    }

    /// <summary>
    /// Brings the shown items up to date. When the same pages are shown as before,
    /// each item takes the new description and keeps its picture; otherwise the
    /// list is rebuilt.
    /// </summary>
    private void Arrange(bool fresh)
    {
        if (_preview is null)
        {
            return;
        }

        var lines = Lines(_preview);
        // The lists are the same only when every item has the same kind and order in the same
        // place. A single added or removed page rebuilds the list.
        var same = !fresh && lines.Count == Items.Count &&
                   lines.Zip(Items).All(pair => pair.First.Kind == pair.Second.Kind && pair.First.Order == pair.Second.Order);

        if (same)
        {
            for (var index = 0; index < lines.Count; index++)
            {
                // Updating the items in place keeps the list, and so its scroll position.
                Items[index].Caption = lines[index].Caption;
                Items[index].Label = lines[index].Label;
                Items[index].PdfIndex = lines[index].PdfIndex;
                Items[index].IsCurrent = lines[index].IsCurrent;
                Items[index].Areas = lines[index].Areas;
                // The page itself may have changed (its number, stamp or turn), so it is drawn again.
                Items[index].Image = null;
            }
        }
        else
        {
            foreach (var item in Items)
            {
                // Pictures are dropped from the outgoing items so they are not held after the list
                // is cleared.
                item.Image = null;
            }

            Items.Clear();
            foreach (var item in lines)
            {
                Size(item);
                Items.Add(item);
            }
        }

        foreach (var item in Items)
        {
            item.Point(_selectedOrder);
        }

        if (_selectedOrder != _revealed && Items.Count(item => item.IsPage) > 1)
        {
            // Once per selection, so moving on the preview's own scroll bar does not
            // fight the reader; and only where the selection is one of several, since
            // a single-page view has nowhere to scroll.
            if (Items.FirstOrDefault(item => item.Holds(_selectedOrder)) is { } shown)
            {
                _revealed = _selectedOrder;
                Reveal?.Invoke(shown);
            }
        }

        var pages = lines.Count(item => item.IsPage);
        Heading = _topic switch
        {
            PreviewTopic.Document => lines.FirstOrDefault(item => item.IsBlock || item.IsPage)?.Caption is { } caption
                ? caption[(caption.IndexOf(':', StringComparison.Ordinal) + 1)..].Trim()
                : string.Empty,
            PreviewTopic.Book => Words.Plural(_preview.Pages.Sum(page => page.Pages), "page") + (_preview.VolumeCount > 1 ? $" in {_preview.VolumeCount} volumes" : string.Empty),
            _ => Words.Plural(pages, "page"),
        };
        Raise(nameof(IsEmpty));
        _ = DrawAsync();
    }

    /// <summary>
    /// The pages that belong to what is shown: the selected document, the pages
    /// before the index, the index of the first volume, the dividers, or all pages.
    /// </summary>
    private List<PreviewItem> Lines(BundlePreview preview)
    {
        List<PreviewItem> items = [];
        var pages = preview.Pages;
        switch (_topic)
        {
            case PreviewTopic.Document:
                if (_selectedOrder is { } selected)
                {
                    items.AddRange(pages
                        .Where(page => page.Order == selected && page.Kind is not (PreviewPageKind.SectionDivider or PreviewPageKind.SubsectionDivider))
                        .Select(Item));
                }

                break;

            case PreviewTopic.Cover:

                // Everything placed before the index.
                items.AddRange(pages
                    .Where(page => page.Kind is PreviewPageKind.Cover or PreviewPageKind.Front)
                    .Select(Item));
                break;

            case PreviewTopic.Index:
                items.AddRange(pages.Where(page => page.Kind == PreviewPageKind.Index && page.Volume == 1).Select(Item));
                break;

            case PreviewTopic.Dividers:
                items.AddRange(pages
                    .Where(page => page.Kind is PreviewPageKind.SectionDivider or PreviewPageKind.TabDivider or PreviewPageKind.SubsectionDivider)
                    .Select(Item));
                break;

            default:
                // Starts at 0, which is not a volume number, so the first page always opens with a
                // heading when there are several volumes.
                var current = 0;
                foreach (var page in pages)
                {
                    if (preview.VolumeCount > 1 && page.Volume != current)
                    {
                        current = page.Volume;
                        items.Add(new PreviewItem { Kind = "heading", Caption = "Volume " + current.ToString(CultureInfo.InvariantCulture) + " of " + preview.VolumeCount.ToString(CultureInfo.InvariantCulture) });
                    }

                    items.Add(Item(page));
                }

                break;
        }

        return items;
    }

    private static string Range(PreviewPage page)
    {
        var count = Words.Plural(page.Pages, "page");
        if (page.Label is null)
        {
            return count + ", not numbered";
        }

        return page.LastLabel is null ? "page " + page.Label + " · " + count : $"pages {page.Label}–{page.LastLabel} · {count}";
    }

    private async Task DrawAsync()
    {
        // A newer drawing pass stops the older one, and each pass holds its own token; the
        // previous source is not disposed here.
        _drawing?.Cancel();
        var cancel = new CancellationTokenSource();
        _drawing = cancel;
        var preview = _preview;
        if (preview is null)
        {
            return;
        }

        // Pages without a picture are drawn four at a time.
        var pending = Items.Where(item => item.Image is null && item.PdfIndex is not null).ToList();
        var shownWidth = PageWidthNow;
        // 595.28 points is the width of an A4 page. For example, a shown width of 400 at scaling 2
        // gives 800 / 595.28 ≈ 1.34 pixels per point.
        var pixelsPerPoint = shownWidth * _renderScaling / 595.28;
        try
        {
            foreach (var batch in pending.Chunk(4))
            {
                var indexes = batch.Select(item => item.PdfIndex!.Value).ToList();
                var pages = await Task.Run(() => PdfRenderer.Render(preview.Pdf, indexes, pixelsPerPoint, cancel.Token), cancel.Token);
                // Checked again after the await, since a newer pass may have begun while this
                // batch was drawing; its results must not overwrite the newer ones.
                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                for (var index = 0; index < batch.Length; index++)
                {
                    var page = pages[index];
                    // The width is given back in logical pixels and never exceeds the shown width.
                    // A narrower page keeps its own width and shape.
                    var width = Math.Min(shownWidth, page.WidthPoints * pixelsPerPoint / _renderScaling);
                    batch[index].Show(PageImages.ToBitmap(page), width, width * page.HeightPoints / page.WidthPoints);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusLine = "The preview could not be drawn: " + FileProblems.Describe(exception);
        }
    }

    private PreviewItem Item(PreviewPage page)
    {
        var selected = _selectedOrder;
        var order = page.Order;

        return new PreviewItem
        {
            Kind = page.PdfIndex is null ? "block" : "page",
            PdfIndex = page.PdfIndex,
            Order = order,
            Caption = page.Caption,
            Label = page.Kind == PreviewPageKind.Document ? Range(page) : page.Label ?? "Not numbered",
            IsCurrent = order is not null && order == selected,
            Areas = page.Areas,
            Open = order is { } target ? new Act(() => _select(target)) : null,
        };
    }
}
