/*
 * A bundle-building screen whose code-behind creates its BundleVm and hands the view to it as the
 * IBundleHost. Add and Clear clicks and search requests are passed straight on to that view model.
 * The nested Templates class builds in code the data templates and item panels the layout uses.
 * Their controls bind to item properties by name and take brushes, templates and panels from
 * resources by key, so restyling happens through resources and style classes rather than here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Quabelio.Domain.Hanzi;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    public BundleView()
    {
        InitializeComponent();
        // Setting DataContext right after InitializeComponent gives the XAML bindings their
        // source; every forwarding member below casts DataContext back to BundleVm.
        DataContext = new BundleVm(this);
    }

    /// <summary>
    /// The cast throws if DataContext has since been replaced by something that is not a BundleVm,
    /// so the same rule holds for the click handlers.
    /// </summary>
    public void QueueSearch() => ((BundleVm)DataContext!).QueueSearch();

    void OnAddClicked(object? sender, RoutedEventArgs e) =>
        ((BundleVm)DataContext!).AddTyped();

    void OnClearClicked(object? sender, RoutedEventArgs e) =>
        ((BundleVm)DataContext!).ClearTyped();

    /// <summary>
    /// Asking for double.MaxValue relies on the scroll viewer clamping the offset to its extent,
    /// which lands on the far right of the content; the vertical offset is reset to 0.
    /// </summary>
    public void ScrollToBuilt() => BuiltScroll.Offset = new Vector(double.MaxValue, 0);

    /// <summary>
    /// Each FuncDataTemplate ignores the item and name scope it receives and builds a fresh
    /// control, so bindings resolve against the DataContext the items control assigns.
    /// </summary>
    internal static class Templates
    {
        public static readonly IDataTemplate SegmentRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildSegmentRow());

        public static readonly IDataTemplate LineTemplate =
            new FuncDataTemplate<object>((_, _) => BuildLine());

        public static readonly IDataTemplate CaptionTemplate =
            new FuncDataTemplate<object>((_, _) => BuildCaption());

        public static readonly ITemplate<Panel?> RowPanel =
            new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            });

        public static readonly ITemplate<Panel?> WrapRowsPanel =
            new FuncTemplate<Panel?>(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                LineSpacing = 6,
            });

        public static readonly IDataTemplate ChipTemplate =
            new FuncDataTemplate<object>((_, _) => BuildChip());

        public static readonly ITemplate<Panel?> ChipPanel =
            new FuncTemplate<Panel?>(() => new WrapPanel
            {
                ItemSpacing = 6,
                LineSpacing = 6,
            });

        /// <summary>
        /// GetResourceObservable keeps the property tracking the keyed resource, so it updates when
        /// the resource is found after attachment or changes later.
        /// </summary>
        static void UseResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));

        static Control BuildSegmentRow()
        {
            var row = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 0, 6, 8),
            };

            var label = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            UseResource(label, TextBlock.ForegroundProperty, "Ink");
            row.Children.Add(label);

            var segments = new ItemsControl();
            segments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Segments"));
            // Both the segment item template and the panel come from resources rather than from
            // the static fields here.
            UseResource(segments, ItemsControl.ItemTemplateProperty, "SegFill");
            UseResource(segments, ItemsControl.ItemsPanelProperty, "Even");

            var border = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = segments,
            };
            border.Classes.Add("seg");
            row.Children.Add(border);

            return row;
        }

        static Control BuildLine()
        {
            var line = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            line.Bind(TextBlock.TextProperty, new Binding("Text"));
            line.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            line.Bind(TextBlock.FontWeightProperty, new Binding("FontWeight"));
            line.Bind(TextBlock.FontStyleProperty, new Binding("FontStyle"));
            line.Bind(Layoutable.MarginProperty, new Binding("Margin"));
            // The quietline style class is present only while the item's IsQuiet is true.
            line.BindClass("quietline", new Binding("IsQuiet"), null);
            UseResource(line, TextBlock.ForegroundProperty, "Ink");
            return line;
        }

        static Control BuildCaption()
        {
            var caption = new TextBlock
            {
                FontSize = 8.5,
                LineHeight = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // A Binding with no path uses the whole data item as the text, so captions suit lists
            // of plain values.
            caption.Bind(TextBlock.TextProperty, new Binding());
            UseResource(caption, TextBlock.ForegroundProperty, "Ink");
            return caption;
        }

        static Control BuildChip()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));

            var chip = new Button
            {
                Height = 30,
                Margin = new Thickness(0, 0, 6, 0),
                Content = text,
            };
            chip.Classes.Add("bare");
            chip.Classes.Add("chip");
            // The on class follows IsOn for styling, and clicks run the item's own bound Command.
            chip.BindClass("on", new Binding("IsOn"), null);
            chip.Bind(Button.CommandProperty, new Binding("Command"));
            return chip;
        }
    }
}
