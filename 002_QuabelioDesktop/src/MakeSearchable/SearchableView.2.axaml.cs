/*
 * Accepts local files dropped onto the screen and hands them to the view model on a background
 * task.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.MakeSearchable;

/// <summary>The Make Searchable screen.</summary>
public sealed partial class SearchableView : UserControl
{
    public SearchableView()
    {
        InitializeComponent();

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // The Copy effect shows only while the drag carries at least one file that LocalFiles.From
        // returns; otherwise None refuses the drop.
        e.DragEffects = LocalFiles.From(e.DataTransfer.TryGetFiles()).Count > 0
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var files = LocalFiles.From(e.DataTransfer.TryGetFiles());
        // With no files or no SearchableViewModel, the drop stays unhandled.
        if (files.Count == 0 || DataContext is not SearchableViewModel vm)
            return;
        // Adopt runs off the UI thread, unawaited, so the handler returns at once.
        Task.Run(() => vm.Adopt(files));
        e.Handled = true;
    }
}
