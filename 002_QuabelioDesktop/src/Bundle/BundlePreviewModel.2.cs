/*
 * Holds the preview pane's state: a status line written through Set, and an observable list of
 * preview items. IsEmpty and EmptyLine give a view a fixed placeholder sentence for when that list
 * is empty.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quabelio.Domain;
using Quabelio.Domain.Source;
using Quabelio.Engines.Render;
using App = Avalonia.Application;

namespace Quabelio.Desktop.Bundle;

public sealed class BundlePreviewModel : ViewModelBase
{
    private string _statusLine = "";

    public string StatusLine
    {
        get => _statusLine;
        set => Set(ref _statusLine, value);
    }


    /// <summary>
    /// Read from Items on each access, so it is true exactly when the collection has no entries.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;
    public string EmptyLine => "Nothing to conjure yet — flag blocks, or choose a Layout, and the film of your run appears here.";

    public ObservableCollection<PreviewItem> Items { get; } = [];
}
