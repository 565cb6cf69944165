/*
 * Builds the check view's small controls in code: a rounded chip, a label-and-value row and a
 * wrapping container. Text and colours come through bindings, so each control resolves them
 * against the DataContext it inherits, letting any object with matching property names drive it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Check
{
    public sealed partial class CheckView : UserControl
    {
        private Border BuildDropChip()
        {
            // A corner radius far beyond half the chip's height makes both ends fully round at any
            // text size.
            return new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 2),
                [!Border.BackgroundProperty] = new Binding("Background"),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Text"),
                    FontSize = 11,
                    LineHeight = 15,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
                },
            };
        }

        private Panel BuildMetaRow()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("96,1*"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 3, 0, 3),
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Label"),
                        Classes = { "meta" },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("Value"),
                        FontSize = 12,
                        LineHeight = 16,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.Parse("#FF344054")),
                    }
                }
            };
        }

        private WrapPanel BuildDropChips()
        {
            // Starts empty; 4-pixel gaps separate chips within a line and between wrapped lines.
            return new WrapPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                ItemSpacing = 4,
                LineSpacing = 4,
            };
        }
    }
}
