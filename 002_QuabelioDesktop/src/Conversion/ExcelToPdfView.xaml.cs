/*
 * Builds the option rows of the Excel-to-PDF view in code rather than markup, each row bound by
 * path to its own data context. BuildOptionRow lays out a divider border around a four-column
 * grid: a numbered badge, a label with a note, two move buttons made by BuildMoveButton, and a
 * switch. Appearance changes through classes bound to data flags and through styles attached to
 * single elements. The move buttons and the switch each rebind their DataContext to a sub-object,
 * so their command and state paths resolve there instead of on the row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Conversion;

public sealed partial class ExcelToPdfView : UserControl
{
    /// <summary>
    /// Builds one option row, bound by path to its data context (a RungRow): IsFirst, IsOn, Number,
    /// Label, Note, Earlier, Later and Switch must exist there, or the bindings stay empty.
    /// </summary>
    private static Control BuildOptionRow()
    {
        var row = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));
        // The style added to the row matches this Border while IsFirst is true and sets its
        // thickness to 0, so the first row has no top divider and every later row keeps the
        // 1-pixel line.
        row.BindClass("first", new Binding("IsFirst"), null);
        row.Styles.Add(new Style(x => x.OfType<Border>().Class("first"))
        {
            Setters = { new Setter(Border.BorderThicknessProperty, new Thickness(0)) }
        });

        var option = new Border { Classes = { "opt" } };
        row.Child = option;

        // Column widths: a 20-pixel badge, the text taking all remaining width, then the move
        // buttons and the switch sized to their content, with 12 pixels between columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*,Auto,Auto"),
            ColumnSpacing = 12
        };
        option.Child = grid;

        var badge = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding at Style priority instead of as a local value lets the "on" style setter below
        // replace the Track brush; a local value would always win over a style setter.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Track"), BindingPriority.Style);
        badge.BindClass("on", new Binding("IsOn"), null);
        badge.Styles.Add(new Style(x => x.OfType<Border>().Class("on"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF625FE8)) }
        });
        // This selector reaches the number TextBlock, a direct child of the badge; its Text2
        // foreground is also bound at Style priority so this setter can override it while IsOn
        // holds.
        badge.Styles.Add(new Style(x => x.OfType<Border>().Class("on").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)) }
        });

        var order = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        order.Bind(TextBlock.TextProperty, new Binding("Number"));
        order.Bind(TextBlock.ForegroundProperty, order.GetResourceObservable("Text2"), BindingPriority.Style);
        badge.Child = order;
        grid.Children.Add(badge);

        // Column 1 holds the label with the smaller note beneath it.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Children.Add(title);
        var detail = new TextBlock { Classes = { "meta" }, LineHeight = 14 };
        detail.Bind(TextBlock.TextProperty, new Binding("Note"));
        text.Children.Add(detail);
        grid.Children.Add(text);

        var moves = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 2 holds both move buttons side by side, 3 pixels apart.
        Grid.SetColumn(moves, 2);
        // "Earlier" and "Later" are paths on the row, each becoming one button's DataContext.
        moves.Children.Add(BuildMoveButton("Earlier", "Try earlier", "IconUp"));
        moves.Children.Add(BuildMoveButton("Later", "Try later", "IconDown"));
        grid.Children.Add(moves);

        var toggle = new Button
        {
            Classes = { "bare", "sw", "peek" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border { Classes = { "knob" } }
        };
        Grid.SetColumn(toggle, 3);
        // Switching DataContext to Switch makes IsSelected, Choose and Label on the next lines resolve
        // against Switch, not against the row. So the switch's "on" state comes from Switch.IsSelected.
        toggle.Bind(StyledElement.DataContextProperty, new Binding("Switch"));
        toggle.BindClass("on", new Binding("IsSelected"), null);
        toggle.Bind(Button.CommandProperty, new Binding("Choose"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        grid.Children.Add(toggle);

        return row;
    }

    private static Button BuildMoveButton(string actionPath, string tip, string iconKey)
    {
        var button = new Button { Classes = { "bare", "move", "peek" } };
        // Each move button binds to its own action object. Choose and IsEnabled are read from
        // that object, so a move that cannot run shows as disabled.
        button.Bind(StyledElement.DataContextProperty, new Binding(actionPath));
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        ToolTip.SetTip(button, tip);

        // With Stretch.None the geometry keeps its own coordinates inside the 12x12 box instead of
        // being scaled to fill it.
        var icon = new Path
        {
            StrokeThickness = 1.7,
            Width = 12,
            Height = 12,
            Stretch = Stretch.None
        };
        icon.Bind(Path.DataProperty, icon.GetResourceObservable(iconKey));
        // The stroke follows the Foreground of the nearest enclosing Button, so the icon takes
        // whatever colour the button's styles give it.
        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });
        button.Content = icon;

        return button;
    }
}
