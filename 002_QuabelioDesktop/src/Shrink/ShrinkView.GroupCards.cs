/*
 * Builds the Avalonia controls for a shrink-result group card in code rather than markup. A card
 * shows a pill-shaped badge on the left and, beside it, a title above a list of text lines. Every
 * value is bound by property name to the control's data context, so the item that a template host
 * assigns drives the card. Each line in the list comes from BuildGroupLine.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Shrink;

public sealed partial class ShrinkView : UserControl
{
    /// <summary>
    /// Produces a wrapping 12-point text block whose Text and Foreground bind by name to its data
    /// context, so any item that exposes those two properties can drive it.
    /// </summary>
    private static Control BuildLineTemplate()
    {
        var text = new TextBlock
        {
            FontSize = 12.0,
            LineHeight = 17.0,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return text;
    }

    private static Control BuildGroupCard()
    {
        var card = new Border
        {
            Background = Brushes.White,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(14.0),
            Padding = new Thickness(16.0, 12.0, 16.0, 12.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828")
        };
        // The border brush follows the "Line" resource through an observable, so it resolves once
        // the card is in a tree that defines that resource and tracks later changes to it.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Line"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12.0
        };
        card.Child = grid;

        // A corner radius of 999 exceeds half of the 20-pixel height, so the badge renders as a
        // rounded pill at any text width.
        var badge = new Border
        {
            Height = 20.0,
            Padding = new Thickness(9.0, 0.0, 9.0, 0.0),
            CornerRadius = new CornerRadius(999.0),
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
        grid.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 11.0,
            LineHeight = 14.0,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badge.Child = badgeText;

        var details = new StackPanel { Spacing = 3.0 };
        // Column 1 is the star column, so the details take all the width left after the badge's
        // Auto column and the 12-pixel spacing.
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        // The template is typed to ResultLine, so it matches only items of that type, and each one
        // gets a freshly built text block.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildGroupLine())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        details.Children.Add(lines);

        return card;
    }

    private static Control BuildGroupLine()
    {
        var text = new TextBlock
        {
            FontSize = 12.0,
            LineHeight = 17.0,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return text;
    }
}
