/*
 * Builds, in code, the confirmation card the shell window shows: a title, an optional message, a
 * scrollable monospace details pane and a Cancel/confirm button row. No control holds a direct
 * reference to a view model. Every text and both commands are bound by property name to the card's
 * DataContext, so the content follows whatever object that context is. Brushes named in resources
 * are looked up once, when the card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Confirmation card: title, optional message, a scrollable monospace
    /// detail pane, and Cancel / confirm buttons bound to the DataContext.
    /// </summary>
    Border BuildConfirmDialog()
    {
        var card = new Border { Width = 620d };
        card.Classes.Add("dialog");

        var body = new StackPanel { Spacing = 14d };
        card.Child = body;

        var title = new TextBlock
        {
            FontSize = 17d,
            LineHeight = 22d,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("Ink") as IBrush,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        body.Children.Add(title);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19d,
            Foreground = this.FindResource("Text2") as IBrush,
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // Hides the message line when Message is null or empty, so an absent message takes no room
        // in the stack.
        message.Bind(IsVisibleProperty, new Binding("Message")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });
        body.Children.Add(message);

        var detailFrame = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF8F9FC),
            BorderBrush = this.FindResource("Line") as IBrush,
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(10d),
        };
        // Caps the details pane at 340 pixels tall and lets long monospace lines scroll sideways
        // rather than wrap.
        var detailScroller = new ScrollViewer
        {
            MaxHeight = 340d,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // SelectableTextBlock lets the user select and copy the details text; it derives from
        // TextBlock, which is why TextBlock.TextProperty is bound.
        var detail = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
            FontSize = 11.5,
            LineHeight = 16d,
            Margin = new Thickness(FoldedGroup, 10d, FoldedGroup, 10d),
            Foreground = new ImmutableSolidColorBrush(0xFF344054),
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Details"));
        detailScroller.Content = detail;
        detailFrame.Child = detailScroller;
        body.Children.Add(detailFrame);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0d, 4d, 0d, 0d),
        };

        var cancel = new Button
        {
            Content = new TextBlock { Text = "Cancel" },
        };
        cancel.Classes.Add("bare");
        cancel.Classes.Add("btn");
        // Cancel keeps fixed text; only its command comes from the DataContext.
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        buttons.Children.Add(cancel);

        // IsDefault lets Enter trigger this button, and its label is bound to ConfirmText so the
        // action's wording comes from the DataContext.
        var confirm = new Button { IsDefault = true };
        confirm.Classes.Add("bare");
        confirm.Classes.Add("btn");
        confirm.Classes.Add("primary");
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
        var confirmLabel = new TextBlock { FontWeight = FontWeight.SemiBold };
        confirmLabel.Bind(TextBlock.TextProperty, new Binding("ConfirmText"));
        confirm.Content = confirmLabel;
        buttons.Children.Add(confirm);

        body.Children.Add(buttons);

        // The card is returned unparented; its bindings resolve once it has a DataContext, set
        // directly or inherited from where it is placed.
        return card;
    }
}
