/*
 * Builds one row of the email file list in code, with every binding resolved against the row's
 * data context: IsSelected, SelectCommand, Kind, DisplayName, FullPath, Meta, Flag, HasFlag and
 * RemoveCommand. A Panel stacks a full-width button holding a four-column grid under a thin accent
 * bar. The resources FlagBadge, IconClose and Accent are looked up from this control, so they must
 * be reachable when a row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace Quabelio.Desktop.Email;

/// <summary>
/// Email-to-PDF tool: a list of email files, each shown as a selectable row
/// with a per-file remove button.
/// </summary>
public sealed partial class EmailToPdfView : UserControl {
    /// <summary>
    /// One row of the file list: kind badge, name and meta line, optional
    /// flag, a remove button, and an accent bar while the row is selected.
    /// </summary>
    private Control BuildFileRow() {
        // A Panel lets the sheet and the accent bar overlap. The "selected" class follows the row
        // item's IsSelected, so styles can react to the selection.
        var host = new Panel();
        host.Classes.Add("rowhost");
        host.BindClass("selected", new Binding("IsSelected"), null);

        // The whole row is one button, so a click anywhere on it runs SelectCommand. Its extra
        // left padding leaves room for the accent bar.
        var sheet = new Button { Padding = new Thickness(14, 8, 8, 8) };
        sheet.Classes.Add("bare");
        sheet.Classes.Add("sheet");
        sheet.BindClass("selected", new Binding("IsSelected"), null);
        sheet.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        host.Children.Add(sheet);

        // Only the text column stretches. The badge, the flag and the tools columns size to their
        // content.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10
        };
        sheet.Content = grid;

        var badge = new Border();
        badge.Classes.Add("badge");
        badge.Bind(Border.BackgroundProperty, new Binding("Kind.Background"));
        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Kind.Label"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Kind.Foreground"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        // Long names wrap to at most two lines and then end in an ellipsis. The tooltip still
        // shows the full path.
        var name = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Classes.Add("name");
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        texts.Children.Add(name);

        var meta = new TextBlock {
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        texts.Children.Add(meta);

        // The Flag value is drawn through the FlagBadge template, and the whole control is hidden
        // while HasFlag is false.
        var flag = new ContentControl {
            ContentTemplate = this.FindResource("FlagBadge") as IDataTemplate,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(flag, 2);
        flag.Bind(ContentControl.ContentProperty, new Binding("Flag"));
        flag.Bind(Visual.IsVisibleProperty, new Binding("HasFlag"));
        grid.Children.Add(flag);

        var tools = new StackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        tools.Classes.Add("rowtools");
        Grid.SetColumn(tools, 3);
        grid.Children.Add(tools);

        // The remove button sits inside the sheet button but runs its own command, RemoveCommand.
        var remove = new Button();
        remove.Classes.Add("bare");
        remove.Classes.Add("icon");
        remove.Classes.Add("danger");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, "Take it off the list (you can undo)");
        remove.Content = new Path { Data = this.FindResource("IconClose") as Geometry };
        tools.Children.Add(remove);

        // The accent bar is added after the sheet, so it draws on top at the left edge. Hit
        // testing is off, so clicks on it reach the sheet below.
        var accent = new Border {
            Width = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 5),
            CornerRadius = new CornerRadius(0, 3, 3, 0),
            Background = this.FindResource("Accent") as IBrush,
            IsHitTestVisible = false
        };
        accent.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        host.Children.Add(accent);

        // The caller gets the host Panel, which holds both the sheet and the accent bar.
        return host;
    }
}
