/*
 * Builds two code-made controls whose bindings read from whatever data context they are given. The
 * filter chip is a bare button holding a horizontal row of a 7-unit dot, a label and a bold count,
 * and its classes and command follow the item's properties. The wrapped text shows its data
 * context directly in 12-point wrapping lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Quabelio.Domain;
using Quabelio.Desktop;

namespace Quabelio.Desktop.Links;

public sealed partial class LinkView : UserControl, ILinkHost
{
    private static Control BuildFilterChip()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("filter");
        // The "on" and "empty" classes track IsSelected and IsEmpty, so styles aimed at those
        // classes restyle the chip whenever the values change.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.BindClass("empty", new Binding("IsEmpty"), null);
        // A click runs whatever command the item's Choose property holds.
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        // The gap sits only on the right and bottom, so neighbouring chips are spaced with no
        // leading gap.
        button.Margin = new Thickness(0, 0, 6, 6);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        button.Content = panel;

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Shape.FillProperty, new Binding("Dot"));
        panel.Children.Add(dot);

        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        var count = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        panel.Children.Add(count);

        return button;
    }

    private static Control BuildWrappedText()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap
        };
        // A binding with no path targets the data context object itself rather than one of its
        // properties.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
