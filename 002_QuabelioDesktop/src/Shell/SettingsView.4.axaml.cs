/*
 * Builds, in code, the rows the settings screen shows for each seat and each option, plus the
 * panel that holds option rows. Each row is a Border around a three-column Grid. Every text,
 * colour, command and visibility is bound by path, so the values come from whatever object is the
 * row's DataContext rather than from this class. The seat row adds an initials avatar and a Remove
 * button, and the option row adds a rounded badge whose colours are also bound.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// This is an instance method, not static, because it looks up the Ink resource through this
    /// view.
    /// </summary>
    private Control BuildSeatRow()
    {
        var initials = new TextBlock();
        initials[!TextBlock.TextProperty] = new Binding("Initials");

        var avatar = new Border
        {
            Classes = { "avatar" },
            Child = initials,
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name[!TextBlock.TextProperty] = new Binding("Name");
        // The resource is looked up once when the row is built, not bound dynamically. If Ink is
        // missing, the name keeps its default colour, and if Ink is not a brush, the foreground is
        // set to null.
        if (this.TryFindResource("Ink", out var ink))
            name.Foreground = ink as IBrush;

        var detail = new TextBlock
        {
            Classes = { "meta" },
        };
        detail[!TextBlock.TextProperty] = new Binding("Detail");

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, detail },
        };
        Grid.SetColumn(text, 1);

        var remove = new Button
        {
            Classes = { "bare", "btn", "sm" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Remove" },
        };
        Grid.SetColumn(remove, 2);
        remove[!Button.CommandProperty] = new Binding("RemoveCommand");
        // When CanRemove is false, the button is hidden, not just disabled, so seats that cannot
        // be freed show no action.
        remove[!IsVisibleProperty] = new Binding("CanRemove");
        ToolTip.SetTip(remove, "Frees their seat; Quabelio on their computers is signed out the next time it checks its licence");

        return new Border
        {
            Classes = { "pcrow" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12,
                Children = { avatar, text, remove },
            },
        };
    }

    private static Control BuildOptionRow()
    {
        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label[!TextBlock.TextProperty] = new Binding("Label");

        var detail = new TextBlock
        {
            Classes = { "meta" },
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(detail, 1);
        detail[!TextBlock.TextProperty] = new Binding("Detail");

        var badgeText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText[!TextBlock.TextProperty] = new Binding("Badge");
        badgeText[!TextBlock.ForegroundProperty] = new Binding("BadgeForeground");

        var badge = new Border
        {
            Height = 22,
            Padding = new Avalonia.Thickness(10, 0, 10, 0),
            CornerRadius = new Avalonia.CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText,
        };
        Grid.SetColumn(badge, 2);
        badge[!Border.BackgroundProperty] = new Binding("BadgeBackground");

        return new Border
        {
            Classes = { "setrow" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("160,*,Auto"),
                ColumnSpacing = 14,
                Children = { label, detail, badge },
            },
        };
    }

    /// <summary>
    /// Two equal columns, so option rows added here fill left to right, two per line.
    /// </summary>
    private static Panel BuildOptionsPanel() => new UniformGrid { Columns = 2 };
}
