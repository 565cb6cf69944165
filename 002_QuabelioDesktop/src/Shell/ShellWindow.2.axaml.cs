/*
 * Builds an info dialog in code: a 500-wide bordered panel that stacks a header (icon tile plus
 * wrapped title), a message and a right-aligned row of two buttons. The text and commands come
 * from bindings to Title, Message, CopyDetailsCommand and DismissCommand, so they resolve against
 * whatever DataContext the returned tree inherits. The colors and the icon geometry come from
 * resource lookups, which resolve from each control's place in the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private partial class XamlClosure_36
    {
        /// <summary>
        /// Returns the root Border without attaching it; the caller places it, and the bindings and
        /// resource lookups resolve from that position.
        /// </summary>
        public static object Build_3(System.IServiceProvider serviceProvider)
        {
            var dialog = new Border { Width = 500 };
            dialog.Classes.Add("dialog");

            var content = new StackPanel { Spacing = 14 };
            dialog.Child = content;

            // Auto keeps the first column as wide as the icon tile, and star gives the title all
            // remaining width, so long titles wrap instead of pushing the tile aside.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 14
            };
            content.Children.Add(header);

            var iconTile = new Border();
            iconTile.Classes.Add("icontile");
            iconTile.Classes.Add("lg");
            header.Children.Add(iconTile);

            var icon = new Avalonia.Controls.Shapes.Path();
            icon.Classes.Add("g");
            iconTile.Child = icon;
            // The geometry follows the "G.Info" resource observable, so it updates whenever that
            // resource's value changes.
            icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, icon.GetResourceObservable("G.Info"));

            var title = new TextBlock
            {
                FontSize = 17,
                LineHeight = 22,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // Column 1 is the star column; the icon tile stays in the default column 0.
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Ink"));

            var message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            content.Children.Add(message);
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("Text2"));

            // The 6 top margin adds to the panel's 14 spacing, so the buttons sit 20 below the
            // message.
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0)
            };
            content.Children.Add(buttons);

            var copyButton = new Button();
            copyButton.Classes.Add("bare");
            copyButton.Classes.Add("btn");
            copyButton.Bind(Button.CommandProperty, new Binding("CopyDetailsCommand"));
            copyButton.Content = new TextBlock { Text = "Copy details for support" };
            buttons.Children.Add(copyButton);

            var carryOnButton = new Button();
            carryOnButton.Classes.Add("bare");
            carryOnButton.Classes.Add("btn");
            carryOnButton.Classes.Add("primary");
            carryOnButton.Bind(Button.CommandProperty, new Binding("DismissCommand"));
            // With IsDefault set, pressing Enter runs DismissCommand through this button.
            carryOnButton.IsDefault = true;
            carryOnButton.Content = new TextBlock
            {
                Text = "Carry on",
                FontWeight = FontWeight.SemiBold
            };
            buttons.Children.Add(carryOnButton);

            return dialog;
        }
    }
}
