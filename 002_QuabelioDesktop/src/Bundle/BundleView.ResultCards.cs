/*
 * Builds, in code, the controls for a results list: a plain note line, and a card that pairs a
 * pill-shaped badge with a title and a nested list of wrapped text lines. Every value reaches
 * these controls through bindings by property name against each item's data context, so the items
 * must expose Text, Foreground, Tag, TagForeground, TagBackground, Name and Lines as named here.
 * BuildResultCard uses BuildResultLine as the template for each entry in Lines.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>
    /// Note lines differ from result lines only in size: 12.5 with line height 21, against 12 with
    /// 17, with the same Text and Foreground bindings.
    /// </summary>
    private static Control BuildNoteLine()
    {
        var text = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return text;
    }

    private static Control BuildResultCard()
    {
        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The look of the card is left to styles that select on these two classes; the bottom
        // margin keeps stacked cards 8 pixels apart.
        card.Classes.Add("card");
        card.Classes.Add("flat");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        var badgeText = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge reads three properties from the card's item: Tag for its label, and
        // TagForeground and TagBackground for its colors.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Tag"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("TagForeground"));

        // A corner radius of 999 is far more than half the 20-pixel height, so both ends of the
        // badge stay fully round whatever its width.
        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Top,
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new Binding("TagBackground"));
        grid.Children.Add(badge);

        var details = new StackPanel { Spacing = 3 };
        // Column 1 is the star column, so the details take all width left after the Auto-sized
        // badge, and their text wraps within it.
        Grid.SetColumn(details, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(title);

        // Each entry of the item's Lines gets a fresh control from BuildResultLine; the template
        // ignores its arguments because the bindings pick up the entry through the data context.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildResultLine())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        details.Children.Add(lines);

        grid.Children.Add(details);
        return card;
    }

    private static Control BuildResultLine()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        return text;
    }
}
