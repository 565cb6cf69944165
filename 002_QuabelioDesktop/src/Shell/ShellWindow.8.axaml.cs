/*
 * Builds the text-prompt dialog entirely in code. Its title, message, input text, placeholder,
 * confirm label and both commands are bound to properties on the window's data context, so the
 * dialog holds no state of its own and only reflects and updates that context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>Builds the text prompt dialog: title, optional message, input box and the cancel/confirm buttons.</summary>
    private Control BuildAskDialog()
    {
        var dialog = new Border { Width = 480 };
        dialog.Classes.Add("dialog");

        var stack = new StackPanel { Spacing = 14 };
        dialog.Child = stack;

        var title = new TextBlock
        {
            FontSize = 17,
            LineHeight = 22,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("AskTitle"));
        // The brush is looked up once, when the dialog is built, rather than bound as a dynamic
        // resource, so a later change to the "Ink" resource does not repaint this title.
        title.Foreground = this.FindResource("Ink") as IBrush;
        stack.Children.Add(title);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
        };
        message.Bind(TextBlock.TextProperty, new Binding("AskMessage"));
        message.Foreground = this.FindResource("Text2") as IBrush;
        // Hides the message line when AskMessage is null or empty, so a prompt without a message
        // shows only the title and the input.
        message.Bind(Visual.IsVisibleProperty, new Binding("AskMessage")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });
        stack.Children.Add(message);

        var askBox = new TextBox
        {
            Name = "AskBox",
            Height = 38,
            MinHeight = 38,
            MaxHeight = 38,
            FontSize = 14,
        };
        askBox.Classes.Add("field");
        // TextBox.Text binds two-way by default, so each edit is written back to AskText.
        askBox.Bind(TextBox.TextProperty, new Binding("AskText"));
        askBox.Bind(TextBox.PlaceholderTextProperty, new Binding("AskPlaceholder"));
        stack.Children.Add(askBox);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
        };
        stack.Children.Add(buttons);

        var cancel = new Button();
        cancel.Classes.Add("bare");
        cancel.Classes.Add("btn");
        cancel.Bind(Button.CommandProperty, new Binding("CloseDialogCommand"));
        cancel.Content = new TextBlock { Text = "Cancel" };
        buttons.Children.Add(cancel);

        var confirm = new Button();
        confirm.Classes.Add("bare");
        confirm.Classes.Add("btn");
        confirm.Classes.Add("primary");
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmAskCommand"));
        // Binds IsEnabled to CanConfirmAsk, so the confirm button is disabled whenever that
        // property is false.
        confirm.Bind(InputElement.IsEnabledProperty, new Binding("CanConfirmAsk"));
        // Marks confirm as the default button, so pressing Enter runs ConfirmAskCommand.
        confirm.IsDefault = true;
        var confirmLabel = new TextBlock { FontWeight = FontWeight.SemiBold };
        confirmLabel.Bind(TextBlock.TextProperty, new Binding("AskConfirmLabel"));
        confirm.Content = confirmLabel;
        buttons.Children.Add(confirm);

        // Controls built in code are not registered in any name scope on their own. This scope
        // makes the text box findable as "AskBox" from the dialog.
        var scope = new NameScope();
        scope.Register("AskBox", askBox);
        NameScope.SetNameScope(dialog, scope);

        return dialog;
    }
}
