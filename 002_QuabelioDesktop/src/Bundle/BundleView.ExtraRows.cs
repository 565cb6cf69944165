/*
 * Builds the controls for the view's lists in code: document rows as cards with a badge, a bound
 * name and three command buttons, menu entries bound to a command and title, and a vertical
 * virtualizing panel to host the items. No binding sets a source, so each one resolves against the
 * data context of the generated item. The border brush and icon geometries are looked up from this
 * view's resources, and the `as` casts leave them null if a key is missing or holds another type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using AvaloniaApplication = Avalonia.Application;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>
    /// Builds one document row as a card of badge, name and row buttons; its bindings resolve
    /// against the row's data context, so the item must expose Name, Path and the three command
    /// properties.
    /// </summary>
    private Control BuildDocumentRow()
    {
        // The card sits inside a Panel carrying the "rowhost" class so styles can target the row
        // host apart from the card. The card's bottom margin of 6 spaces one row from the next.
        Panel rowHost = new Panel();
        rowHost.Classes.Add("rowhost");

        Border card = new Border();
        card.Background = new ImmutableSolidColorBrush(0xFFFAFBFDu);
        card.BorderBrush = this.FindResource("Line") as IBrush;
        card.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
        card.CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0);
        card.Padding = new Thickness(8.0, 6.0, 8.0, 6.0);
        card.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
        rowHost.Children.Add(card);

        Grid grid = new Grid();
        // The badge and tools take their natural width and the title gets the rest, which is why
        // the title trims with an ellipsis.
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        grid.ColumnSpacing = 10.0;
        card.Child = grid;

        Border badge = new Border();
        badge.Classes.Add("badge");
        badge.Width = 26.0;
        badge.Height = 26.0;
        badge.Background = new ImmutableSolidColorBrush(0xFFFDECEFu);
        badge.Child = new TextBlock
        {
            Text = "PDF",
            Foreground = new ImmutableSolidColorBrush(0xFFC8364Eu),
            FontSize = 8.0
        };
        // No column is set, so the badge lands in column 0.
        grid.Children.Add(badge);

        TextBlock title = new TextBlock();
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip carries the item's Path, which stays readable when the name is trimmed.
        title.Bind(ToolTip.TipProperty, new Binding("Path"));
        grid.Children.Add(title);

        StackPanel tools = new StackPanel();
        Grid.SetColumn(tools, 2);
        tools.Classes.Add("rowtools");
        tools.Orientation = Orientation.Horizontal;
        tools.Spacing = 2.0;
        // Each first argument is the command property path on the row item. Only the Remove button
        // is marked as danger.
        tools.Children.Add(BuildRowTool("Up", "Earlier", "IconUp", false));
        tools.Children.Add(BuildRowTool("Down", "Later", "IconDown", false));
        tools.Children.Add(BuildRowTool("Remove", "Take it off", "IconClose", true));
        grid.Children.Add(tools);

        return rowHost;
    }

    /// <summary>
    /// The command binds to commandPath on the item's data context. The icon is a Path whose
    /// geometry comes from the resource key.
    /// </summary>
    private Button BuildRowTool(string commandPath, string tip, string iconKey, bool danger)
    {
        Button button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("icon");
        if (danger)
        {
            button.Classes.Add("danger");
        }
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        button.Content = new Path
        {
            Data = this.FindResource(iconKey) as Geometry
        };
        return button;
    }

    /// <summary>
    /// Menu items must expose Command and Title for these bindings to resolve.
    /// </summary>
    private Control BuildMenuEntry()
    {
        Button button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("mi");
        button.Bind(Button.CommandProperty, new Binding("Command"));

        TextBlock label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        button.Content = label;

        return button;
    }

    private static Panel BuildListPanel()
    {
        VirtualizingStackPanel panel = new VirtualizingStackPanel();
        // Orientation is set at Template priority rather than as a local value, so a local value
        // set later takes precedence.
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    }
}
