/*
 * Builds the tiles and panels used to list entries. Each tile is a button holding a two-column
 * grid, with the title and detail stacked on the left and a check glyph on the right. Both data
 * templates call BuildTickEntry for each item and differ only in outer margin and in the gap
 * before the tick. The bindings resolve against each item's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>Entry tile with a spaced bottom edge: title, wrapped detail and a tick mark.</summary>
    internal FuncDataTemplate<object> TickEntryTemplate =>
        new((_, _) => BuildTickEntry(new Thickness(0, 0, 0, 6), 0));

    /// <summary>Entry tile without outer margin, its tick set 8px off the text.</summary>
    internal FuncDataTemplate<object> CompactTickEntryTemplate =>
        new((_, _) => BuildTickEntry(default, 8));

    /// <summary>Lays entries out side by side.</summary>
    internal static FuncTemplate<Panel?> RowPanel { get; } =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });

    /// <summary>Lays entries out in two evenly spaced columns.</summary>
    internal static FuncTemplate<Panel?> TwoColumnPanel { get; } =
        new(() => new UniformGrid { Columns = 2, ColumnSpacing = 10, RowSpacing = 10 });

    /// <summary>
    /// Creates a new control tree on every call, so no control is shared between items.
    /// </summary>
    private Button BuildTickEntry(Thickness margin, double columnSpacing)
    {
        var entry = new Button { Margin = margin };
        entry.Classes.Add("bare");
        entry.Classes.Add("tile");
        // Adds the "on" class while IsOn is true and removes it otherwise.
        entry.BindClass("on", new Binding("IsOn"), null!);
        entry.Bind(Button.CommandProperty, new Binding("Command"));

        var title = new TextBlock();
        title.Classes.Add("tt");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var tick = new Border
        {
            Child = new Avalonia.Controls.Shapes.Path { Data = this.FindResource("G.Check") as Geometry },
        };
        tick.Classes.Add("tick");
        // Puts the tick in the Auto column. The text stack stays in column 0, takes the remaining
        // width, and its detail wraps inside it.
        Grid.SetColumn(tick, 1);

        entry.Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = columnSpacing,
            Children =
            {
                new StackPanel { Spacing = 2, Children = { title, detail } },
                tick,
            },
        };
        return entry;
    }
}
