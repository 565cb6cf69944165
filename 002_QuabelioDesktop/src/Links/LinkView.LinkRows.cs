/*
 * Builds the controls that present link data: a wrapping note text, a three-column link row and a
 * filter toggle button. Each control binds by property name to its own DataContext, so the bound
 * object supplies every value shown. The two static builders need nothing from the view, while the
 * filter button looks up an icon geometry from resources reachable from this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Quabelio.Domain;
using Quabelio.Engines;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Links;

public sealed partial class LinkView : UserControl, ILinkHost
{
    /// <summary>
    /// Both text and colour come from the bound object, and the text wraps to whatever width its
    /// container gives it.
    /// </summary>
    private static Control BuildNoteText()
    {
        var note = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        note.Bind(TextBlock.TextProperty, new Binding("Text"));
        note.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return note;
    }

    /// <summary>
    /// Two fixed columns (170 and 190 px) hold Id and Place, and the star column takes what is left
    /// for Target; at 800 px wide, minus 24 of margin and 24 of spacing, the Target column gets 392
    /// px.
    /// </summary>
    private static Control BuildLinkRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(190, GridUnitType.Pixel))
            },
            ColumnSpacing = 12,
            Margin = new Thickness(12, 6, 12, 6)
        };

        var id = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        id.Classes.Add("id");
        id.Bind(TextBlock.TextProperty, new Binding("Id"));
        row.Children.Add(id);

        var target = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF0563C1)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(target, 1);
        target.Bind(TextBlock.TextProperty, new Binding("Target"));
        // Target is trimmed with an ellipsis, so the tooltip is the only place its full text
        // appears.
        target.Bind(ToolTip.TipProperty, new Binding("Target"));
        row.Children.Add(target);

        var meta = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(meta, 2);
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Place"));
        row.Children.Add(meta);

        return row;
    }

    private Control BuildFilterButton()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("filter");
        // The "on" class follows IsSelected, and clicking runs the bound object's Choose command.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("Choose"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        button.Content = content;

        var icon = new Path
        {
            Stroke = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF7A8499))
        };
        icon.Classes.Add("g");
        icon.Classes.Add("sm");
        // If the resource is missing or is not a Geometry, the icon stays empty but the label
        // still shows.
        if (this.TryFindResource("G.Table", out var geometry))
            icon.Data = geometry as Geometry;
        content.Children.Add(icon);

        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        return button;
    }
}
