using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Quabelio.Engines;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
    TopLevel? _top;
    bool _reportQueued;
    PageTile? _pressedTile;
    Avalonia.Point _start;
    bool _dragging, _suppressTap;
    Border? _marked;
    int _before = -1;

    public PagesView()
    {
        AvaloniaXamlLoader.Load(this);
        // The page tiles are built by the tile template beside this view, the flag rows and
        // written files by its builders; the crop and insert-pages dialogs show in the window's
        // dialog overlay, outside this view.
        var tiles = new TileBuilder(this);
        DataTemplates.Add(new FuncDataTemplate<PageTile>((_, _) => (Control)TileTemplate.Build(tiles)));
        DataTemplates.Add(new FuncDataTemplate<IssueRow>((_, _) => BuildFlagRow()));
        DataTemplates.Add(new FuncDataTemplate<WrittenLine>((_, _) => BuildNoteCard()));
        Resources["Choice"] = ChoiceTemplate;
        PagesDialogViews.Register();
        // Tunnel and handledEventsToo, so a press, move or release is seen even when a tile or
        // button inside has already handled it.
        AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) =>
        {
            _top = TopLevel.GetTopLevel(this);
            if (_top is not null)
            {
                _top.ScalingChanged += OnScalingChanged;
                // Called once by hand, so the model gets the current scale without waiting for a
                // change.
                OnScalingChanged(_top, EventArgs.Empty);
            }

            this.FindControl<Panel>("ViewerSpace")?.SizeChanged += (_, at) =>
            {
                if (DataContext is PagesViewModel model)
                    model.ViewerHeight = at.NewSize.Height;
            };

            var scroller = this.FindControl<ScrollViewer>("TileScroller");
            if (scroller is not null)
            {
                // Any scroll or resize can change which rows are realized, and so which pages are
                // showing.
                scroller.ScrollChanged += (_, _) => ReportShowing();
                scroller.SizeChanged += (_, _) => ReportShowing();
            }

            this.FindControl<ItemsControl>("TileList")?
                .ContainerPrepared += (_, _) => ReportSoon();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unhooking stops the old window keeping this view alive through its ScalingChanged
            // event.
            if (_top is not null) { _top.ScalingChanged -= OnScalingChanged; _top = null; }
        };

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not PagesViewModel model) return;
            var host = new ToolHost(this, "Documents",
                DocumentTypes.PickerPatterns.ToArray());
            model.Attach(host, Environment.ProcessPath ?? string.Empty);
            model.OpenFile = MadeFileOpener.For(this);
            host.AcceptDrops(() => model.IsIdle, model.AddPathsAsync);
            // The display doesn't exist before the view is in a window.
            // Catch it when the view actually lands on one.
            if (_top is not null) model.DisplayScale = _top.RenderScaling;
        };
    }

    // Put the viewed page back on the display's pixel grid whenever the scale
    // changes - the window crossing onto a differently scaled monitor is the
    // common way, and nothing fires when only that happens.
    void OnScalingChanged(object? sender, EventArgs e)
    {
        if (_top is null) return;
        if (DataContext is PagesViewModel model)
            model.DisplayScale = _top.RenderScaling;
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Arrow keys belong to the tile list only when the list has the
        // focus. Tapping a row leaves the cursor on it - which would
        // otherwise quietly turn the arrows from scrolling into turning
        // whatever was tapped last.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (DataContext is not PagesViewModel model
            || !model.IsIdle
            || !model.ShowingEditor
            || !model.HasEditable
            || (focused is not null && focused != this
                && focused != this.FindControl<ScrollViewer>("TileScroller")))
            return;

        bool together = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool all = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        if (model.IsViewing)
        {
            // What you were looking at is what you mean, whichever page that
            // turns out to be now onwards. Up and down follow the order the
            // pages are showing them in - the order the page will be
            // written as. The same handler as the buttons, so a key cannot
            // reach anywhere the pointer could not.
            switch (e.Key)
            {
                case Key.Escape: model.CloseView.Execute(null); break;
                case Key.Up or Key.Left or Key.PageUp:
                    model.ViewPrevious.Execute(null); break;
                case Key.Down or Key.Right or Key.PageDown:
                    model.ViewNext.Execute(null); break;
                case Key.Space: model.ChooseViewed.Execute(null); break;
                case Key.Delete: model.TakeOutViewed.Execute(null); break;
                default: return;
            }
            e.Handled = true;
            return;
        }

        if (!model.HasTiles)
            return;

        switch (e.Key)
        {
            case Key.Left:
                Reveal(model.MoveFocus(-1, together));
                break;
            case Key.Right:
                Reveal(model.MoveFocus(+1, together));
                break;
            case Key.Up:                                    // one row up
                Reveal(model.MoveFocus(-model.Across, together));
                break;
            case Key.Down:                                  // one row down
                Reveal(model.MoveFocus(+model.Across, together));
                break;
            case Key.Home:                                  // to the first page
                // A step of the full tile count is clamped by the model to the first page, if
                // MoveFocus clamps; the same goes for End.
                Reveal(model.MoveFocus(-model.Tiles.Count, together));
                break;
            case Key.End:                                   // to the last page
                Reveal(model.MoveFocus(+model.Tiles.Count, together));
                break;
            case Key.Space:                                 // the cursor's page, whatever its number
                // With no cursor yet, Space first puts it on the first page, then toggles that
                // page.
                if (model.FocusedPosition < 0) Reveal(model.FocusPage(0));
                model.ToggleFocused();
                break;
            case Key.Enter:                                 // the fix-up pane for the cursor's page
                model.ViewFocused();
                break;
            case Key.Back or Key.Delete:
                model.TakeOut.Execute(null);
                break;
            case Key.Escape:
                // Escape with nothing chosen stays unhandled, so it can go on to outer handlers.
                if (model.HasChosen) model.ChooseNone.Execute(null);
                else return;
                break;
            // Ctrl+R is left alone; Shift turns the other way.
            case Key.R when !all:
                (together ? model.TurnLeft : model.TurnRight).Execute(null);
                break;
            case Key.A when all:
                model.ChooseAll.Execute(null);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    void Reveal(int position)
    {
        // A negative position means nothing moved; Across of zero would divide by zero.
        if (position < 0 || DataContext is not PagesViewModel model || model.Across <= 0)
            return;
        this.FindControl<ItemsControl>("TileList")?
            .ScrollIntoView(position / model.Across);
    }

    void OnTileDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is Control { DataContext: PageTile tile }
            && DataContext is PagesViewModel model)
        {
            // The first half of a double tap has toggled the page; this tap
            // only decides where it goes, so put that back.
            model.Tap(tile, range: false);
            model.View(tile);
            e.Handled = true;
        }
    }

    void ReportSoon()
    {
        // Many containers are prepared in one layout pass; this collapses them into one report,
        // run once layout has settled at background priority.
        if (_reportQueued) return;
        _reportQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _reportQueued = false;
            ReportShowing();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // How many tiles fit across the list's real width: the viewport less the
    // panel's padding, by a tile's minimum width plus its margins.
    void ReportShowing()
    {
        if (DataContext is not PagesViewModel model) return;
        var scroller = this.FindControl<ScrollViewer>("TileScroller");
        var list = this.FindControl<ItemsControl>("TileList");
        if (scroller is null || list is null) return;

        // Viewport less the panel's padding (14 each side) and the row's margin (6 each side);
        // what is left is split into tile strides, at least on the numbers in this line.
        double available = scroller.Viewport.Width - 14.0 * 2 - 6.0 * 2;
        if (available > 0)
            model.SetAcross((int)Math.Floor((available + 4.0)
                                            / model.TileStride));

        int first = int.MaxValue, last = -1;
        foreach (var container in list.GetRealizedContainers())
        {
            // Rows still being prepared can arrive with no tiles; skipping them keeps first and
            // last on real positions.
            if (container.DataContext is not TileRow { Tiles: { } tiles } row || tiles.Count == 0)
                continue;
            first = Math.Min(first, row.Tiles[0].Position);
            last = Math.Max(last, row.Tiles[^1].Position);
        }
        // last stays -1 when no row with tiles is realized, and then nothing is reported, so the
        // model never sees int.MaxValue as a first page.
        if (last >= 0) model.ShowingPages(first, last);
    }

    // ----- drag and drop rearrangement -----
    // Avalonia has no drag source. Rather than a drag-and-drop operation, the
    // page is moved when the pointer is released over the tile it is being
    // dropped on.

    static Border? TileAt(Avalonia.Visual? visual)
    {
        // Walk up from the hit element to the nearest tile border that carries a page, so a hit on
        // a tile's image or label still counts.
        for (var at = visual; at is not null; at = at.GetVisualParent())
            if (at is Border { Classes: var classes } border
                && classes.Contains("tile")
                && border.DataContext is PageTile)
                return border;
        return null;
    }

    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressedTile = null;
        // A flag left over from a drag released away from its own tile never met its tap.
        _suppressTap = false;
        // Any press other than a left press clears the pending tile, so a later move cannot start
        // a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (TileAt(e.Source as Avalonia.Visual)
            is { DataContext: PageTile tile } border)
        {
            _pressedTile = tile;
            _start = e.GetPosition(this);
        }
    }

    void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedTile is null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || DataContext is not PagesViewModel model || !model.IsIdle)
            return;

        var at = e.GetPosition(this);
        // Only a move of 8 or more pixels, measured as distance across plus distance down, starts
        // a drag, so a click with a slight wobble stays a tap. Once dragging, every move is
        // followed.
        if (!_dragging && Math.Abs(at.X - _start.X) + Math.Abs(at.Y - _start.Y) < 8)
            return;

        _dragging = true;
        Cursor = new Cursor(StandardCursorType.DragMove);
        var over = this.InputHitTest(at) as Avalonia.Visual;
        // Clear the old marker first, so moving off all tiles leaves nothing marked.
        Mark(null, false);
        if (TileAt(over) is { DataContext: PageTile target } border)
        {
            // The right half of a tile drops after it, the left half before it; _before is the
            // position the dragged pages will be inserted ahead of.
            bool after = e.GetPosition(border).X > border.Bounds.Width / 2;
            Mark(border, after);
            // _before keeps the last tile that was marked, even after the pointer leaves every
            // tile, so releasing there still drops at that place.
            _before = target.Position + (after ? 1 : 0);
        }
    }

    void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A drag that never crossed a tile leaves _before at -1, and then the release moves
        // nothing.
        if (_dragging && _pressedTile is { } tile && _before >= 0
            && DataContext is PagesViewModel model)
        {
            model.DropPages(tile, _before);
            // The release after a drag still raises Tapped on the tile; this flag makes
            // OnTileTapped swallow that one tap.
            _suppressTap = true;    // the press was a drag, not a click
            e.Handled = true;
        }
        // Reset whether or not a drop happened, so the next press starts clean.
        Mark(null, false);
        _dragging = false;
        _pressedTile = null;
        _before = -1;
        Cursor = Cursor.Default;
    }

    void Mark(Border? border, bool after)
    {
        _marked?.Classes.Remove("dropbefore");
        _marked?.Classes.Remove("dropafter");
        _marked = border;
        border?.Classes.Add(after ? "dropafter" : "dropbefore");
    }

    void OnTileTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The flag is used up by one tap, so the following click acts normally.
        if (_suppressTap) { _suppressTap = false; return; }
        if (sender is not Control { DataContext: PageTile tile })
            return;
        if (DataContext is PagesViewModel model)
        {
            // Shift extends the choice from the last tapped page rather than toggling one page.
            model.Tap(tile, range: e.KeyModifiers.HasFlag(KeyModifiers.Shift));

            // The list's own keys - the arrows, very much - go to whatever has
            // the focus, and a tile click leaves it on the window.
            this.FindControl<ScrollViewer>("TileScroller")?.Focus();
        }
    }
}
