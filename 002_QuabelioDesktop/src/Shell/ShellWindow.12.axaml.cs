/*
 * Loads the shell window from XAML and builds buddy chip templates in code: a wrap panel lays
 * chips out in rows, and each chip is a button whose state, command, dot colour and label come
 * from bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.ViewModels;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    public ShellWindow()
    {
        // Loads the matching XAML into this instance, so the controls and styles it declares exist
        // after construction.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Items panel for the buddy chips: they wrap onto new rows.</summary>
    private static readonly ITemplate<Panel?> BuddyChipsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>A buddy chip: a clickable button with a coloured dot and a label.</summary>
    private static readonly IDataTemplate BuddyChipTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBuddyChip());

    /// <summary>
    /// Builds a new chip on each call and ignores the item and parent arguments, so the bindings
    /// below resolve only through the chip's DataContext.
    /// </summary>
    private static Control BuildBuddyChip()
    {
        // The right and bottom margins of 8 space chips apart within a row and between wrapped
        // rows.
        var button = new Button
        {
            Height = 32,
            Margin = new Thickness(0, 0, 8, 8),
        };
        button.Classes.Add("bare");
        button.Classes.Add("chip");
        // Adds the "on" style class while BuddyChipDetailOpen is true, so styles can mark the open
        // chip.
        button.BindClass(
            "on",
            new Avalonia.Data.Binding(nameof(ShellViewModel.BuddyChipDetailOpen)),
            null!);
        button.Bind(
            Button.CommandProperty,
            new Avalonia.Data.Binding(nameof(ShellViewModel.ToggleBuddyChipDetailCommand)));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        button.Content = content;

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
        };
        content.Children.Add(dot);
        dot.Bind(
            Shape.FillProperty,
            new Avalonia.Data.Binding(nameof(ShellViewModel.BuddyChidDotFill)));
        dot.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock();
        content.Children.Add(label);
        label.Bind(
            TextBlock.TextProperty,
            new Avalonia.Data.Binding(nameof(ShellViewModel.BuddyChipText)));

        return button;
    }
}
