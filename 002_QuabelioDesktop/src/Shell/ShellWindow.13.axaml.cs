/*
 * Builds the table-fill dialog entirely in code as a tree of Avalonia controls, returned as one
 * Border that the window shows as a dialog. Four sections stack in order: a header with the file
 * name and summary, the key-column picker with match status, the column-to-field mappings, and a
 * footer with the write mode and the Cancel and apply buttons. Every changing value comes from a
 * binding to a TableFill-prefixed property or a command on the window's data context. Each
 * repeated item is built by one of four template helpers declared elsewhere in the class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>The dialog that fills fields in from a table,
    /// matching rows to documents by one column.</summary>
    private Border BuildTableFillDialog()
    {
        // Header: a fixed-width icon tile in the Auto column, with the title and summary taking
        // the remaining star column.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 14,
            Children =
            {
                new Border
                {
                    // The tile's look comes from its style classes. The glyph is the geometry
                    // found under the resource key "G.Table".
                    Classes = { "icontile", "lg", "green" },
                    Child = new Path
                    {
                        Classes = { "g" },
                        [Path.DataProperty] = this.FindResource("G.Table"),
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // StringFormat wraps the bound name, so a TableFillFileName of
                            // "grades.csv" shows as "Fill in from grades.csv". Character-ellipsis
                            // trimming shortens long names instead of widening the header.
                            [!TextBlock.TextProperty] = new Binding("TableFillFileName") { StringFormat = "Fill in from {0}" },
                            FontSize = 17,
                            LineHeight = 22,
                            FontWeight = FontWeight.SemiBold,
                            [TextBlock.ForegroundProperty] = this.FindResource("Ink"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("TableFillSummary"),
                            Classes = { "sub" },
                        },
                    },
                },
            },
        };

        // Key-column section: pick the column, pick a match mode, read the match status, and see
        // any unmatched names. Padding is 14 horizontally and FoldedGroup vertically. FoldedGroup
        // also sets the corner radius here and the footer's column spacing, so changing it affects
        // all three.
        var keyColumn = new Border
        {
            Background = Brush.Parse("#F8F9FC"),
            [Border.BorderBrushProperty] = this.FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(FoldedGroup),
            Padding = new Thickness(14, FoldedGroup),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Classes = { "h3" }, Text = "Which column names the documents?" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new ComboBox
                            {
                                // SelectedItem binds two-way by default in Avalonia, so choosing
                                // an entry writes TableFillKeyColumn back to the data context. The
                                // list of choices comes from TableFillColumns.
                                Classes = { "field" },
                                [!ItemsControl.ItemsSourceProperty] = new Binding("TableFillColumns"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("TableFillKeyColumn"),
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "seg" },
                                Child = new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("TableFillMatchModes"),
                                    [ItemsControl.ItemsPanelProperty] = this.FindResource("Row"),
                                    ItemTemplate = new FuncDataTemplate<Choice>((_, _) => BuildMatchModeTemplate()),
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Border
                            {
                                // The pill's style classes are fixed and never change with the
                                // status. Only its bound text changes.
                                Classes = { "pill", "ok" },
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("TableFillMatchStatus"),
                                },
                            },
                        },
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("TableFillUnmatched"),
                        [!Visual.IsVisibleProperty] = new Binding("TableFillHasUnmatched"),
                        ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildUnmatchedNameTemplate()),
                    },
                },
            },
        };

        // Mappings section. The ScrollViewer caps the list at 230 pixels and scrolls vertically
        // beyond that. Horizontal scrolling is disabled, so each mapping row is measured to the
        // dialog's width rather than growing sideways.
        var mappings = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Where each column goes" },
                new ScrollViewer
                {
                    MaxHeight = 230,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("TableFillMappings"),
                        ItemTemplate = new FuncDataTemplate<ValueMapping>((_, _) => BuildMappingTemplate()),
                    },
                },
            },
        };

        // Footer: the write-mode selector sits in the star column on the left, and the buttons sit
        // in the Auto column on the right.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = FoldedGroup,
            Children =
            {
                new Border
                {
                    // This selector uses the same "Row" items panel resource and segmented "seg"
                    // style as the match-mode selector, but its items are built by the write-mode
                    // template.
                    Classes = { "seg" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("TableFillWriteModes"),
                        [ItemsControl.ItemsPanelProperty] = this.FindResource("Row"),
                        ItemTemplate = new FuncDataTemplate<Choice>((_, _) => BuildWriteModeTemplate()),
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Button
                        {
                            // Cancel only invokes CloseDialogCommand. The apply button beside it
                            // is enabled only while TableFillCanApply is true, and when clicked it
                            // runs TableFillApplyCommand.
                            Classes = { "bare", "btn" },
                            [!Button.CommandProperty] = new Binding("CloseDialogCommand"),
                            Content = new TextBlock { Text = "Cancel" },
                        },
                        new Button
                        {
                            Classes = { "bare", "btn", "primary" },
                            [!Button.CommandProperty] = new Binding("TableFillApplyCommand"),
                            [!InputElement.IsEnabledProperty] = new Binding("TableFillCanApply"),
                            Content = new TextBlock { Text = "Fill them in", FontWeight = FontWeight.SemiBold },
                        },
                    },
                },
            },
        };

        // The sections appear top to bottom in the order listed below, 16 pixels apart. Width is
        // set explicitly to 640, which is below the 700 maximum, so the dialog stays 640 wide.
        return new Border
        {
            Classes = { "dialog" },
            Width = 640,
            MaxWidth = 700,
            Child = new StackPanel
            {
                Spacing = 16,
                Children = { header, keyColumn, mappings, footer },
            },
        };
    }
}
