/*
 * Builds in code the item templates for the view's segmented buttons and selectable tiles. Segment
 * buttons show the item's Label and run Choose. Tile buttons show Title and Detail beside a check
 * mark and run SelectCommand. Both carry the "on" class while the item's IsSelected is true, which
 * styles can target. The templates are static and shared by every BatesView instance.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesView : UserControl, IBatesHost
{
    /// <summary>
    /// Each template ignores its data item and builds a fresh button; the bindings resolve against
    /// the item through DataContext, so any item exposing IsSelected, Choose and Label works.
    /// </summary>
    private static readonly FuncDataTemplate<object> SegmentTemplate =
        new((_, _) => BuildSegmentButton());

    private static readonly FuncDataTemplate<object> OptionTileTemplate =
        new((_, _) => BuildTileButton());

    /// <summary>
    /// Mode tiles use the same builder as option tiles, so the two look and bind identically.
    /// </summary>
    private static readonly FuncDataTemplate<object> ModeTileTemplate =
        new((_, _) => BuildTileButton());

    private static Button BuildSegmentButton()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // The class is added and removed as IsSelected changes, so no style needs to bind the
        // property itself.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        return button;
    }

    private static Button BuildTileButton()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("tile");
        button.BindClass("on", new Binding("IsSelected"), null);
        // Tiles bind SelectCommand, not Choose, so tile items need a different shape from segment
        // items.
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        button.Margin = new Thickness(0, 0, 0, 6);

        // The star column gives the text all leftover width, and the Auto column keeps the tick
        // only as wide as its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var texts = new StackPanel { Spacing = 2 };

        var title = new TextBlock();
        title.Classes.Add("tt");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var detail = new TextBlock();
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Wrapping within the star column makes a long detail add lines instead of widening the
        // tile.
        detail.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(detail);

        grid.Children.Add(texts);

        var tick = new Border();
        Grid.SetColumn(tick, 1);
        tick.Classes.Add("tick");
        var check = new Avalonia.Controls.Shapes.Path();
        // G.Check is resolved from wherever the path sits in the resource tree, and the observable
        // updates the geometry if that resource changes.
        check.Bind(Avalonia.Controls.Shapes.Path.DataProperty, check.GetResourceObservable("G.Check"));
        tick.Child = check;
        grid.Children.Add(tick);

        button.Content = grid;
        return button;
    }
}
