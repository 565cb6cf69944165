/*
 * Builds, in code rather than markup, the item templates for note cards and flag rows in the pages
 * view, plus a rotation converter and a record of default options. Each template factory makes a
 * fresh control tree per item. Text, colours and the flag's content come from bindings to the
 * item's data context. Border brushes and the flag badge template come from resources found
 * through the control's place in the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Quabelio.Domain;
using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
    /// <summary>
    /// FuncDataTemplate&lt;object&gt; accepts any item and ignores both arguments, so every card
    /// has the same structure and only its bindings differ per item.
    /// </summary>
    private static readonly IDataTemplate NoteCardTemplate = new FuncDataTemplate<object>((_, _) => BuildNoteCard());
    private static readonly IDataTemplate FlagRowTemplate = new FuncDataTemplate<object>((_, _) => BuildFlagRow());

    private static Control BuildNoteCard()
    {
        var badgeText = new TextBlock
        {
            FontSize = 11,
            LineHeight = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // These binding paths are resolved by name against the item's data context, so the item
        // type must expose Tag, TagForeground, TagBackground, Name and Detail.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Tag"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("TagForeground"));

        var badge = new Border
        {
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Top,
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new Binding("TagBackground"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var summary = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        summary.Classes.Add("small");
        summary.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var text = new StackPanel { Spacing = 2 };
        // The badge stays in the Auto column 0, and the text takes the star column, so long titles
        // wrap instead of widening the card.
        Grid.SetColumn(text, 1);
        text.Children.Add(title);
        text.Children.Add(summary);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        grid.Children.Add(badge);
        grid.Children.Add(text);

        var card = new Border
        {
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #0A101828"),
            Child = grid
        };
        // A resource observable resolves "Line" once the card joins the tree and follows later
        // changes, which a lookup at construction could not do.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Line"));
        return card;
    }

    private static Control BuildFlagRow()
    {
        // The negative left margin pulls the flag badge six pixels left, past the row's edge.
        var flag = new ContentControl
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-6, 0, 0, 0)
        };
        flag.Bind(ContentControl.ContentProperty, new Binding("Flag"));
        // The "FlagBadge" resource supplies the template that renders the bound Flag value.
        flag.Bind(ContentControl.ContentTemplateProperty, flag.GetResourceObservable("FlagBadge"));

        var message = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Text"));

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Fix"));

        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        text.Children.Add(message);
        text.Children.Add(detail);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        grid.Children.Add(flag);
        grid.Children.Add(text);

        var row = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 8),
            Child = grid
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));
        return row;
    }
}

public static class PageConverters
{
    /// <summary>
    /// Maps a rotation in degrees to a RotateTransform; for example, 90 gives a quarter turn
    /// clockwise.
    /// </summary>
    public static readonly IValueConverter Turn = new FuncValueConverter<double, ITransform>(degrees => new RotateTransform(degrees));
}

/// <summary>
/// Every parameter has a default, so new PagesDefaults() turns all options off with PaperFit.None,
/// and records compare by value.
/// </summary>
public sealed record PagesDefaults(bool Combine = false, PaperFit Fit = PaperFit.None, bool Enlarge = false, bool EvenPages = false, bool Flatten = false, bool RemoveMetadata = false);
