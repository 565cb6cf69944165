/*
 * Builds in code the confirmation dialog's visual tree, with every changing part bound by name to
 * the data context: Title, Message, IsDanger, IsNotDanger, ConfirmLabel, CancelCommand and
 * ConfirmCommand. No data context is set here, so the object that ends up as the context of the
 * returned Border must expose those names. Two confirm buttons are always built, and their
 * visibility bindings decide which one shows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private Border BuildConfirmDialog()
    {
        var icon = new Border
        {
            Classes = { "icontile", "lg" },
        };
        // Adds the "rose" style class to the icon tile while IsDanger is true and removes it when
        // false, so only the tile's styling changes while the glyph stays the same.
        icon.BindClass("rose", new Binding("IsDanger"), null);
        icon.Child = new Path
        {
            Classes = { "g" },
            Data = this.FindResource("G.Info") as Geometry,
        };

        var title = new TextBlock
        {
            FontSize = 17,
            LineHeight = 22,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("Ink") as IBrush,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 14,
            Children = { icon, title },
        };

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Foreground = this.FindResource("Text2") as IBrush,
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // Hides the message when Message is null or empty, so a title-only dialog shows no blank
        // text row.
        message.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });

        var cancel = new Button
        {
            Classes = { "bare", "btn" },
            Content = new TextBlock { Text = "Cancel" },
        };
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));

        // Both confirm buttons share the label and command bindings. The variant parameter adds a
        // style class, and visibleWhen names the boolean property bound to visibility.
        Button CreateConfirmButton(string variant, string visibleWhen)
        {
            var label = new TextBlock { FontWeight = FontWeight.SemiBold };
            label.Bind(TextBlock.TextProperty, new Binding("ConfirmLabel"));

            var button = new Button
            {
                Classes = { "bare", "btn", variant },
                Content = label,
            };
            button.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
            button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            return button;
        }

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Children =
            {
                cancel,
                CreateConfirmButton("primary", "IsNotDanger"),
                CreateConfirmButton("dangerfill", "IsDanger"),
            },
        };

        // The fixed width of 480, together with wrapping text, makes long titles and messages grow
        // the dialog downward rather than wider.
        return new Border
        {
            Classes = { "dialog" },
            Width = 480,
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { header, message, footer },
            },
        };
    }
}
