/*
 * Builds the add chip in code: a compact button whose command, tooltip and text are bound by name
 * to the inherited data context, with a plus glyph from resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    // ── Add chip ──
    private static Button BuildAddChip()
    {
        var button = new Button { Height = 28 };
        button.Classes.Add("bare");
        button.Classes.Add("chip");
        button.Bind(Button.CommandProperty, new Binding("AddCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("AddTip"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        button.Content = row;

        var icon = new Path { Width = 12 };
        icon.Classes.Add("g");
        // The resource observable re-resolves the glyph from the nearest resources whenever they
        // change, rather than reading it once.
        icon.Bind(Path.DataProperty, icon.GetResourceObservable("G.Plus"));
        row.Children.Add(icon);

        var label = new TextBlock();
        // With no source given, this path binding resolves against the inherited data context.
        label.Bind(TextBlock.TextProperty, new Binding("AddLabel"));
        row.Children.Add(label);

        return button;
    }
}
