/*
 * Builds in code, not markup, the visual for one line of the change list, with every binding
 * resolved against the ChangeRow that is the row's data context. The template is a static
 * property, so one instance is shared, and its factory ignores both arguments and builds a new
 * tree for each row. The row is a four-column grid: a coloured pill for the change, the document
 * name with an optional note, then tabs and pages. The outer columns have fixed widths and the
 * document column takes the rest, so long text is cut with an ellipsis instead of widening the
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Quabelio.Desktop.Compare;

public sealed partial class CompareView : UserControl
{
    /// <summary>One line of the change list: the change as a tinted pill, the document with its note, then tabs and pages.</summary>
    internal static FuncDataTemplate<ChangeRow> ChangeRowTemplate { get; } = new((_, _) => new Border
    {
        Classes = { "changerow" },
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,*,140,150"),
            ColumnSpacing = 14,
            Children =
            {
                new Border
                {
                    // A radius far larger than the pill's height rounds both ends fully, so the
                    // pill stays a capsule however tall its text is.
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(9, 2),
                    [!Border.BackgroundProperty] = new Binding(nameof(ChangeRow.Background)),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(ChangeRow.Change)),
                        FontSize = 11,
                        LineHeight = 15,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new Binding(nameof(ChangeRow.Foreground)),
                        TextTrimming = TextTrimming.CharacterEllipsis,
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
                            // The foreground is looked up once, when each row is built, and does
                            // not bind. It is null if there is no running application or if the
                            // resource is not a brush, and the text then keeps its inherited
                            // colour.
                            [!TextBlock.TextProperty] = new Binding(nameof(ChangeRow.Document)),
                            FontSize = 13,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Application.Current?.FindResource("Ink") as IBrush,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding(nameof(ChangeRow.Note)),
                            Classes = { "meta" },
                            [!Visual.IsVisibleProperty] = new Binding(nameof(ChangeRow.HasNote)),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding(nameof(ChangeRow.Tabs)),
                    Classes = { "small" },
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 3,
                    [!TextBlock.TextProperty] = new Binding(nameof(ChangeRow.Pages)),
                    Classes = { "small" },
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        },
    });
}
