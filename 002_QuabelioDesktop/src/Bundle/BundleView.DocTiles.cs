using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    // One document tile in the bundle list. It is either a page thumbnail with
    // the highlighted field region and a caption, or a selectable text card
    // for documents without a page image.
    private Panel BuildDocTile()
    {
        // The three children share one cell and overlap. The item's IsHeading,
        // IsPage and IsBlock flags decide which of them show.
        var root = new Panel();
        root.Bind(Layoutable.WidthProperty, new Binding("ItemWidth"));

        var heading = new TextBlock();
        root.Children.Add(heading);
        heading.Bind(Visual.IsVisibleProperty, new Binding("IsHeading"));
        heading.Classes.Add("rubric");
        heading.Bind(TextBlock.TextProperty, new Binding("Name"));
        heading.Margin = new Thickness(2, 6, 0, 0);

        var thumbStack = new StackPanel();
        root.Children.Add(thumbStack);
        thumbStack.Bind(Visual.IsVisibleProperty, new Binding("IsPage"));
        thumbStack.Spacing = 6;

        var frame = new Border();
        thumbStack.Children.Add(frame);
        frame.Background = Brushes.White;
        frame.BoxShadow = BoxShadows.Parse("0 1 2 0 #1A101828, 0 8 24 -4 #1F101828");
        frame.HorizontalAlignment = HorizontalAlignment.Center;
        frame.CornerRadius = new CornerRadius(2);
        frame.BorderBrush = this.FindResource("SelectedText") as IBrush;
        // The brush is set here but the thickness is zero, so the border stays invisible unless a
        // style for the current class raises the thickness.
        frame.BorderThickness = new Thickness(0);
        // Adds or removes the current class as IsCurrent changes.
        frame.BindClass("current", new Binding("IsCurrent"), null);

        var page = new Panel();
        frame.Child = page;

        // While the thumbnail loads, this placeholder holds the full tile size so the caption does
        // not jump when the image appears.
        var placeholder = new Border();
        page.Children.Add(placeholder);
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("IsDrawing"));
        placeholder.Bind(Layoutable.WidthProperty, new Binding("ItemWidth"));
        placeholder.Bind(Layoutable.HeightProperty, new Binding("ReservedHeight"));

        var image = new Image();
        page.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Image"));
        // Fill stretches the bitmap to exactly DisplayWidth by DisplayHeight. This keeps the highlight
        // box lined up with the drawn page, though the image distorts if those sizes don't match
        // the bitmap's aspect ratio.
        image.Stretch = Stretch.Fill;
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        image.Bind(Layoutable.WidthProperty, new Binding("DisplayWidth"));
        image.Bind(Layoutable.HeightProperty, new Binding("DisplayHeight"));

        // The canvas sits in the same panel as the image, so the Highlight coordinates are
        // measured from the page's top-left corner in the same units as DisplayWidth and
        // DisplayHeight.
        var overlay = new Canvas();
        page.Children.Add(overlay);
        // Without this, the highlight would take pointer input meant for the thumbnail.
        overlay.IsHitTestVisible = false;
        overlay.Bind(Visual.IsVisibleProperty, new Binding("HasHighlight"));

        var highlight = new Border();
        overlay.Children.Add(highlight);
        highlight.Bind(Canvas.LeftProperty, new Binding("HighlightLeft"));
        highlight.Bind(Canvas.TopProperty, new Binding("HighlightTop"));
        highlight.Bind(Layoutable.WidthProperty, new Binding("HighlightWidth"));
        highlight.Bind(Layoutable.HeightProperty, new Binding("HighlightHeight"));
        // The alpha bytes set the strength: 0x29 is 41/255, about 16% for the fill, and 0xB3 is
        // 179/255, about 70% for the outline.
        highlight.Background = new ImmutableSolidColorBrush(0x29625FE8);
        highlight.BorderBrush = new ImmutableSolidColorBrush(0xB3625FE8);
        highlight.BorderThickness = new Thickness(1.5);
        highlight.CornerRadius = new CornerRadius(3);

        // Wide caption: name and page badge side by side.
        var wideCaption = new Grid();
        thumbStack.Children.Add(wideCaption);
        wideCaption.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        wideCaption.ColumnSpacing = 8;
        // Negating IsThumbnail makes exactly one of the two captions visible at a time.
        wideCaption.Bind(Visual.IsVisibleProperty, new Binding("!IsThumbnail"));

        var wideName = new TextBlock();
        wideCaption.Children.Add(wideName);
        wideName.Bind(TextBlock.TextProperty, new Binding("Name"));
        wideName.FontSize = 12;
        wideName.LineHeight = 16;
        wideName.TextTrimming = TextTrimming.CharacterEllipsis;
        wideName.Foreground = this.FindResource("Text2") as IBrush;
        wideName.VerticalAlignment = VerticalAlignment.Center;

        var pill = new Border();
        wideCaption.Children.Add(pill);
        Grid.SetColumn(pill, 1);
        // A radius far above any pill height gives fully round ends whatever the text size.
        pill.CornerRadius = new CornerRadius(999);
        pill.Padding = new Thickness(8, 2, 8, 2);
        pill.Background = Brushes.White;
        pill.BorderBrush = this.FindResource("Line") as IBrush;
        pill.BorderThickness = new Thickness(1);

        var pillText = new TextBlock();
        pill.Child = pillText;
        pillText.Bind(TextBlock.TextProperty, new Binding("Label"));
        pillText.FontSize = 11;
        pillText.LineHeight = 15;
        pillText.FontWeight = FontWeight.SemiBold;
        pillText.Foreground = this.FindResource("Text2") as IBrush;

        // Narrow caption: name stacked above the page label.
        var narrowCaption = new StackPanel();
        thumbStack.Children.Add(narrowCaption);
        narrowCaption.Bind(Visual.IsVisibleProperty, new Binding("IsThumbnail"));
        narrowCaption.Spacing = 1;

        var narrowName = new TextBlock();
        narrowCaption.Children.Add(narrowName);
        narrowName.Bind(TextBlock.TextProperty, new Binding("Name"));
        narrowName.FontSize = 11;
        narrowName.LineHeight = 14;
        narrowName.TextTrimming = TextTrimming.CharacterEllipsis;
        narrowName.Foreground = this.FindResource("Text2") as IBrush;
        // The narrow name is often trimmed, so the tooltip shows it in full.
        narrowName.Bind(ToolTip.TipProperty, new Binding("Name"));

        var narrowPage = new TextBlock();
        narrowCaption.Children.Add(narrowPage);
        narrowPage.Bind(TextBlock.TextProperty, new Binding("Label"));
        narrowPage.FontSize = 10.5;
        narrowPage.FontWeight = FontWeight.SemiBold;
        narrowPage.Foreground = this.FindResource("Text2") as IBrush;

        // Text card for documents without a page image.
        var select = new Button();
        root.Children.Add(select);
        select.Bind(Visual.IsVisibleProperty, new Binding("IsBlock"));
        select.Classes.Add("bare");
        select.Bind(Button.CommandProperty, new Binding("Open"));
        select.HorizontalAlignment = HorizontalAlignment.Stretch;
        select.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(select, "Select this document");

        var card = new Border();
        select.Content = card;
        card.Bind(Layoutable.HeightProperty, new Binding("BlockHeight"));
        card.Background = Brushes.White;
        card.BorderBrush = new ImmutableSolidColorBrush(0xFFDCE0E9);
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(4);
        card.Padding = new Thickness(14, 12, 14, 12);
        // The right and bottom margin of 6 matches the 6,6 offset of the stacked shadow. Box
        // shadows take no layout space, so without it they would run into neighbouring tiles.
        card.Margin = new Thickness(0, 0, 6, 6);
        card.BoxShadow = BoxShadows.Parse("3 3 0 -1 #F3F4F8, 3 3 0 0 #DCE0E9, 6 6 0 -1 #EEF0F5, 6 6 0 0 #D5DAE6");
        card.BindClass("current", new Binding("IsCurrent"), null);

        var cardDock = new DockPanel();
        card.Child = cardDock;

        var kind = new TextBlock();
        cardDock.Children.Add(kind);
        DockPanel.SetDock(kind, Dock.Top);
        kind.Bind(TextBlock.TextProperty, new Binding("Tab"));
        kind.Classes.Add("rubric");
        kind.FontSize = 10;
        kind.LetterSpacing = 1;
        kind.Margin = new Thickness(0, 0, 0, 4);
        // Hiding an empty kind also drops its 4-pixel bottom margin.
        kind.Bind(Visual.IsVisibleProperty, new Binding("Tab") { Converter = StringConverters.IsNotNullOrEmpty });

        var cardPage = new TextBlock();
        cardDock.Children.Add(cardPage);
        DockPanel.SetDock(cardPage, Dock.Bottom);
        cardPage.Bind(TextBlock.TextProperty, new Binding("Label"));
        cardPage.FontSize = 11;
        cardPage.LineHeight = 15;
        cardPage.TextWrapping = TextWrapping.Wrap;
        cardPage.Foreground = this.FindResource("Text2") as IBrush;
        cardPage.Margin = new Thickness(0, 6, 0, 0);

        var excerpt = new TextBlock();
        // DockPanel gives its last child the remaining space, so the excerpt must stay after the
        // kind and page blocks. Adding it earlier would push the page label out of the bottom
        // slot.
        cardDock.Children.Add(excerpt);
        excerpt.Bind(TextBlock.TextProperty, new Binding("Name"));
        excerpt.FontSize = 12.5;
        excerpt.LineHeight = 17;
        excerpt.FontWeight = FontWeight.SemiBold;
        excerpt.TextWrapping = TextWrapping.Wrap;
        // BlockHeight fixes the card height, so the excerpt is capped at five lines and ends in an
        // ellipsis rather than overflowing.
        excerpt.MaxLines = 5;
        excerpt.TextTrimming = TextTrimming.CharacterEllipsis;

        return root;
    }
}
