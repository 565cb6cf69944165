/*
 * Builds three item controls in code: a selectable tile, a page thumbnail with caption and a
 * wrapped note line. Each method returns a new control whose text, image, size, colour and command
 * come from bindings by property name, so the content depends on the DataContext the control
 * receives.
 */
namespace Quabelio.Desktop.Bates;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

public sealed partial class BatesView : UserControl, IBatesHost
{
    private Control BuildTile()
    {
        var tile = new Button { Margin = new Thickness(0, 0, 0, 6) };
        tile.Classes.Add("bare");
        tile.Classes.Add("tile");
        // The "on" style class follows the bound IsSelected value, which gives styles a selector
        // for the selected tile.
        tile.BindClass("on", new Binding("IsSelected"), null!);
        // A click runs the SelectCommand of the tile's DataContext.
        tile.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // The text column takes all the width left over after the Auto column has sized itself to
        // the tick.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var texts = new StackPanel { Spacing = 2 };
        var title = new TextBlock();
        title.Classes.Add("tt");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        // Wrapping lets a long description add lines instead of widening the tile.
        var meta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Description"));
        texts.Children.Add(meta);
        grid.Children.Add(texts);

        var tick = new Border();
        Grid.SetColumn(tick, 1);
        tick.Classes.Add("tick");
        // If the "G.Check" resource is missing or is not a Geometry, "as" yields null and the path
        // draws nothing.
        tick.Child = new Path { Data = this.FindResource("G.Check") as Geometry };
        grid.Children.Add(tick);

        tile.Content = grid;
        return tile;
    }

    private Control BuildPageThumb()
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 18) };

        // The white frame is centred and sized by its image, so the caption below lines up under
        // it.
        var frame = new Border
        {
            Background = new ImmutableSolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(2),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #1A101828, 0 8 24 -4 #1F101828"),
        };
        // Fill with bound Width and Height forces the bitmap to exactly Width by Height,
        // so those values alone set the aspect ratio.
        var image = new Image { Stretch = Stretch.Fill };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Layoutable.WidthProperty, new Binding("Width"));
        image.Bind(Layoutable.HeightProperty, new Binding("Height"));
        frame.Child = image;
        panel.Children.Add(frame);

        var caption = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        caption.Classes.Add("meta");
        panel.Children.Add(caption);

        return panel;
    }

    private Control BuildNoteLine()
    {
        var line = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
        };
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Foreground is bound per line, so each note can have its own colour.
        line.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return line;
    }
}
