/*
 * Static factory methods that build Avalonia control trees in code for the bundle view: a labelled
 * slot row, a wrap panel and button for example chips, a constrained-decoding checkbox and a
 * branch meta line. None of them sets a DataContext, so every binding path resolves against
 * whatever context the returned control inherits. Each call returns a new, unshared tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle
{
    public sealed partial class BundleView : UserControl, IBundleHost
    {
        private static Control BuildSlotRow()
        {
            // The label column is fixed at 120 pixels and the star column takes the remaining
            // width; the TextBlock has no column set, so it sits in column 0.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120, *"),
                Margin = new Thickness(0, 0, 0, 6),
                Children =
                {
                    new TextBlock
                    {
                        // The nested path reads Label from the context's Slot property, so the
                        // text stays empty while Slot is null.
                        Classes = { "prop" },
                        [!TextBlock.TextProperty] = new Binding("Slot.Label"),
                        Margin = new Thickness(8, 0, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    new TextBox
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "inline", "boxed" },
                        [!TextBox.TextProperty] = new Binding("Preview"),
                        PlaceholderText = "—"
                    }
                }
            };
        }

        private static Control BuildExampleChipsPanel()
        {
            var panel = new WrapPanel();
            // Both spacings are set at Template priority rather than as local values, so a local
            // value set later still overrides them.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        private static Control BuildExampleChip()
        {
            // No CommandParameter is bound, so SelectExampleCommand on each chip's context runs
            // without a parameter from this button.
            return new Button
            {
                Classes = { "bare", "chip" },
                [!Button.CommandProperty] = new Binding("SelectExampleCommand"),
                Height = 28,
                Content = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Label")
                }
            };
        }

        private static Control BuildConstrainedDecodingOption()
        {
            return new CheckBox
            {
                [!CheckBox.IsCheckedProperty] = new Binding("ConstrainedDecoding"),
                Margin = new Thickness(0, 0, 0, 4),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("CommonLine"),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new TextBlock
                        {
                            Classes = { "meta" },
                            [!TextBlock.TextProperty] = new Binding("MissLines")
                        }
                    }
                }
            };
        }

        private static Control BuildBranchMetaLine()
        {
            var metaLine = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("BranchMeta"),
                [!TextBlock.FontSizeProperty] = new Binding("BranchMetaFontSize"),
                [!TextBlock.FontWeightProperty] = new Binding("BranchMetaFontWeight"),
                [!TextBlock.MarginProperty] = new Binding("BranchMetaMargin"),
            };
            // The quietline class is added while BranchMetaQuiet is true and removed when it is
            // false.
            metaLine.BindClass("quietline", new Binding("BranchMetaQuiet"), null);
            // The brush is looked up once, at build time, so later resource changes do not reach
            // it; with no application or a non-brush resource, the cast yields null.
            metaLine.Foreground = Application.Current?.FindResource("Ink") as IBrush;
            metaLine.TextAlignment = TextAlignment.Center;
            metaLine.TextWrapping = TextWrapping.Wrap;
            return metaLine;
        }
    }
}
