using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// The Bundle workbench - document library, preview and index.
/// </summary>
public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>
    /// The template flyout: its button opens it, its search box takes focus
    /// once it is open, and tapping a template applies it and closes it.
    /// The page gets this view's link opener whenever it is bound.
    /// </summary>
    private void WireTemplates(Button button, Flyout flyout)
    {
        button.Click += (_, _) => button.Flyout?.ShowAt(button);

        // Posted so that focus is set after the flyout content is shown and can take it.
        flyout.Opened += (_, _) => Dispatcher.UIThread.Post(FocusFind);

        if (flyout.Content is Control content)
        {
            content.Tapped += (_, e) =>
            {
                // The search includes the tapped visual itself, so a tap on a template button or
                // anything inside it counts, but only buttons with the "tpl" class do.
                if (e.Source is Visual visual
                    && visual.FindAncestorOfType<Button>(true) is { } target
                    && target.DataContext is TemplateItem item
                    && target.Classes.Contains("tpl"))
                {
                    item.Apply.Execute(null);
                    flyout.Hide();
                }
            };
        }

        DataContextChanged += (_, _) =>
        {
            if (DataContext is BundleViewModel model)
            {
                // Every newly bound model gets the opener.
                model.OpenLink = OpenLink;
            }
        };

        void FocusFind() =>
            this.FindControl<TextBox>("TemplateSearchBox")?.Focus();

        // Only absolute https links are handed to the system launcher.
        async Task OpenLink(string url)
        {
            // A view with no top level, a relative URL or any scheme other than https does
            // nothing.
            if (TopLevel.GetTopLevel(this) is { } topLevel
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps)
            {
                await topLevel.Launcher.LaunchUriAsync(uri);
            }
        }
    }

    /// <summary>
    /// Pointer and keyboard handling for the library list, taken before the
    /// list's own handling and only while a document is there and nothing
    /// is typing.
    /// </summary>
    private void WireLibrary(BundleViewModel model, ItemsControl list)
    {
        // Tunnel routing records the modifiers before the list runs its own selection handling for
        // the same press.
        list.AddHandler(PointerPressedEvent, (_, e) =>
        {
            var modifiers = e.KeyModifiers;
            model.ClickWith(
                modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta),
                modifiers.HasFlag(KeyModifiers.Shift));
        }, RoutingStrategies.Tunnel);

        list.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Keys typed into a text box, and keys pressed while busy or with no documents, go on
            // to the list untouched.
            if (e.Source is TextBox || !model.IsIdle || !model.HasDocuments)
            {
                return;
            }

            // Alt+Up / Alt+Down move the picked rows.
            if (e.KeyModifiers == KeyModifiers.Alt
                && e.Key is Key.Up or Key.Down)
            {
                // Taken before the move. The rows are the same objects afterwards, so the first
                // one can still be found and focused.
                var moved = model.PickedRows;
                model.MovePicked(e.Key == Key.Up ? -1 : 1);
                if (moved.Count > 0)
                {
                    // After the reorder has laid out - the moved rows are the
                    // same objects, now elsewhere in the order.
                    Dispatcher.UIThread.Post(
                        () => FocusRow(list, moved[0]),
                        DispatcherPriority.Background);
                }
                e.Handled = true;
                return;
            }

            // Delete takes the picked documents out.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete)
            {
                model.TakeOut();
                e.Handled = true;
                return;
            }

            // Escape clears a selection of more than one row.
            if (e.KeyModifiers == KeyModifiers.None
                && e.Key == Key.Escape
                && model.ManyPicked)
            {
                model.ClearPicked.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        model.Revealing += row => list.ContainerFromItem(row)?.BringIntoView();
    }

    /// <summary>
    /// The preview pane: its width follows the window, the index table and
    /// a splitter drag; the page viewport follows the scroller's size, and
    /// focus moving through the editor makes the preview follow it.
    /// </summary>
    private void WirePreview(
        BundleViewModel model,
        Grid panes,
        ColumnDefinition column,
        ItemsControl pages,
        ScrollViewer scroll,
        ScrollViewer editor,
        GridSplitter splitter)
    {
        model.Preview.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(BundleViewModel.Preview.IsOpen))
                ResizePreview();
        };

        // A drag sets a deliberate width that the next resize honours.
        splitter.DragCompleted += (_, _) => _previewWidth = column.ActualWidth;

        model.Preview.Reveal += item => pages.ContainerFromItem(item)?.BringIntoView();

        model.PropertyChanged += (_, change) =>
        {
            // The table takes the width it needs and the preview shares the
            // rest - so opening or closing it reflows the pane.
            if (change.PropertyName == nameof(BundleViewModel.IndexTableOpen))
                ResizePreview();
        };

        panes.PropertyChanged += (_, change) =>
        {
            if (change.Property == BoundsProperty
                && change.OldValue is Rect before
                && change.NewValue is Rect after
                && Math.Abs(before.Width - after.Width) > 1)
            {
                // A first layout in a narrow window starts with the preview closed.
                if (before.Width <= 0 && after.Width < 1150)
                {
                    model.Preview.IsOpen = false;
                }
                ResizePreview();
            }
        };

        scroll.PropertyChanged += (_, change) =>
        {
            if (change.Property == BoundsProperty && scroll.Bounds.Width > 0)
            {
                var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
                // Takes 52 off the width and 46 off the height for the pane's chrome, so a 500 by
                // 700 scroller gives a 448 by 654 viewport.
                model.Preview.SetViewport(
                    scroll.Bounds.Width - 40 - 12, scroll.Bounds.Height - 46, scale);
            }
        };

        GotFocus += (_, e) =>
        {
            // Focus already on the selected row does not select it again.
            if (e.Source is Control { DataContext: DocumentRow row }
                && !ReferenceEquals(row, model.Selected))
            {
                model.Select(row);
            }
        };

        editor.GotFocus += (_, e) =>
        {
            // Walks up from the focused element and stops at the editor itself, so only tags
            // inside the editor count, and the nearest tagged ancestor wins. A tag must read
            // "preview:" followed by a PreviewTopic name that Enum.TryParse accepts; any other tag
            // is passed over.
            for (Visual? node = e.Source as Visual;
                 node is not null && !ReferenceEquals(node, editor);
                 node = node.GetVisualParent())
            {
                if (node is Control { Tag: string tag }
                    && tag.StartsWith("preview:", StringComparison.Ordinal)
                    && Enum.TryParse(tag["preview:".Length..], out PreviewTopic topic))
                {
                    model.Preview.Follow(topic);
                    return;
                }
            }
        };

        void ResizePreview()
        {
            if (model.Preview.IsOpen)
            {
                // With the index table open and 1400 wide, library is 560, available is 1400 - 560
                // - 6 = 834 and wanted is at least 644, so the preview gets 644.
                var total = panes.Bounds.Width;
                var library = model.IndexTableOpen
                    ? 560
                    : panes.ColumnDefinitions[0].ActualWidth + 420;
                var available = total - library - 6;
                var wanted = model.IndexTableOpen
                    ? Math.Max(_previewWidth, total * 0.46)
                    : _previewWidth > 0 ? _previewWidth : Math.Clamp(total * 0.34, 380, 760);
                // The 320 floor applies even when available is smaller, so the preview can push
                // past the space the library wants.
                column.Width = new GridLength(Math.Max(320, Math.Min(wanted, available)));
                column.MinWidth = 320;
                return;
            }

            // MinWidth is cleared before the 36 strip is set, otherwise the earlier 320 minimum
            // would keep the closed pane wide.
            column.MinWidth = 0;
            column.Width = new GridLength(36);
        }
    }
}
