/*
 * Builds the page list in code as a vertical virtualizing panel of rows, where each row is a
 * horizontal strip of page tiles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.ViewModels;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
    public PagesView()
    {
        InitializeComponent();
    }

    private static Panel BuildPagesPanel()
    {
        return new VirtualizingStackPanel { Orientation = Orientation.Vertical };
    }

    private static Control BuildTileRow()
    {
        var row = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 4),
            ItemsPanel = new FuncTemplate<Panel>(BuildTileRowPanel),
            ItemTemplate = new FuncDataTemplate<PageTile>((_, _) => BuildPageTile())
        };
        // The "Tiles" path is resolved against each row's data context, so every row item must
        // expose a Tiles collection whose entries are PageTile.
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tiles"));
        return row;
    }

    private static Panel BuildTileRowPanel()
    {
        // Tiles sit 4 units apart horizontally, matching the 4-unit bottom margin between rows.
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    }
}
