/*
 * Loads the view's markup and wires drag-and-drop to the view model: hovering over the drop zone
 * sets DropHover and offers a copy, leaving clears it, and a drop hands the dropped files' local
 * paths to AddFiles.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Quabelio.Desktop.MakeSearchable;

public sealed partial class SearchableView : UserControl {
    public SearchableView() {
        AvaloniaXamlLoader.Load(this);
        AddHandler(DragDrop.DragOverEvent, (_, e) => {
            // The pointer position is relative to DropZone, so it is tested against a rect at
            // origin. Outside the zone the event stays unhandled and hover is not cleared.
            if (DataContext is SearchableViewModel m && m.ShowDrop
                && new Rect(DropZone.Bounds.Size).Contains(e.GetPosition(DropZone)))
                m.DropHover = true;
            else return;
            e.DragEffects = DragDropEffects.Copy; e.Handled = true;
        });
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { if (DataContext is SearchableViewModel m) m.DropHover = false; });
        AddHandler(DragDrop.DropEvent, (_, e) => {
            if (DataContext is not SearchableViewModel m || !m.ShowDrop) return;
            m.DropHover = false;
            // Items that are not files are ignored, but the drop is still marked handled.
            if (e.Data.GetFiles() is { } files) m.AddFiles(files.Select(f => f.Path.LocalPath).ToList());
            e.Handled = true;
        });
    }
}
