/*
 * Defines two code-built data templates for showing conversion results. ResultCardTemplate builds
 * a fresh card for each item: a rounded, shadowed border with a pill badge bound to Tag,
 * TagBackground and TagForeground, next to a column showing Name and an ItemsControl over Lines.
 * That ItemsControl renders each line with ResultLineTemplate, which binds a wrapping TextBlock to
 * Text and Foreground. Every value comes from bindings on the item used as DataContext, so nothing
 * is set from the item directly.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.MakeSearchable;

public sealed partial class SearchableView : UserControl
{
    public static readonly IDataTemplate ResultLineTemplate =
        new FuncDataTemplate<ResultLine>((_, _) => BuildResultLineText());

    /// <summary>
    /// Typed as object, so any item is accepted; the card's bindings look up Tag, Name,
    /// Lines and the rest by name on whatever item it gets.
    /// </summary>
    public static readonly IDataTemplate ResultCardTemplate =
        new FuncDataTemplate<object>((_, _) => BuildResultCard());

    private static Control BuildResultLineText() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
            [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };

    private static Control BuildResultCard()
    {
        var card = new Border
        {
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828")
        };
        // GetResourceObservable looks up the "Line" resource from the card's position in the tree
        // and re-applies it when resources change, such as a swapped theme dictionary.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Line"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        card.Child = layout;

        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
            [!Border.BackgroundProperty] = new Binding("TagBackground"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Tag"),
                FontSize = 11,
                LineHeight = 14,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = new Binding("TagForeground"),
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        layout.Children.Add(badge);

        var details = new StackPanel { Spacing = 3 };
        // Column 1 is the star column, so the details take the remaining width while the badge's
        // Auto column fits its text.
        Grid.SetColumn(details, 1);
        layout.Children.Add(details);

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        details.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            ItemTemplate = ResultLineTemplate
        });

        return card;
    }
}
