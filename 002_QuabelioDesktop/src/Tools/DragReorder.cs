/*
 * Turns a left-button press on a marked row or group handle into a pointer drag over a card list.
 * The press is only recorded until the pointer moves past a small threshold; then the pointer is
 * captured, a ghost copy of the item follows it on an overlay canvas, and an insertion line marks
 * the computed target. A 16 ms timer scrolls the list while the pointer sits near the top or
 * bottom edge, and re-runs the placement after each scroll step. On release the target is handed
 * to the item or group move callback. Escape, or losing capture, tears down all drag state
 * instead.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// UI-only drag reordering for card lists. Controls marked with the <c>dragitem</c>
/// class are dragged as single items, and controls marked <c>draghandle</c> inside a
/// <c>draggroup</c> drag the whole group. Reordering here only changes presentation;
/// the caller's <c>moveItem</c>/<c>moveGroup</c> action applies the new order.
///
/// The dragged item is the INNERMOST DataContext found along the visual parent chain,
/// stopping at the drag root.
/// </summary>
public sealed class DragReorder
{
    /// <summary>
    /// Distance in root coordinates the pointer must travel on at least one axis before a press
    /// becomes a drag.
    /// </summary>
    private const double Threshold = 5;
    /// <summary>
    /// Height of the band at the top and bottom of the scroll viewport that triggers automatic
    /// scrolling.
    /// </summary>
    private const double EdgeScroll = 44;
    private readonly Control _root;
    private readonly Canvas _layer;
    private readonly ContentControl _ghost;
    private readonly Border _line;
    private readonly ScrollViewer _scroll;
    private readonly Func<bool> _enabled;
    private readonly Action<object, DropSpot> _moveItem;
    private readonly Action<object, int>? _moveGroup;
    private readonly Action<object, bool>? _dragging;
    private readonly DispatcherTimer _scroller;

    /// <summary>
    /// The pressed item or group model; non-null from press until release or cancel, even before
    /// the drag activates.
    /// </summary>
    private object? _pressed;
    private bool _pressedIsGroup;
    private Point _start;
    private Point _grab;
    private bool _active;
    private DropSpot? _spot;
    /// <summary>
    /// Target group index for a group drag; -1 means no target has been computed yet.
    /// </summary>
    private int _groupSpot = -1;
    /// <summary>
    /// Signed offset applied per timer tick; negative scrolls up, zero leaves the offset alone.
    /// </summary>
    private double _scrollBy;
    /// <summary>
    /// Kept so Cancel can release capture when no pointer event is at hand.
    /// </summary>
    private IPointer? _pointer;
    /// <summary>
    /// Last pointer position in layer coordinates, reused by the scroll timer because the content
    /// moves under a pointer that has not moved.
    /// </summary>
    private Point _last;

    public DragReorder(
        Control root,
        Canvas layer,
        ContentControl ghost,
        Border line,
        ScrollViewer scroll,
        Func<bool> enabled,
        Action<object, DropSpot> moveItem,
        Action<object, int>? moveGroup = null,
        Action<object, bool>? dragging = null)
    {
        _root = root;
        _layer = layer;
        _ghost = ghost;
        _line = line;
        _scroll = scroll;
        _enabled = enabled;
        _moveItem = moveItem;
        _moveGroup = moveGroup;
        _dragging = dragging;
        _scroller = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _scroller.Tick += (_, _) =>
        {
            if (_scrollBy == 0) return;
            // Clamps to the scrollable range so the offset never goes below 0 or past extent minus
            // viewport height.
            _scroll.Offset = new Vector(
                _scroll.Offset.X,
                Math.Clamp(_scroll.Offset.Y + _scrollBy, 0, Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height)));
            Track(_last);
        };

        // Tunnel routing with handledEventsToo lets the root see presses before child controls and
        // even when they mark them handled.
        root.AddHandler(InputElement.PointerPressedEvent, Pressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        root.AddHandler(InputElement.PointerMovedEvent, Moved, RoutingStrategies.Tunnel, handledEventsToo: true);
        root.AddHandler(InputElement.PointerReleasedEvent, Released, RoutingStrategies.Tunnel, handledEventsToo: true);
        // When the root loses pointer capture the drag is aborted and the ghost cleared; a child
        // losing capture to the root as the drag begins is ignored.
        root.AddHandler(InputElement.PointerCaptureLostEvent, (_, e) =>
        {
            if (!_active || ReferenceEquals(e.Source, _root)) Cancel();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Escape cancels an active drag.
        root.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (_active && e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_enabled() || !e.GetCurrentPoint(_root).Properties.IsLeftButtonPressed || e.Source is not Visual visual) return;
        // Walks from the hit control up to the root; the first matching marker wins, so inner
        // markers take precedence over outer ones.
        for (var current = visual; current != null && current != _root; current = current.GetVisualParent())
        {
            if (current is TextBox) return;
            if (current is not Control control) continue;
            if (control.Classes.Contains("draghandle"))
            {
                // With includeSelf set this resolves to the handle itself, so the draggroup search
                // below starts at the handle.
                var heading = control.FindAncestorOfType<Control>(true);
                if (heading != null)
                {
                    var group = Ancestor(heading, "draggroup");
                    // Without a group callback a handle falls through to the nodrag and dragitem
                    // checks, so a handle inside a row can still drag that row.
                    if (group?.DataContext is { } groupModel && _moveGroup != null)
                    {
                        Pending(groupModel, true, e);
                        return;
                    }
                }
            }
            if (control.Classes.Contains("nodrag")) return;
            if (control.Classes.Contains("dragitem"))
            {
                // Use only the innermost DataContext along the visual chain.
                if (control.DataContext is { } dataItem)
                {
                    Pending(dataItem, false, e);
                    return;
                }
            }
        }
    }

    private void Pending(object item, bool isGroup, PointerPressedEventArgs e)
    {
        _pressed = item;
        _pressedIsGroup = isGroup;
        _start = e.GetPosition(_root);
        _pointer = e.Pointer;
    }

    private void Moved(object? sender, PointerEventArgs e)
    {
        if (_pressed == null) return;
        var point = e.GetPosition(_layer);
        _last = point;
        if (!_active)
        {
            var root = e.GetPosition(_root);
            // The drag starts only once either axis moves 5 or more; for example a move of 3 by 4
            // stays pending, while 6 by 0 begins.
            if (Math.Abs(root.X - _start.X) < Threshold && Math.Abs(root.Y - _start.Y) < Threshold) return;
            Begin(e, point);
        }
        Track(point);
        e.Handled = true;
    }

    private void Begin(PointerEventArgs e, Point at)
    {
        _active = true;
        e.Pointer.Capture(_root);
        var source = Rows()
            .FirstOrDefault(candidate => ReferenceEquals(candidate.DataContext, _pressed));
        // Keeps the grab offset inside the row so the ghost keeps its position relative to the
        // pointer; x is clamped, so pressing 90 units into a row gives 60.
        if (source != null && source.TranslatePoint(new Point(0, 0), _layer) is { } origin)
            _grab = new Point(Math.Clamp(at.X - origin.X, 12, 60), at.Y - origin.Y);
        else
            _grab = new Point(24, 18);
        _ghost.Content = _pressed;
        _ghost.Width = Math.Max(120, _layer.Bounds.Width - 20);
        _ghost.IsVisible = true;
        _line.IsVisible = false;
        _dragging?.Invoke(_pressed!, true);
        _scroller.Start();
    }

    private void Track(Point at)
    {
        if (!_active) return;
        // The ghost is pinned horizontally and only follows the pointer vertically.
        Canvas.SetLeft(_ghost, 10);
        Canvas.SetTop(_ghost, at.Y - _grab.Y);
        var viewport = _layer.TranslatePoint(at, _scroll) ?? at;
        // Speed grows with depth into the edge band: 14 units from the top gives (44-14)/3 = 10
        // per tick upward, while 40 gives 1.33, raised to the minimum of 2.
        _scrollBy = viewport.Y < EdgeScroll ? -Math.Max(2, (EdgeScroll - viewport.Y) / 3)
            : viewport.Y > _scroll.Bounds.Height - EdgeScroll ? Math.Max(2, (viewport.Y - (_scroll.Bounds.Height - EdgeScroll)) / 3)
            : 0;
        if (_pressedIsGroup) PlaceGroup(at);
        else PlaceItem(at);
    }

    private void PlaceItem(Point at)
    {
        // Headings and visible rows are merged and sorted by top; entries whose box could not be
        // resolved get a zero-width default and are dropped.
        var entries = Groups()
            .Select(pair => (Row: pair.Control, Box: pair.Box, Heading: true, Group: (object?)pair.Control.DataContext))
            .Concat(Rows().Where(row => row.IsEffectivelyVisible)
                .Select(row => (Row: row, Box: Box(row).GetValueOrDefault(), Heading: false, Group: Ancestor(row, "draggroup-host")?.DataContext)))
            .Where(entry => entry.Box.Width > 0)
            .OrderBy(entry => entry.Box.Top)
            .ToList();
        if (entries.Count == 0) return;
        // The target follows the last entry whose vertical center is at or above the pointer.
        var above = entries.LastOrDefault(entry => entry.Box.Center.Y <= at.Y);
        object? group;
        int index;
        double y;
        if (above.Row == null)
        {
            var first = entries[0];
            group = first.Group;
            index = 0;
            // Above everything, the drop goes to index 0 of the first entry's group, with the line
            // under a heading or over a row.
            y = first.Heading ? first.Box.Bottom : first.Box.Top;
        }
        else if (above.Heading)
        {
            group = above.Group;
            index = 0;
            y = above.Box.Bottom;
        }
        else
        {
            group = above.Group;
            // Index counts rows of the same group; for example being below the center of that
            // group's second row gives index 2.
            index = entries.Where(entry => !entry.Heading && entry.Group == group)
                .ToList().FindIndex(entry => ReferenceEquals(entry.Row, above.Row)) + 1;
            y = above.Box.Bottom;
        }
        // The line takes its left and width from the first row, or from the first heading when
        // there are no rows.
        var anchor = entries.First(entry => !entry.Heading || entries.All(other => other.Heading));
        _spot = new DropSpot(group, index);
        ShowLine(anchor.Box.Left, y, anchor.Box.Width);
    }

    private void PlaceGroup(Point at)
    {
        var groups = Groups();
        if (groups.Count == 0) return;
        // Index is the number of groups whose center lies above the pointer, from 0 to the group
        // count; with three groups and the pointer between the first and second centers it is 1.
        var index = groups.Count(pair => pair.Box.Center.Y < at.Y);
        _groupSpot = index;
        // The end position uses the bottom of the last group's host, so the line falls below that
        // group's content and not just its heading.
        var y = index >= groups.Count ? Bottom(groups[^1].Control) + 2 : groups[index].Box.Top - 4;
        ShowLine(groups[0].Box.Left, y, groups[0].Box.Width);
    }

    private double Bottom(Control heading)
    {
        // Falls back to the heading when it has no draggroup-host ancestor, and to 0 when no box
        // can be resolved.
        var host = Ancestor(heading, "draggroup-host") ?? heading;
        return Box(host)?.Bottom ?? 0;
    }

    private void ShowLine(double left, double y, double width)
    {
        _line.Width = Math.Max(40, width - 16);
        Canvas.SetLeft(_line, left + 8);
        if (!_line.IsVisible)
        {
            // A newly shown line jumps straight to its spot; transitions are restored at
            // background priority so later moves animate.
            _line.Transitions = null;
            Canvas.SetTop(_line, y - 1.5);
            _line.IsVisible = true;
            Dispatcher.UIThread.Post(() => _line.ClearValue(Animatable.TransitionsProperty), DispatcherPriority.Background);
        }
        else
        {
            Canvas.SetTop(_line, y - 1.5);
        }
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (_pressed == null) return;
        var item = _pressed;
        if (!_active)
        {
            // A press without enough movement is just a click; the event stays unhandled so the
            // child still receives it.
            _pressed = null;
        }
        else
        {
            e.Handled = true;
            // State is copied first because End resets it, so the callbacks run only after the
            // ghost and line are hidden.
            var spot = _spot;
            var groupSpot = _groupSpot;
            var isGroup = _pressedIsGroup;
            End();
            e.Pointer.Capture(null);
            // If no target was ever computed, for example with no groups or entries, nothing is
            // moved.
            if (isGroup && groupSpot >= 0) _moveGroup?.Invoke(item, groupSpot);
            else if (!isGroup && spot != null) _moveItem(item, spot);
        }
    }

    private void Cancel()
    {
        if (_active)
        {
            End();
            _pointer?.Capture(null);
        }
        _pressed = null;
    }

    private void End()
    {
        // Reports the end of the drag using the model before it is cleared below.
        _dragging?.Invoke(_pressed!, false);
        _active = false;
        _pressed = null;
        _spot = null;
        _groupSpot = -1;
        _scrollBy = 0;
        _scroller.Stop();
        _ghost.IsVisible = false;
        _ghost.Content = null;
        _line.IsVisible = false;
    }

    private List<Control> Rows()
    {
        // Rows are collected in visual tree order regardless of visibility; PlaceItem filters out
        // invisible ones.
        return _root.GetVisualDescendants().OfType<Control>()
            .Where(control => control.Classes.Contains("dragitem")).ToList();
    }

    private List<(Control Control, Rect Box)> Groups()
    {
        return _root.GetVisualDescendants().OfType<Control>()
            .Where(control => control.Classes.Contains("draggroup") && control.IsEffectivelyVisible)
            .Select(control => (control, Box: Box(control)))
            .Where(pair => pair.Box.HasValue)
            .Select(pair => (pair.control, Box: pair.Box!.Value))
            .ToList();
    }

    private Rect? Box(Control control)
    {
        // Returns null when the control cannot be mapped into the layer's coordinate space.
        if (control.TranslatePoint(new Point(0, 0), _layer) is not { } origin) return null;
        return new Rect(origin, control.Bounds.Size);
    }

    private static Control? Ancestor(Control control, string cssClass)
    {
        // The search includes the control itself before walking up the visual parents.
        for (var current = control as Visual; current != null; current = current.GetVisualParent())
            if (current is Control ancestor && ancestor.Classes.Contains(cssClass)) return ancestor;
        return null;
    }
}
