/*
 * Static factory methods that each build and return a new Avalonia control tree on every call, so
 * no two callers share an instance. Data bindings are given as property names only, so they
 * resolve against whatever DataContext the returned control ends up with. The button, grid and
 * text controls take their look from style classes such as "bare", "chip", "mi", "inline", "boxed"
 * and "meta", while the bare panel builders only pick a layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bates
{
    public sealed partial class BatesView : UserControl, IBatesHost
    {
        private partial class XamlClosure_1
        {
            public static object Build_16(IServiceProvider sp)
            {
                var rv = new WrapPanel();
                return rv;
            }

            public static object Build_17(IServiceProvider sp)
            {
                var rv = new Button();
                rv.Classes.Add("bare");
                rv.Classes.Add("chip");
                rv.Bind(Button.CommandProperty, new Binding("Command"));
                rv.Bind(ToolTip.TipProperty, new Binding("Description"));
                rv.Height = 30d;
                // Thickness runs left, top, right, bottom, so each chip gets a 6 px gap on its
                // right and below it, which spaces chips apart inside a wrapping panel.
                rv.Margin = new Thickness(0d, 0d, 6d, 6d);
                var rv_Content = new TextBlock();
                rv.Content = rv_Content;
                rv_Content.Bind(TextBlock.TextProperty, new Binding("Keyword"));
                // The family string is a fallback list: the first installed font is used, ending
                // with the generic monospace family.
                rv_Content.FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace");
                rv_Content.FontSize = 11.5d;
                return rv;
            }

            public static object Build_18(IServiceProvider sp)
            {
                var rv = new VirtualizingStackPanel();
                // Template priority is below a local value, so setting Orientation directly on
                // this panel later would override the horizontal layout.
                rv.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return rv;
            }

            public static object Build_19(IServiceProvider sp)
            {
                var rv = new Grid();
                // The star column takes whatever width is left after the fixed column and the
                // spacing. For example, at 500 px wide the name column gets 500 - 170 - 10 = 320
                // px.
                rv.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(170d, GridUnitType.Pixel))
                };
                rv.ColumnSpacing = 10d;
                rv.Margin = new Thickness(0d, 0d, 6d, 6d);

                var t0 = new TextBlock();
                // No column is set here, so the name stays in column 0. Long names are cut with an
                // ellipsis, and the full path stays visible in the tooltip.
                rv.Children.Add(t0);
                t0.Bind(TextBlock.TextProperty, new Binding("FileName"));
                t0.VerticalAlignment = VerticalAlignment.Center;
                t0.TextTrimming = TextTrimming.CharacterEllipsis;
                t0.Bind(ToolTip.TipProperty, new Binding("FilePath"));

                var t1 = new TextBox();
                rv.Children.Add(t1);
                Grid.SetColumn(t1, 1);
                t1.Classes.Add("inline");
                t1.Classes.Add("boxed");
                // This binding uses the TextBox's default binding mode for Text, so edits can flow
                // back to DocumentId. When the value is empty, the placeholder shows instead.
                t1.Bind(TextBox.TextProperty, new Binding("DocumentId"));
                t1.PlaceholderText = "No ID";
                return rv;
            }

            public static object Build_20(IServiceProvider sp)
            {
                var rv = new WrapPanel();
                return rv;
            }

            public static object Build_21(IServiceProvider sp)
            {
                var rv = new Button();
                rv.Classes.Add("bare");
                rv.Classes.Add("chip");
                rv.Bind(Button.CommandProperty, new Binding("Command"));
                rv.Height = 28d;
                rv.Margin = new Thickness(0d, 0d, 6d, 6d);
                var rv_Content = new TextBlock();
                rv.Content = rv_Content;
                rv_Content.Bind(TextBlock.TextProperty, new Binding("Keyword"));
                rv_Content.FontSize = 11.5d;
                return rv;
            }

            public static object Build_22(IServiceProvider sp)
            {
                var rv = new Button();
                rv.Classes.Add("bare");
                rv.Classes.Add("mi");
                rv.Bind(Button.CommandProperty, new Binding("Command"));

                // A StackPanel stacks vertically by default, so the bold keyword sits above its
                // wrapped description.
                var panel = new StackPanel();
                rv.Content = panel;

                var t0 = new TextBlock();
                panel.Children.Add(t0);
                t0.Bind(TextBlock.TextProperty, new Binding("Keyword"));
                t0.FontWeight = FontWeight.SemiBold;

                var t1 = new TextBlock();
                panel.Children.Add(t1);
                t1.Classes.Add("meta");
                t1.Bind(TextBlock.TextProperty, new Binding("Description"));
                t1.TextWrapping = TextWrapping.Wrap;
                return rv;
            }

            public static object Build_23(IServiceProvider sp)
            {
                var rv = new UniformGrid();
                // This sets a fixed count of three columns. UniformGrid gives every cell the same
                // size, so rows fill three items at a time.
                rv.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
                return rv;
            }

            public static object Build_24(IServiceProvider sp)
            {
                var rv = new UniformGrid();
                rv.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
                return rv;
            }
        }
    }
}
