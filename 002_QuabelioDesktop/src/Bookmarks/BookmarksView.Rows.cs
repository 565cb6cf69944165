/*
 * Builds, in code, the visual tree for one bookmark row and selects a row when it is pressed.
 * BuildRow creates unbound controls whose bindings resolve against whatever DataContext the
 * returned host later receives, expected to be a BookmarkRow. OnRowPointerPressed reads that same
 * DataContext from the pressed element and sets it as its owner's Selected row; the IsSelected
 * class bindings then restyle the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Bookmarks {
    public sealed partial class BookmarksView : UserControl {
        /// <summary>
        /// The pressed element is found through its own DataContext, so a press on any child that
        /// inherits the row selects it; sources whose DataContext is not a BookmarkRow are ignored.
        /// </summary>
        private static void OnRowPointerPressed(object sender, PointerPressedEventArgs e) {
            if (e.Source is Control source && source.DataContext is BookmarkRow row) {
                row.Owner.Selected = row;
            }
        }

        private static Control BuildRow() {
            var host = new Panel();
            host.Classes.Add("rowhost");
            // The host gets "selected" and the inner border gets "on" from the same IsSelected
            // value, so styles can target either element.
            host.BindClass("selected", new Binding("IsSelected"), null);

            var border = new Border();
            host.Children.Add(border);
            border.Classes.Add("bmrow");
            border.BindClass("on", new Binding("IsSelected"), null);

            var grid = new Grid();
            border.Child = grid;
            // Columns are a 26-wide page label, a title that takes the remaining width, a
            // content-sized flag, a fixed 62 for the page editor and content-sized tools; 62
            // leaves room for the 46-wide box, the "p." prefix and 2 of spacing.
            grid.ColumnDefinitions = new ColumnDefinitions("26,*,Auto,62,Auto");
            grid.ColumnSpacing = 8;

            var pageLabel = new TextBlock();
            grid.Children.Add(pageLabel);
            pageLabel.Bind(TextBlock.TextProperty, new Binding("PageLabel"));
            pageLabel.Classes.Add("meta");
            pageLabel.VerticalAlignment = VerticalAlignment.Center;

            var titleGrid = new Grid();
            grid.Children.Add(titleGrid);
            Grid.SetColumn(titleGrid, 1);
            titleGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
            // The row supplies the title area's margin through BarThickness, so how far the title
            // is indented is set on the row, not here.
            titleGrid.Bind(Layoutable.MarginProperty, new Binding("BarThickness"));

            var bar = new Rectangle();
            titleGrid.Children.Add(bar);
            bar.Width = 2;
            bar.Fill = new ImmutableSolidColorBrush(0xFFE4E7EC);
            bar.Margin = new Thickness(0, 2, 6, 2);
            // When IsTopLevel is false the bar is hidden and takes no space in its Auto column, so
            // the title box moves left.
            bar.Bind(Visual.IsVisibleProperty, new Binding("IsTopLevel"));

            var titleBox = new TextBox();
            titleGrid.Children.Add(titleBox);
            Grid.SetColumn(titleBox, 1);
            titleBox.Classes.Add("inline");
            // The "!" negates the value, so "top" is applied exactly when IsTopLevel is false.
            titleBox.BindClass("top", new Binding("!IsTopLevel"), null);
            titleBox.Bind(TextBox.TextProperty, new Binding("Title"));
            titleBox.PlaceholderText = "Title";

            var flag = new ContentControl();
            grid.Children.Add(flag);
            Grid.SetColumn(flag, 2);
            flag.Bind(ContentControl.ContentProperty, new Binding("Flag"));
            flag.Bind(Visual.IsVisibleProperty, new Binding("Flagged"));
            // The template comes from the "FlagBadge" resource looked up from this control, and it
            // resolves only once the row is attached where that resource can be found.
            flag.Bind(ContentControl.ContentTemplateProperty, flag.GetResourceObservable("FlagBadge"));
            flag.VerticalAlignment = VerticalAlignment.Center;

            var pagePanel = new StackPanel();
            grid.Children.Add(pagePanel);
            Grid.SetColumn(pagePanel, 3);
            pagePanel.Orientation = Orientation.Horizontal;
            pagePanel.VerticalAlignment = VerticalAlignment.Center;
            pagePanel.Spacing = 2;

            var pagePrefix = new TextBlock();
            pagePanel.Children.Add(pagePrefix);
            pagePrefix.Text = "p.";
            pagePrefix.Classes.Add("meta");
            pagePrefix.VerticalAlignment = VerticalAlignment.Center;

            var pageBox = new TextBox();
            pagePanel.Children.Add(pageBox);
            pageBox.Classes.Add("inline");
            // Page number is edited as text through PageText.
            pageBox.Bind(TextBox.TextProperty, new Binding("PageText"));
            pageBox.Width = 46;
            pageBox.HorizontalContentAlignment = HorizontalAlignment.Right;

            var tools = new StackPanel();
            grid.Children.Add(tools);
            Grid.SetColumn(tools, 4);
            tools.Classes.Add("rowtools");
            tools.Orientation = Orientation.Horizontal;
            tools.VerticalAlignment = VerticalAlignment.Center;

            var remove = new Button();
            tools.Children.Add(remove);
            remove.Classes.Add("bare");
            remove.Classes.Add("icon");
            remove.Classes.Add("danger");
            // Removal runs the row's own Remove command, so this view holds no removal logic.
            remove.Bind(Button.CommandProperty, new Binding("Remove"));
            ToolTip.SetTip(remove, "Take it out (you can undo)");

            var icon = new Path();
            remove.Content = icon;
            // The icon geometry comes from the "IconClose" resource, found by the same lookup as
            // the flag template.
            icon.Bind(Path.DataProperty, icon.GetResourceObservable("IconClose"));

            // The outer Panel is returned rather than the border, so the "rowhost" and "selected"
            // classes sit on the root element.
            return host;
        }
    }
}
