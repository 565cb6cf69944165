/*
 * Builds two item templates in code for the bundle view. Build_19 returns a button for one bundle
 * entry. Its selection styling, command, title, optional description and three status pills all
 * come from bindings against the item's data context, so the same tree fits any item exposing
 * those property names. Build_20 returns a two-column row with a check glyph and a wrapping line
 * of text bound to the item itself. Neither method reads the service provider, and each call
 * returns a new tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    private partial class XamlClosure_3
    {
        public static object Build_19(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("bare");
            button.Classes.Add("mi");
            button.Classes.Add("stay");
            button.Classes.Add("tpl");
            // BindClass adds or removes the "on" class as IsSelected changes, so selected styling
            // follows the item without a separate selector.
            button.BindClass("on", new Binding("IsSelected"), null);
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            button.Margin = new Thickness(0, 0, 0, 3);

            // The star column takes the remaining width for the text, and the Auto column sizes to
            // the widest visible pill. Long names therefore wrap instead of pushing the pills off
            // the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            button.Content = grid;

            var textPanel = new StackPanel { Spacing = 1 };
            grid.Children.Add(textPanel);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 17
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            textPanel.Children.Add(title);

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("meta");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // Hidden when HasDescription is false, so a missing description adds no empty line of
            // height under the title.
            description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
            textPanel.Children.Add(description);

            // Each pill's visibility is bound separately, so a bundle can show none, some or all
            // three pills stacked in this column.
            var pillPanel = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(pillPanel, 1);
            grid.Children.Add(pillPanel);

            var inUsePill = new Border();
            inUsePill.Classes.Add("pill");
            inUsePill.Classes.Add("ok");
            inUsePill.Bind(Visual.IsVisibleProperty, new Binding("IsInUse"));
            ToolTip.SetTip(inUsePill, "This bundle’s settings come from it");
            inUsePill.Child = new TextBlock { Text = "In use" };
            pillPanel.Children.Add(inUsePill);

            var firmPill = new Border();
            firmPill.Classes.Add("pill");
            firmPill.Bind(Visual.IsVisibleProperty, new Binding("IsFirm"));
            ToolTip.SetTip(firmPill, "From your firm’s templates folder. It can only be changed there.");
            firmPill.Child = new TextBlock { Text = "Firm" };
            pillPanel.Children.Add(firmPill);

            var defaultPill = new Border();
            defaultPill.Classes.Add("pill");
            defaultPill.Classes.Add("accent");
            defaultPill.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
            ToolTip.SetTip(defaultPill, "New bundles start from this one");
            defaultPill.Child = new TextBlock { Text = "Default" };
            pillPanel.Children.Add(defaultPill);

            return button;
        }

        public static object Build_20(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,*"),
                ColumnSpacing = 7,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var glyph = new Path
            {
                Stroke = new ImmutableSolidColorBrush(0xFF087A66u),
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            };
            glyph.Classes.Add("g");
            // The geometry comes from the "G.Check" resource as an observable. It resolves once
            // the glyph is in a tree that provides that resource, and follows later changes to it.
            glyph.Bind(Path.DataProperty, glyph.GetResourceObservable("G.Check"));
            grid.Children.Add(glyph);

            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                LineHeight = 17,
                Foreground = new ImmutableSolidColorBrush(0xFF24423Au)
            };
            Grid.SetColumn(text, 1);
            // A binding with no path uses the data context itself, so the item value becomes the
            // displayed text.
            text.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(text);

            return grid;
        }
    }
}
