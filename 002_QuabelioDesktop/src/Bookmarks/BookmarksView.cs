/*
 * Wires a BookmarksViewModel whenever the data context changes: two file hosts, a file opener, and
 * PDF drops accepted only while the model is idle. While attached to a window it keeps
 * DisplayScale matched to that window's render scaling.
 */
using System;
using Avalonia.Controls;

namespace Quabelio.Desktop.Bookmarks;

public sealed partial class BookmarksView : UserControl
{
    private TopLevel? _top;

    public BookmarksView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Any other context is ignored, and each new model gets its own fresh hosts.
            if (DataContext is not BookmarksViewModel model) return;
            var pdf = new Tools.ToolHost(this, "PDF", "*.pdf");
            var list = new Tools.ToolHost(this, "List (CSV, Excel or Word table)", "*.csv", "*.xlsx", "*.docx");
            model.Attach(pdf, list);
            model.OpenFile = Tools.MadeFileOpener.For(this);
            // Falls back to 1.0 before the view sits in a window; the attach handler then sets the
            // real scale.
            model.DisplayScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            pdf.AcceptDrops(() => model.IsIdle, model.AddAsync);
        };
        AttachedToVisualTree += (_, _) =>
        {
            // Kept so that detaching unsubscribes from the same TopLevel.
            _top = TopLevel.GetTopLevel(this);
            if (_top is not null) { _top.ScalingChanged += OnScalingChanged; OnScalingChanged(_top, EventArgs.Empty); }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_top is not null) { _top.ScalingChanged -= OnScalingChanged; _top = null; }
        };
        // Select the clicked row. Tunnelling, and handledEventsToo, so the checkbox
        // press is still caught before the controls' own buttons get to handle it.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.Source is Control c && c.DataContext is BookmarkRow row)
                row.Owner.Selected = row;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnScalingChanged(object? sender, EventArgs e)
    {
        // Skips the update once detached or when the context is not the model.
        if (_top is not null && DataContext is BookmarksViewModel model)
            model.DisplayScale = _top.RenderScaling;
    }
}
