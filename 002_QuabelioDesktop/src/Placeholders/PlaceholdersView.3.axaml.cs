/*
 * Builds, in code, the visual tree for one list row, with every binding resolved against the row's
 * data context. A host panel wraps a stretched button that runs the Use command, and inside that
 * button sits a bordered grid with five columns. The grid holds a short label, a stack with name,
 * hint and badge, a warning glyph shown only when ShowFree is true, and a strip with a remove
 * button. ForRoot drives both the host's "selected" class and the row border's "on" class, so
 * styles can mark the same state at two levels. Brushes and geometries from application resources
 * are looked up once at build time, not bound.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Placeholders;

public sealed partial class PlaceholdersView : UserControl
{
    private partial class XamlClosure_31
    {
        /// <summary>
        /// Returns the host panel typed as object, and each call creates a new tree.
        /// </summary>
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var host = new Panel();
            host.Classes.Add("rowhost");
            // BindClass adds "selected" while ForRoot is true and removes it while it is false.
            host.BindClass("selected", new Binding("ForRoot"), null);

            var useButton = new Button();
            host.Children.Add(useButton);
            useButton.Classes.Add("bare");
            useButton.Bind(Button.CommandProperty, new Binding("Use"));
            // Stretching both the button and its content, with zero padding and corner radius,
            // lets the row border fill the whole clickable area.
            useButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            useButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            useButton.Padding = new Thickness(0, 0, 0, 0);
            useButton.CornerRadius = new CornerRadius(0, 0, 0, 0);

            var row = new Border();
            useButton.Content = row;
            row.Classes.Add("phrow");
            row.BindClass("on", new Binding("ForRoot"), null);

            var grid = new Grid();
            row.Child = grid;
            // Column 0 is a fixed 28 px for the label, column 1 takes the remaining width, and
            // three Auto columns follow. Children with no Grid.SetColumn call, like the label, go
            // to column 0.
            grid.ColumnDefinitions = new ColumnDefinitions("28,*,Auto,Auto,Auto");
            grid.ColumnSpacing = 10;

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("meta");
            label.VerticalAlignment = VerticalAlignment.Center;

            var texts = new StackPanel();
            grid.Children.Add(texts);
            Grid.SetColumn(texts, 1);
            texts.VerticalAlignment = VerticalAlignment.Center;
            texts.Spacing = 1;

            var name = new TextBlock();
            texts.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Suggest.Name"));
            name.FontSize = 13;
            name.LineHeight = 17;
            name.FontWeight = FontWeight.SemiBold;
            // If there is no current application, or the key is missing or is not a brush, the
            // cast yields null and Foreground is set to null. Later resource changes do not reach
            // this value.
            name.Foreground = Application.Current?.FindResource("Ink") as IBrush;
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var hint = new TextBlock();
            texts.Children.Add(hint);
            hint.Bind(TextBlock.TextProperty, new Binding("Suggest.Hint"));
            hint.Classes.Add("meta");
            hint.TextTrimming = TextTrimming.CharacterEllipsis;

            var badge = new Border();
            texts.Children.Add(badge);
            // A radius of 999 is larger than half of the badge's height at this padding and font
            // size, so the ends round into a pill.
            badge.CornerRadius = new CornerRadius(999, 999, 999, 999);
            badge.Padding = new Thickness(9, 2, 9, 2);
            badge.Bind(Border.BackgroundProperty, new Binding("FreeBrush"));
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.Margin = new Thickness(0, 3, 0, 0);

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new Binding("FreeLabel"));
            badgeText.FontSize = 11;
            badgeText.LineHeight = 15;
            badgeText.FontWeight = FontWeight.SemiBold;
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("FreeFg"));
            badgeText.TextTrimming = TextTrimming.CharacterEllipsis;

            var warn = new Border();
            grid.Children.Add(warn);
            Grid.SetColumn(warn, 3);
            // FreeTip feeds both the tooltip and the automation name, so assistive tools read the
            // same text that a hover shows.
            warn.Bind(Visual.IsVisibleProperty, new Binding("ShowFree"));
            warn.Bind(ToolTip.TipProperty, new Binding("FreeTip"));
            warn.Bind(AutomationProperties.NameProperty, new Binding("FreeTip"));
            warn.Width = 18;
            warn.Height = 18;
            warn.VerticalAlignment = VerticalAlignment.Center;

            var warnIcon = new Path();
            warn.Child = warnIcon;
            warnIcon.Data = Application.Current?.FindResource("G.Warn") as Geometry;
            // This is a fixed ARGB brush, not a resource, so themes do not change it.
            warnIcon.Stroke = new ImmutableSolidColorBrush(0xFFC7365F);
            warnIcon.StrokeThickness = 1.5;
            warnIcon.Width = 16;
            warnIcon.Height = 16;
            warnIcon.Stretch = Stretch.Uniform;

            var tools = new StackPanel();
            grid.Children.Add(tools);
            Grid.SetColumn(tools, 4);
            tools.Classes.Add("rowtools");
            tools.Orientation = Orientation.Horizontal;
            tools.Spacing = 4;
            tools.VerticalAlignment = VerticalAlignment.Center;

            var removeButton = new Button();
            tools.Children.Add(removeButton);
            removeButton.Classes.Add("bare");
            removeButton.Classes.Add("icon");
            removeButton.Classes.Add("danger");
            // The remove button sits inside the Use button's content, and its command is bound on
            // its own to Remove.
            removeButton.Bind(Button.CommandProperty, new Binding("Remove"));
            // The same literal text serves as both tooltip and accessible name.
            ToolTip.SetTip(removeButton, "Take it off the list (you can undo)");
            AutomationProperties.SetName(removeButton, "Take it off the list (you can undo)");

            var removeIcon = new Path();
            removeButton.Content = removeIcon;
            removeIcon.Data = Application.Current?.FindResource("IconClose") as Geometry;

            return host;
        }
    }
}
