using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>One column row. On the left is the key switch, or the lock when the column is always in
    /// the index. Next comes the source name, or the "Your column" pill for the user's own column. Then
    /// the heading box, and the remove button for the user's own column.</summary>
    Panel BuildColumnRow()
    {
        var host = new Panel();
        host.Classes.Add("rowhost");

        // Auto sizes the key cell and the tools to their content, 130 fixes the name column so the
        // headings line up across rows, and * gives the heading box the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,130,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(6, 4, 6, 4),
        };
        host.Children.Add(grid);

        // the key switch, or the lock when the column is always part of the index
        var keyCell = new Panel { Width = 38 };
        grid.Children.Add(keyCell);

        var keySwitch = new Button();
        keyCell.Children.Add(keySwitch);
        keySwitch.Classes.Add("bare");
        keySwitch.Classes.Add("sw");
        // BindClass toggles the "on" class with Show, so the knob style follows the bound row;
        // the null! passes no value for the remaining parameter.
        keySwitch.BindClass("on", new Binding("Show"), null!);
        keySwitch.Bind(Button.CommandProperty, new Binding("Toggle"));
        // The switch and the lock share one 38-wide cell, so exactly one should show: CanHide
        // and IsDescription are expected to be opposites on the row.
        keySwitch.Bind(IsVisibleProperty, new Binding("CanHide"));
        keySwitch.Bind(AutomationProperties.NameProperty, new Binding("SpokenName"));
        var knob = new Border();
        knob.Classes.Add("knob");
        keySwitch.Content = knob;

        var lockIcon = new Path();
        keyCell.Children.Add(lockIcon);
        lockIcon.Classes.Add("g");
        lockIcon.Classes.Add("sm");
        // FindResource returns null when the key is missing, and the "as" cast leaves Data null,
        // so the lock then draws nothing instead of throwing.
        lockIcon.Data = this.FindResource("G.Lock") as Geometry;
        lockIcon.Bind(IsVisibleProperty, new Binding("IsDescription"));
        lockIcon.HorizontalAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(lockIcon, "Always in the index");

        // the source name (other columns) or the pill (the user's own column)
        var name = new TextBlock();
        grid.Children.Add(name);
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.FontWeight = FontWeight.SemiBold;
        // The name and the pill sit in the same grid column and split on IsCustom, so only one of
        // them is ever visible.
        name.Bind(IsVisibleProperty, new Binding("!IsCustom"));

        var pillStack = new StackPanel();
        grid.Children.Add(pillStack);
        Grid.SetColumn(pillStack, 1);
        pillStack.Orientation = Orientation.Horizontal;
        pillStack.Spacing = 6;
        pillStack.Bind(IsVisibleProperty, new Binding("IsCustom"));
        pillStack.VerticalAlignment = VerticalAlignment.Center;
        var pill = new Border();
        pillStack.Children.Add(pill);
        pill.Classes.Add("pill");
        pill.Classes.Add("accent");
        pill.Padding = new Thickness(7, 1, 7, 1);
        pill.Child = new TextBlock { Text = "Your column", FontSize = 10.5 };

        // the heading
        var heading = new TextBox();
        grid.Children.Add(heading);
        Grid.SetColumn(heading, 2);
        heading.Classes.Add("inline");
        heading.Classes.Add("boxed");
        heading.Bind(TextBox.TextProperty, new Binding("Label"));
        heading.PlaceholderText = "Heading";
        heading.FontSize = 12;

        // the row tools: remove the column
        var tools = new StackPanel();
        grid.Children.Add(tools);
        Grid.SetColumn(tools, 3);
        tools.Classes.Add("rowtools");
        tools.Orientation = Orientation.Horizontal;
        // The tools column collapses to zero width for columns that are not the user's own,
        // because the Auto column measures only visible children.
        tools.Bind(IsVisibleProperty, new Binding("IsCustom"));

        var remove = new Button();
        tools.Children.Add(remove);
        remove.Classes.Add("bare");
        remove.Classes.Add("icon");
        remove.Classes.Add("danger");
        remove.Bind(Button.CommandProperty, new Binding("Remove"));
        ToolTip.SetTip(remove, "Remove this column and its values (you can undo)");
        remove.Content = new Path { Data = this.FindResource("IconClose") as Geometry };

        return host;
    }
}
