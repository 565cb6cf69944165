/*
 * Builds in code the visual tree for one tool card. It is a button whose command, brushes, texts,
 * icon geometry and saved state all come from bindings on the data context of the item it shows.
 * The header, saved pill and description sit in a dock panel. The badge icon comes from a helper
 * that is called twice, so the badge holds two separate copies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Quabelio.Desktop.ViewModels;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
    // Tool card: icon badge, title/subtitle and arrow chip on top,
    // optional saved pill at the bottom, description filling the rest.
    private Button BuildToolCard()
    {
        var card = new Button { MinHeight = 150 };
        card.Classes.Add("bare");
        card.Classes.Add("toolcard");
        // None of these bindings names a source, so each one resolves against the card's inherited
        // data context, which must expose OpenCommand and the other bound properties.
        card.Bind(Button.CommandProperty, new Binding("OpenCommand"));

        var body = new DockPanel();
        card.Content = body;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 13
        };
        // A dock panel gives its last child all the leftover space. The header (top) and the pill
        // (bottom) must therefore be added before the description.
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);

        // The tint and the jewel share this 40 by 40 panel, and the jewel, added later, is drawn
        // above the tint. Which layer shows is left to the styles for the tint and jewel classes.
        var badge = new Panel { Width = 40, Height = 40 };
        header.Children.Add(badge);

        var tint = new Border
        {
            CornerRadius = new CornerRadius(11),
            BorderBrush = Brush.Parse("#0F101828"),
            BorderThickness = new Thickness(1)
        };
        tint.Classes.Add("tint");
        tint.Bind(Border.BackgroundProperty, new Binding("TintBrush"));
        var tintIcon = CreateBadgeIcon();
        tintIcon.Bind(Shape.StrokeProperty, new Binding("AccentBrush"));
        tint.Child = tintIcon;
        badge.Children.Add(tint);

        var jewel = new Border
        {
            CornerRadius = new CornerRadius(11),
            BoxShadow = BoxShadows.Parse("inset 0 1 0 0 #73FFFFFF, 0 6 12 -6 #40101828")
        };
        jewel.Classes.Add("jewel");
        jewel.Bind(Border.BackgroundProperty, new Binding("JewelBrush"));
        var jewelIcon = CreateBadgeIcon();
        jewelIcon.Stroke = Brushes.White;
        jewel.Child = jewelIcon;
        badge.Children.Add(jewel);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        Grid.SetColumn(texts, 1);
        header.Children.Add(texts);

        var title = new TextBlock
        {
            FontSize = 15,
            LineHeight = 19,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("Ink") as IBrush
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 16,
            Foreground = Brush.Parse("#FF667085"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        texts.Children.Add(subtitle);

        var chip = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chip, 2);
        chip.Classes.Add("gochip");
        var arrow = new Path { Data = this.FindResource("G.Arrow") as Geometry };
        arrow.Classes.Add("g");
        arrow.Classes.Add("go");
        chip.Child = arrow;
        header.Children.Add(chip);

        var savedPill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(savedPill, Dock.Bottom);
        savedPill.Classes.Add("savedpill");
        // While HasSaved is false the pill takes no space, so the description stretches down to
        // the card's bottom edge.
        savedPill.Bind(Visual.IsVisibleProperty, new Binding("HasSaved"));
        var savedText = new TextBlock();
        savedText.Bind(TextBlock.TextProperty, new Binding("SavedLabel"));
        savedPill.Child = savedText;
        body.Children.Add(savedPill);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
            Foreground = Brush.Parse("#FF4A5465"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // This is added last so it fills whatever height remains between the header and the pill.
        body.Children.Add(description);

        return card;
    }

    /// <summary>
    /// Returns a new path on every call because a control can have only one parent. Each caller
    /// sets the stroke itself.
    /// </summary>
    private static Path CreateBadgeIcon()
    {
        var icon = new Path
        {
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 16,
            Height = 16,
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = TransformOperations.Parse("scale(1.15)")
        };
        icon.Bind(Path.DataProperty, new Binding("IconData"));
        return icon;
    }
}
