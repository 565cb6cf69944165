/*
 * Builds the outcome dialog for the shell window in code: a title, an optional detail line, a
 * scrollable list of outcome rows and a button bar, stacked in one fixed-width bordered panel. All
 * text, items, commands and visibility come from relative bindings, so the values resolve against
 * whatever data context the dialog inherits. The method only builds and returns the tree and
 * leaves placing it to its caller.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Assets;
using Quabelio.Desktop.Harness;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Common;
using Quabelio.Engines.Search;
using Quabelio.Input;
using Quabelio.Models;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    public ShellWindow()
        => InitializeComponent();

    /// <summary>
    /// Brushes come from resources by key; `as IBrush` yields null when a key is missing or holds
    /// something else, leaving that property unset rather than throwing.
    /// </summary>
    private Border BuildOutcomeDialog()
    {
        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OutcomeTitle"),
            FontSize = 17,
            LineHeight = 22,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("Ink") as IBrush,
        };

        // The visibility binding hides this line when OutcomeDetail is null or empty, so the
        // stack's 14-pixel spacing leaves no blank gap.
        var detail = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OutcomeDetail"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Foreground = this.FindResource("Text2") as IBrush,
            [!Visual.IsVisibleProperty] = new Binding("OutcomeDetail")
            {
                Converter = StringConverters.IsNotNullOrEmpty,
            },
        };

        // The ScrollViewer caps the list at 360 pixels, so many rows scroll instead of stretching
        // the dialog; each item is built by BuildOutcomeRow.
        var rows = new Border
        {
            BorderBrush = this.FindResource("Line") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = new ScrollViewer
            {
                MaxHeight = 360,
                Content = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("OutcomeRows"),
                    Margin = new Thickness(FoldedGroup, 6, FoldedGroup, 6),
                    ItemTemplate = new FuncDataTemplate<OutcomeRow>((_, _) => BuildOutcomeRow()),
                },
            },
        };

        // Shown only while CanOpenOutcomeFolder is true.
        var openFolder = new Button
        {
            Classes = { "bare", "btn" },
            [!Button.CommandProperty] = new Binding("OpenOutcomeFolderCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanOpenOutcomeFolder"),
            Content = new TextBlock { Text = "Open the folder" },
        };

        // IsDefault lets Enter run CloseDialogCommand.
        var close = new Button
        {
            Classes = { "bare", "btn", "primary" },
            [!Button.CommandProperty] = new Binding("CloseDialogCommand"),
            IsDefault = true,
            Content = new TextBlock
            {
                Text = "Close",
                FontWeight = FontWeight.SemiBold,
            },
        };

        // Child order puts Close at the far right.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { openFolder, close },
        };

        // The fixed 640 width is what the wrapping title and detail break against.
        return new Border
        {
            Classes = { "dialog" },
            Width = 640,
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { title, detail, rows, buttons },
            },
        };
    }
}
