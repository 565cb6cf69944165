/*
 * Builds in code the list row shown for one workbook: a five-column grid holding a chevron, a
 * colored badge, the name and meta lines, a lock flag and a remove button. Every value comes from
 * bindings to the row's inherited DataContext, so the same row works for any item that has these
 * property names. The grid is the content of a button that runs the item's Toggle command, and the
 * button sits in a Panel styled as "rowhost". Icons, brushes and the flag template are looked up
 * as resources from this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Quabelio.Domain;
using Quabelio.Engines;

namespace Quabelio.Desktop.Conversion;

public sealed partial class ExcelToPdfView : UserControl
{
    // Row shown for each workbook in the list.
    private Control BuildFileRow()
    {
        // The origin at 0.5, 0.5 makes the chevron turn about its own center rather than its
        // top-left corner.
        var chevron = new Path
        {
            Data = this.FindResource("IconRight") as Geometry,
            Stroke = this.FindResource("Muted") as IBrush,
            StrokeThickness = 1.7,
            Width = 12,
            Height = 12,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        };
        // A RotateTransform does not take part in DataContext inheritance, so the angle binding
        // names the chevron as its source and reads ChevronAngle through the chevron's
        // DataContext.
        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, new Binding("DataContext.ChevronAngle") { Source = chevron });
        chevron.RenderTransform = rotate;

        var badgeText = new TextBlock();
        // Bindings without a Source resolve against the row's inherited DataContext.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge.Label"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Badge.Foreground"));

        var badge = new Border { Child = badgeText };
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("badge");
        badge.Bind(Border.BackgroundProperty, new Binding("Badge.Background"));

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(ToolTip.TipProperty, new Binding("SourcePath"));

        var metaText = new TextBlock
        {
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        metaText.Classes.Add("meta");
        metaText.Bind(TextBlock.TextProperty, new Binding("Meta"));

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 2);
        info.Children.Add(nameText);
        info.Children.Add(metaText);

        var flag = new ContentControl
        {
            ContentTemplate = this.FindResource("FlagBadge") as IDataTemplate,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(flag, 3);
        // LockFlag is drawn through the FlagBadge template, and the flag is hidden whenever
        // HasLockFlag is false.
        flag.Bind(ContentControl.ContentProperty, new Binding("LockFlag"));
        flag.Bind(Visual.IsVisibleProperty, new Binding("HasLockFlag"));

        var removeButton = new Button
        {
            Content = new Path { Data = this.FindResource("IconClose") as Geometry },
        };
        removeButton.Classes.Add("bare");
        removeButton.Classes.Add("icon");
        removeButton.Classes.Add("danger");
        removeButton.Bind(Button.CommandProperty, new Binding("Remove"));
        ToolTip.SetTip(removeButton, "Take it off the list (you can undo)");

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tools, 4);
        tools.Classes.Add("rowtools");
        tools.Children.Add(removeButton);

        // Column 0 is a fixed 13 units for the chevron, the badge, flag and tools take only the
        // width they need, and the star column gives the rest to the text so long names and meta
        // lines are trimmed with an ellipsis.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("13,Auto,*,Auto,Auto"),
            ColumnSpacing = 9,
        };
        // The chevron has no column set, so it lands in column 0.
        grid.Children.Add(chevron);
        grid.Children.Add(badge);
        grid.Children.Add(info);
        grid.Children.Add(flag);
        grid.Children.Add(tools);

        // With the whole grid as its content, a click anywhere on the row that the remove button
        // does not take runs Toggle.
        var rowButton = new Button { Content = grid };
        rowButton.Classes.Add("bare");
        rowButton.Classes.Add("book");
        rowButton.Bind(Button.CommandProperty, new Binding("Toggle"));

        var host = new Panel();
        host.Classes.Add("rowhost");
        host.Children.Add(rowButton);
        return host;
    }
}
