/*
 * Builds, in code rather than markup, the controls for one result row and for each of its detail
 * lines. Every control takes its text, brushes, command and visibility from bindings on its data
 * context, so one built tree serves any row. The row's item template calls the line builder for
 * each entry in Lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.MakeSearchable;

public sealed partial class SearchableView : UserControl
{
    /// <summary>
    /// One result row: a status badge, the title with its detail lines,
    /// and a button that shows the written file.
    /// </summary>
    private static Control BuildResultRow()
    {
        var row = new Border
        {
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828"),
        };
        // The border colour comes from the "Line" resource through an observable, so it follows
        // whichever resource the row finds once attached and updates if that resource changes.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        row.Child = grid;

        // A corner radius far above half the 20-pixel height rounds both ends fully, giving a pill
        // shape.
        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Badge background, text and ink are three separate bindings, so each row's data context
        // sets the whole badge look.
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrush"));

        var badgeText = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeInk"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var details = new StackPanel { Spacing = 3 };
        Grid.SetColumn(details, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        // Each item of Lines, typed ResultLine, gets a fresh control from BuildResultLine; the
        // template ignores its arguments because the built line binds to its own data context.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildResultLine()),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        details.Children.Add(lines);
        grid.Children.Add(details);

        var show = new Button { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(show, 2);
        show.Classes.Add("bare");
        show.Classes.Add("btn");
        show.Classes.Add("sm");
        show.Bind(Button.CommandProperty, new Binding("RevealCommand"));
        // When CanReveal is false the button is hidden rather than disabled, so it takes no space
        // in the Auto-sized third column.
        show.Bind(Visual.IsVisibleProperty, new Binding("CanReveal"));

        var showContent = new StackPanel { Orientation = Orientation.Horizontal };
        var folder = new Path();
        folder.Classes.Add("g");
        // The folder glyph's geometry comes from the "G.Folder" resource, found the same way as
        // the row's border brush.
        folder.Bind(Path.DataProperty, folder.GetResourceObservable("G.Folder"));
        showContent.Children.Add(folder);
        showContent.Children.Add(new TextBlock
        {
            Text = "Show",
            VerticalAlignment = VerticalAlignment.Center,
        });
        show.Content = showContent;
        grid.Children.Add(show);

        return row;
    }

    /// <summary>One detail line under a result row's title.</summary>
    private static Control BuildResultLine()
    {
        var line = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap,
        };
        // Text and Ink bind per ResultLine, so each detail line can carry its own colour.
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        line.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        return line;
    }
}
