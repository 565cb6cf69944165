/*
 * Builds three Avalonia data templates in code for the bookmarks view: a checklist row with a tick
 * icon, a result card with a status badge, a title and nested lines, and a single coloured result
 * line. Each template calls a static builder that creates a fresh control tree for each item. The
 * card shows its lines through an ItemsControl that uses ResultLineTemplate, so the two templates
 * work together. Theme visuals come from resource lookups, while text and colours come from
 * bindings against the item.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Quabelio.Domain;
using Quabelio.Engines.Bookmarks;
using Path = Avalonia.Controls.Shapes.Path;
using Quabelio.Desktop.Conversion;
using Avalonia.Media;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Layout;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.Styling;
using global::Avalonia.Styling;
using global::Avalonia.Threading;

namespace Quabelio.Desktop.Bookmarks;

public sealed partial class BookmarksView : UserControl
{
    /// <summary>
    /// Typed over object because the row binds the whole item as its text, so it does not depend on
    /// any named property of the item.
    /// </summary>
    public static readonly IDataTemplate CheckRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildCheckRow());

    /// <summary>
    /// Declared over object, so the card needs the item to expose Name, Lines, Tag, TagBackground
    /// and TagForeground only by name, when the bindings resolve.
    /// </summary>
    public static readonly IDataTemplate ResultCardTemplate =
        new FuncDataTemplate<object>((_, _) => BuildResultCard());

    /// <summary>
    /// Typed to ResultLine; each line binds only its Text and Foreground.
    /// </summary>
    public static readonly IDataTemplate ResultLineTemplate =
        new FuncDataTemplate<ResultLine>((_, _) => BuildResultLine());

    private static Control BuildCheckRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 0),
        };

        var tick = new Path
        {
            Stroke = new ImmutableSolidColorBrush(0xFF087A66u),
            StrokeThickness = 1.8,
            Width = 16,
            Height = 16,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The tick geometry comes from the "Tick" resource, looked up from the control's place in
        // the tree, so it resolves once the row is attached and follows later resource changes.
        tick.Bind(Path.DataProperty, tick.GetResourceObservable("Tick"));
        grid.Children.Add(tick);

        var text = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFF344054u),
        };
        Grid.SetColumn(text, 1);
        // An empty Binding targets the DataContext itself, which is the whole list item rather
        // than one of its properties.
        text.Bind(TextBlock.TextProperty, new Binding());
        grid.Children.Add(text);

        return grid;
    }

    private static Control BuildResultCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFFu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828"),
        };
        // The border colour comes from the "Line" resource, unlike the fixed white background.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Line"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
        };
        card.Child = grid;

        // A CornerRadius of 999 is far more than half the 20px height, so the badge ends are fully
        // rounded whatever the width of its text.
        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Badge colours and text come from TagBackground, Tag and TagForeground on the
        // card's item, so the status colour is chosen by the data, not by this layout.
        badge.Bind(Border.BackgroundProperty, new Binding("TagBackground"));

        var badgeText = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Tag"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("TagForeground"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var body = new StackPanel { Spacing = 3 };
        Grid.SetColumn(body, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        body.Children.Add(title);

        // Each entry in the item's Lines is rendered through ResultLineTemplate, so the card shows
        // one wrapped TextBlock per line, stacked under the title.
        var lines = new ItemsControl { ItemTemplate = ResultLineTemplate };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        body.Children.Add(lines);

        grid.Children.Add(body);
        return card;
    }

    private static Control BuildResultLine()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        // The colour comes from each line item, so lines in the same card can differ in colour.
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return text;
    }
}
