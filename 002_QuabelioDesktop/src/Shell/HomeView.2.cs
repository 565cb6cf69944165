/*
 * Builds, in code, the control for one job row: a button whose parts take their text, colours and
 * click command from the row's data context by property name. Its data bindings name no source, so
 * the row stays empty until a data context with Initials, Colour, Name, Detail, ToolName and Open
 * is set on it or inherited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
    /// <summary>One row in the jobs list: a round coloured badge, the job's name
    /// with a line of detail under it, and a pill on the right.</summary>
    private static Control BuildJobRow()
    {
        var badgeText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Initials"));

        // A corner radius far beyond half the 32-pixel side turns the square badge into a circle.
        var badge = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(999),
            Child = badgeText,
        };
        badge.Bind(Border.BackgroundProperty, new Binding("Colour"));

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Bound to the Ink resource rather than read once, so the colour follows any change to
        // that resource.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Ink"));

        var metaText = new TextBlock();
        metaText.Classes.Add("meta");
        metaText.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(nameText);
        text.Children.Add(metaText);

        var pillText = new TextBlock();
        pillText.Bind(TextBlock.TextProperty, new Binding("ToolName"));

        var pill = new Border { Child = pillText };
        pill.Classes.Add("pill");
        Grid.SetColumn(pill, 2);

        // Badge and pill keep their natural widths while the star column takes what is left, which
        // lets a long name trim with an ellipsis instead of pushing the pill out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        grid.Children.Add(badge);
        grid.Children.Add(text);
        grid.Children.Add(pill);

        var row = new Button
        {
            Padding = new Thickness(10, 9, 10, 9),
            Content = grid,
        };
        row.Classes.Add("bare");
        row.Classes.Add("jobrow");
        // Clicking the row runs the Open command of its data context.
        row.Bind(Button.CommandProperty, new Binding("Open"));

        return row;
    }
}
