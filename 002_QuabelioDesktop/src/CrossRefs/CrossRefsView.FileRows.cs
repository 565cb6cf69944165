/*
 * Builds in code the control tree for one file entry in the cross-refs list, with every value
 * supplied by bindings against the entry's inherited DataContext. The header grid gives the title
 * column whatever width is left and sizes the pill and both buttons to their content. The remove
 * button is the one exception: it reaches past the entry to the enclosing CrossRefsView's
 * DataContext for its enabled state. Result lines are drawn through the class's BuildLineBlock
 * method.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.CrossRefs
{
    public sealed partial class CrossRefsView : UserControl
    {
        // One row per source file: title and details on the left, then the
        // status pill, the reveal button and the remove button. The result
        // lines sit underneath in a capped, vertically scrolling list.
        private Control BuildFileRow()
        {
            // The outer Border carries the "filerow" class, so any style that targets that class
            // applies to every row built here.
            var row = new Border();
            row.Classes.Add("filerow");

            var body = new StackPanel { Spacing = 6 };
            row.Child = body;

            // With "*,Auto,Auto,Auto", column 0 takes only the space the pill and buttons leave. A
            // long name is therefore cut off with an ellipsis instead of pushing the buttons off
            // the row.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 10
            };
            body.Children.Add(header);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // No Grid.SetColumn call is made, so the titles stack stays in the default column 0.
            header.Children.Add(titles);

            var name = new TextBlock
            {
                FontSize = 13,
                LineHeight = 17,
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("Ink") as IBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Bindings with no explicit source resolve against the inherited DataContext of the
            // row, which is the file entry.
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            titles.Children.Add(name);

            var details = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            details.Bind(TextBlock.TextProperty, new Binding("Folder"));
            details.Classes.Add("meta");
            titles.Children.Add(details);

            var pill = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pill, 1);
            pill.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
            header.Children.Add(pill);

            var status = new TextBlock
            {
                FontSize = 11,
                LineHeight = 15,
                FontWeight = FontWeight.SemiBold
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
            pill.Child = status;

            var show = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(show, 2);
            show.Classes.Add("bare");
            show.Classes.Add("btn");
            show.Classes.Add("sm");
            // The command comes from the entry itself, so each row opens its own file's output.
            show.Bind(Button.CommandProperty, new Binding("ShowOutput"));
            // The reveal button is hidden, not just disabled, while HasOutput is false, so the
            // header keeps no empty slot beyond the column spacing.
            show.Bind(Visual.IsVisibleProperty, new Binding("HasOutput"));
            header.Children.Add(show);

            var showContent = new StackPanel { Orientation = Orientation.Horizontal };
            show.Content = showContent;

            var folderGlyph = new Path { Data = this.FindResource("G.Folder") as Geometry };
            folderGlyph.Classes.Add("g");
            showContent.Children.Add(folderGlyph);

            showContent.Children.Add(new TextBlock
            {
                Text = "Show",
                VerticalAlignment = VerticalAlignment.Center
            });

            var remove = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(remove, 3);
            remove.Classes.Add("bare");
            remove.Classes.Add("icon");
            remove.Classes.Add("danger");
            remove.Bind(Button.CommandProperty, new Binding("Remove"));
            // The button shows only an icon, so the tooltip and the accessible name carry the same
            // text.
            ToolTip.SetTip(remove, "Take it off the list");
            AutomationProperties.SetName(remove, "Take it off the list");
            // The path starts at the nearest CrossRefsView ancestor and reads its DataContext.
            // Removal is enabled only while that model reports IsIdle, whatever the entry's own
            // state.
            remove.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsIdle")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(CrossRefsView)
                }
            });
            remove.Content = new Path { Data = this.FindResource("IconClose") as Geometry };
            header.Children.Add(remove);

            var resultsScroller = new ScrollViewer
            {
                MaxHeight = 360,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The scroller is hidden while HasLines is false, so a row without results shows no
            // blank gap under the header.
            resultsScroller.Bind(Visual.IsVisibleProperty, new Binding("HasLines"));
            body.Children.Add(resultsScroller);

            // Each ResultLine item gets a fresh control tree from BuildLineBlock; the template
            // ignores the item argument, so the built line must bind to its own DataContext.
            var results = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildLineBlock())
            };
            // The Lines collection from the entry supplies the items. Each item becomes the
            // DataContext of one BuildLineBlock tree.
            results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
            resultsScroller.Content = results;

            return row;
        }
    }
}
