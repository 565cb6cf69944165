/*
 * Builds in code the controls for the sheets step: one row per sheet and a warning note. Both bind
 * to their data context by property name, so they show data only once a context is set. The tick
 * glyph, flag panel, flag template and marker colour come from resources named "Tick", "Row",
 * "FlagBadge" and "Accent". These are looked up from the control tree and follow later changes to
 * those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Conversion;

/// <summary>Sheets step: choose the sheets.</summary>
public sealed partial class ExcelToPdfView : UserControl
{
    /// <summary>One sheet in the list: select button, include tick, name, details and flags.</summary>
    private static Control BuildSheetRow()
    {
        // A Panel stacks its children on top of each other, so the marker added later is drawn
        // over the left edge of the row button rather than beside it.
        var root = new Panel();

        var row = new Button { Padding = new Thickness(42, 6, 12, 6) };
        root.Children.Add(row);
        row.Classes.Add("bare");
        row.Classes.Add("sheet");
        // The "selected" class is on only while IsSelected is true, so styles keyed on that class
        // follow the selection.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.Bind(Button.CommandProperty, new Binding("Choose"));

        // 17 is the width of the tick column; the star column gives the texts whatever width is
        // left, so long names trim with an ellipsis; Auto sizes the flags to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("17,*,Auto"),
            ColumnSpacing = 9,
        };
        row.Content = grid;

        // The tick is its own button inside the row button, so it runs ToggleIncluded instead of
        // Choose, and it is disabled while CanConvert is false.
        var tick = new Button { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(tick);
        tick.Classes.Add("bare");
        tick.Classes.Add("tick");
        tick.BindClass("on", new Binding("IsIncluded"), null);
        tick.Bind(Button.CommandProperty, new Binding("ToggleIncluded"));
        tick.Bind(InputElement.IsEnabledProperty, new Binding("CanConvert"));
        ToolTip.SetTip(tick, "Include this sheet");

        // The Viewbox scales the 16 by 16 canvas down to 11 by 11, so the Tick geometry is drawn
        // in 16-unit coordinates.
        var tickBox = new Viewbox { Width = 11, Height = 11 };
        tick.Content = tickBox;

        var tickCanvas = new Canvas { Width = 16, Height = 16 };
        tickBox.Child = tickCanvas;

        var tickPath = new ShapePath
        {
            Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
            StrokeThickness = 2.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        tickCanvas.Children.Add(tickPath);
        tickPath.Bind(ShapePath.DataProperty, tickPath.GetResourceObservable("Tick"));

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(texts);
        Grid.SetColumn(texts, 1);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        texts.Children.Add(name);
        name.Classes.Add("name");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var meta = new TextBlock
        {
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        texts.Children.Add(meta);
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));

        var flags = new ItemsControl { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(flags);
        Grid.SetColumn(flags, 2);
        flags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Flags"));
        flags.Bind(ItemsControl.ItemsPanelProperty, flags.GetResourceObservable("Row"));
        flags.Bind(ItemsControl.ItemTemplateProperty, flags.GetResourceObservable("FlagBadge"));

        var marker = new Border
        {
            Width = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 4),
            CornerRadius = new CornerRadius(0, 3, 3, 0),
            IsHitTestVisible = false,
        };
        root.Children.Add(marker);
        marker.Bind(Border.BackgroundProperty, marker.GetResourceObservable("Accent"));
        marker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        return root;
    }

    /// <summary>Warning line shown under a sheet.</summary>
    private static Control BuildNote()
    {
        var note = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFC7365F),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(28, 4, 14, 12),
        };
        // The note binds only Text, so its context must expose that property.
        note.Bind(TextBlock.TextProperty, new Binding("Text"));
        note.Classes.Add("small");
        return note;
    }
}
