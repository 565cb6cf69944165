/*
 * Builds, in code, the visual tree for one clickable row: a button whose grid holds an icon tile,
 * a title above a meta line, a time label and an arrow. Changing values come from bindings by
 * property name against the row's data context. Fixed styling comes from style classes and from
 * application resources found through FindStaticResource. A resource that is missing or of the
 * wrong type leaves that property at its default.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
    private partial class XamlClosure_33
    {
        /// <summary>
        /// The provider argument is never read, and each call creates a new set of controls, so no
        /// two rows share any.
        /// </summary>
        public static object Build_7(IServiceProvider provider)
        {
            var button = new Button();
            button.Classes.Add("bare");
            button.Classes.Add("jobrow");
            // Clicking runs the OpenCommand exposed by the data context.
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            // Column 0 holds the tile, 1 the text, 2 the time and 3 the arrow. Only column 1
            // stretches, so a long title is trimmed rather than pushing the time and arrow out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 14
            };
            button.Content = grid;

            var tile = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(11, 11, 11, 11)
            };
            grid.Children.Add(tile);
            tile.Bind(Border.BackgroundProperty, new Binding("TileBrush"));
            // An inset highlight along the top edge plus a soft shadow below, whose negative
            // spread keeps it narrower than the tile.
            tile.BoxShadow = BoxShadows.Parse("inset 0 1 0 0 #66FFFFFF, 0 4 10 -4 #40101828");

            var icon = new Path();
            tile.Child = icon;
            icon.Bind(Path.DataProperty, new Binding("IconData"));
            // uint.MaxValue is the ARGB value 0xFFFFFFFF, opaque white.
            icon.Stroke = new ImmutableSolidColorBrush(uint.MaxValue);
            icon.StrokeThickness = 1.5;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            icon.Width = 16;
            icon.Height = 16;
            // With Stretch.None the geometry is drawn at its own coordinates inside the 16 by 16
            // box rather than scaled to fill it.
            icon.Stretch = Stretch.None;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;

            var textStack = new StackPanel();
            grid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.VerticalAlignment = VerticalAlignment.Center;
            textStack.Spacing = 2;

            var title = new TextBlock();
            textStack.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 13.5;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // The type pattern skips the assignment when the key is missing or the value is not a
            // brush.
            if (FindStaticResource("Ink") is IBrush ink)
                title.Foreground = ink;

            // Columns 0 to 2 size to their content and column 3 takes the rest, so only Detail is
            // trimmed when space runs short.
            var metaGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
                ColumnSpacing = 8
            };
            textStack.Children.Add(metaGrid);

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            metaGrid.Children.Add(status);
            // When HasStatus is false, the dot, the status text and its trailing separator are
            // hidden together.
            status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));

            var dot = new Ellipse
            {
                Width = 7,
                Height = 7
            };
            status.Children.Add(dot);
            dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
            dot.VerticalAlignment = VerticalAlignment.Center;

            var statusText = new TextBlock();
            status.Children.Add(statusText);
            statusText.Classes.Add("meta");
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.FontWeight = FontWeight.SemiBold;
            // Capped so that a long status cannot crowd out Kind and Detail.
            statusText.MaxWidth = 180;
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusSeparator = new TextBlock();
            status.Children.Add(statusSeparator);
            statusSeparator.Classes.Add("meta");
            statusSeparator.Text = "·";

            var kind = new TextBlock();
            metaGrid.Children.Add(kind);
            Grid.SetColumn(kind, 1);
            kind.Classes.Add("meta");
            kind.Bind(TextBlock.TextProperty, new Binding("Kind"));

            var separator = new TextBlock();
            metaGrid.Children.Add(separator);
            Grid.SetColumn(separator, 2);
            separator.Classes.Add("meta");
            separator.Text = "·";

            var detail = new TextBlock();
            metaGrid.Children.Add(detail);
            Grid.SetColumn(detail, 3);
            detail.Classes.Add("meta");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.TextTrimming = TextTrimming.CharacterEllipsis;

            var when = new TextBlock();
            grid.Children.Add(when);
            Grid.SetColumn(when, 2);
            when.Classes.Add("meta");
            when.Bind(TextBlock.TextProperty, new Binding("When"));
            when.VerticalAlignment = VerticalAlignment.Center;
            when.Margin = new Thickness(8, 0, 0, 0);

            var arrow = new Path();
            grid.Children.Add(arrow);
            Grid.SetColumn(arrow, 3);
            arrow.Classes.Add("g");
            arrow.Classes.Add("go");
            // The arrow's shape comes only from resources; without G.Arrow the path has no
            // geometry to draw.
            if (FindStaticResource("G.Arrow") is Geometry arrowData)
                arrow.Data = arrowData;
            if (FindStaticResource("Accent") is IBrush accent)
                arrow.Stroke = accent;

            return button;
        }

        /// <summary>
        /// Returns null when there is no running application or the key is not found, which lets
        /// each caller skip its assignment.
        /// </summary>
        private static object? FindStaticResource(string key)
        {
            if (Application.Current is { } app && app.TryFindResource(key, out var value))
                return value;
            return null;
        }
    }
}
