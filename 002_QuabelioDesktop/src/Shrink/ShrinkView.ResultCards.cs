/*
 * Builds in code the control tree for one result card and the text lines inside it, with every
 * shown value bound by property name to the item's data context. The card is a three-column grid:
 * a pill-shaped badge, a body with a wrapping title and a list of lines, and a "Show" folder
 * button bound to ShowCommand. Both methods are static and create new controls on each call, so
 * each item gets its own tree. Colours and the icon shape come from the "Line" and "G.Folder"
 * resources.
 */
namespace Quabelio.Desktop.Shrink;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quabelio.Desktop.Conversion;

public sealed partial class ShrinkView : UserControl
{
    private static Control BuildResultCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(Colors.White),
        };
        // Bound through a resource observable rather than a one-time lookup, so the brush resolves
        // once the card joins a tree that defines "Line", and it follows later changes.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Line"));
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(14);
        card.Padding = new Thickness(16, 12, 16, 12);
        card.Margin = new Thickness(0, 0, 0, 8);
        card.BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828");

        // Badge and button columns size to their content, and the body takes whatever width
        // remains between them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        card.Child = grid;

        // A 999 corner radius is far more than half the 20-pixel height, so the corners clamp into
        // a full pill shape.
        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
        };
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
        badge.VerticalAlignment = VerticalAlignment.Top;

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.FontSize = 11;
        badgeText.LineHeight = 14;
        badgeText.FontWeight = FontWeight.SemiBold;
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badgeText.VerticalAlignment = VerticalAlignment.Center;
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var body = new StackPanel { Spacing = 3 };
        // The badge stays in the default column 0; only the body and the button set a column.
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(title);

        var lines = new ItemsControl();
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // The template ignores both arguments, so each ResultLine item gets a fresh TextBlock
        // whose bindings resolve against that item.
        lines.ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildResultLine());
        body.Children.Add(lines);

        var showButton = new Button();
        Grid.SetColumn(showButton, 2);
        showButton.Classes.Add("bare");
        showButton.Classes.Add("btn");
        showButton.Classes.Add("sm");
        showButton.Bind(Button.CommandProperty, new Binding("ShowCommand"));
        // The button is hidden rather than disabled when CanShow is false, and a hidden control
        // takes no space in its Auto column.
        showButton.Bind(Visual.IsVisibleProperty, new Binding("CanShow"));
        showButton.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(showButton);

        var showContent = new StackPanel { Orientation = Orientation.Horizontal };
        showButton.Content = showContent;

        var folderIcon = new Path();
        folderIcon.Classes.Add("g");
        folderIcon.Bind(Path.DataProperty, folderIcon.GetResourceObservable("G.Folder"));
        showContent.Children.Add(folderIcon);

        showContent.Children.Add(new TextBlock
        {
            Text = "Show",
            VerticalAlignment = VerticalAlignment.Center,
        });

        return card;
    }

    /// <summary>
    /// Text and Foreground come from the bound line item, and wrapping lets long text make the card
    /// taller instead of wider.
    /// </summary>
    private static Control BuildResultLine()
    {
        var line = new TextBlock();
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        line.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        line.FontSize = 12;
        line.LineHeight = 17;
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }
}
