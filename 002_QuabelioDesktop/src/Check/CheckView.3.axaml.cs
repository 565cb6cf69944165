/*
 * Builds one list row entirely in code and returns it as the root of a control tree. The row's
 * bindings have no source set, so they resolve against whatever DataContext the row inherits. That
 * context supplies a status badge, a title and meta line, four text columns and a chips
 * collection. The chips column delegates its panel and item visuals to Build_4 and Build_5,
 * passing the same serviceProvider along.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quabelio.Desktop.Shell;

namespace Quabelio.Desktop.Check;

public sealed partial class CheckView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Each call creates a fresh tree. serviceProvider is not read here and is only forwarded
        /// to the chip builders.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFF0F2F6),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 8, 18, 8)
            };

            // Column 0 takes the leftover width, columns 1 to 4 have fixed pixel widths, and
            // column 5 sizes to the chips list, which is held between 220 and 300.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,62,58,72,92,Auto"),
                ColumnSpacing = 12
            };
            row.Child = grid;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10
            };
            // header gets no Grid.SetColumn, so it sits in column 0.
            grid.Children.Add(header);

            var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
            badge.Classes.Add("badge");
            badge.Bind(Border.BackgroundProperty, new Binding("Status.Background"));
            header.Children.Add(badge);

            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("Status.Label"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Status.Foreground"));
            badge.Child = badgeText;

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 1);
            header.Children.Add(texts);

            var title = new TextBlock
            {
                FontSize = 13,
                LineHeight = 17,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Ink is looked up once when the row is built. If it is missing, Foreground keeps its
            // default; if it is found but is not an IBrush, the as-cast assigns null.
            if (Application.Current?.TryFindResource("Ink", out var ink) == true)
                title.Foreground = ink as IBrush;
            title.Bind(ToolTip.TipProperty, new Binding("Source.Path"));
            texts.Children.Add(title);

            var meta = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            meta.Classes.Add("meta");
            meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
            texts.Children.Add(meta);

            // Every cell shares the "col" class and differs only in column, binding path and
            // alignment.
            void AddColumn(int column, string path, bool alignRight)
            {
                var cell = new TextBlock();
                Grid.SetColumn(cell, column);
                cell.Classes.Add("col");
                cell.Bind(TextBlock.TextProperty, new Binding(path));
                if (alignRight)
                    cell.HorizontalAlignment = HorizontalAlignment.Right;
                grid.Children.Add(cell);
            }

            AddColumn(1, "Type", false);
            // Pages and Size are right-aligned, unlike the other text cells.
            AddColumn(2, "Pages", true);
            AddColumn(3, "Size", true);
            AddColumn(4, "Date", false);

            var chips = new ItemsControl
            {
                MinWidth = 220,
                MaxWidth = 300,
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_4(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<Chip>((_, _) => (Control)Build_5(serviceProvider))
            };
            Grid.SetColumn(chips, 5);
            chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
            grid.Children.Add(chips);

            // The caller receives object and must cast it to use it as a control.
            return row;
        }
    }
}
