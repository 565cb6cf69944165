/*
 * Builds the Go To dialog in code: a filter box, a scrolling list of matching tools, a no-match
 * note and a key hint, stacked in a bordered panel. Each live part is bound by property path, so
 * the filter text, matches, note visibility and key commands all come from the data context the
 * dialog inherits.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// The Go To dialog: a filter box that takes a tool's name, the list of tools it matches, a note
    /// shown when nothing matches, and a hint for the keys.
    /// </summary>
    private Border BuildGoToDialog()
    {
        var dialog = new Border
        {
            Width = 460d,
            Padding = new Avalonia.Thickness(14d, 14d, 14d, 14d),
        };
        dialog.Classes.Add("dialog");

        var panel = new StackPanel { Spacing = 10d };
        dialog.Child = panel;

        var filter = new TextBox
        {
            Height = 40d,
            MinHeight = 40d,
            FontSize = 14d,
        };
        filter.Classes.Add("field");
        // TextBox.Text binds two-way by default, so typing writes straight into GoToFilter.
        filter.Bind(TextBox.TextProperty, new Binding("GoToFilter"));
        filter.PlaceholderText = "Go to… type a tool’s name";
        AutomationProperties.SetName(filter, "Go to a tool: type its name");
        // The keys are bound on the text box itself, so arrows and Enter choose and open a match
        // while focus stays in the filter.
        filter.KeyBindings.Add(GoToKeyBinding("Down", "GoToNextCommand"));
        filter.KeyBindings.Add(GoToKeyBinding("Up", "GoToPreviousCommand"));
        filter.KeyBindings.Add(GoToKeyBinding("Enter", "GoToOpenCommand"));
        panel.Children.Add(filter);

        // The list grows up to 420 and then scrolls vertically; horizontal scrolling is off, so
        // rows keep the dialog's width.
        var scroller = new ScrollViewer
        {
            MaxHeight = 420d,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var matches = new ItemsControl();
        matches.Bind(ItemsControl.ItemsSourceProperty, new Binding("GoToMatches"));
        // The template ignores both of its arguments; each row is a fresh view from BuildGoToItem.
        matches.ItemTemplate = new FuncDataTemplate<GoToItem>((_, _) => BuildGoToItem());
        scroller.Content = matches;
        panel.Children.Add(scroller);

        var noMatch = new TextBlock { Text = "No tool goes by that name." };
        noMatch.Classes.Add("meta");
        noMatch.Bind(IsVisibleProperty, new Binding("GoToHasNoMatches"));
        noMatch.Margin = new Avalonia.Thickness(4d, 0d, 4d, 0d);
        panel.Children.Add(noMatch);

        var hint = new TextBlock
        {
            Text = "↑ ↓ to choose, Enter to open, Esc to close",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        hint.Classes.Add("meta");
        panel.Children.Add(hint);

        return dialog;
    }

    private static KeyBinding GoToKeyBinding(string gesture, string commandPath)
    {
        // Parse turns a key name such as "Down" into a gesture, and the command comes from a
        // binding path rather than a direct reference.
        var binding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        binding.Bind(KeyBinding.CommandProperty, new Binding(commandPath));
        return binding;
    }
}
