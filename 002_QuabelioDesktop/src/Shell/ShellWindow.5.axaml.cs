/*
 * Builds the visual tree for a fixed-width modal panel that asks which pages to take and where to
 * put them. Every live value in the panel is bound to a Dialog object supplied as the data
 * context: the heading, the page-range field and its status line, the destination choices, the
 * optional page label, a preview notice and the two action buttons. Each of these reads its value
 * through a compiled binding whose getter casts the source to Dialog, so the bindings expect a
 * Dialog as their source. The brushes, the icon geometry and the items panel are static resources,
 * looked up once through the service provider while the tree is built.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Platform;
using Quabelio.Desktop.Reusable;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private partial class XamlClosure_36
    {
        /// <summary>
        /// Each call creates a new control tree that is not yet attached to anything, so two
        /// dialogs built from it never share controls. The serviceProvider argument is the method's
        /// only outside input. Every StaticResourceExtension below calls ProvideValue on it, so it
        /// must be able to resolve the keys "G.Pages", "Ink" and "Row" from the surrounding
        /// resources. Nothing here sets a DataContext. The bindings stay unresolved until the
        /// returned Border, or one of its ancestors, gets a Dialog, and until then nothing from
        /// Dialog is shown.
        /// </summary>
        public static object Build_11(IServiceProvider serviceProvider)
        {
            // The outer Border has the "dialog" style class and a fixed width of 500, so every
            // child is laid out within that width. The text blocks marked Wrap break onto new
            // lines rather than widening the panel. Its only child is a vertical StackPanel with
            // 14 units between sections. The sections come in this order: heading row, page-range
            // input, destination picker, preview notice and button row. A StackPanel places its
            // children in collection order, so reordering the children here changes the visual
            // order directly.
            object
                root = new Border
                {
                    Classes = { "dialog" },
                    Width = 500,
                    Child = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new Grid
                                    {
                                        // The first column is Auto, sized to the icon tile. The
                                        // second is Star with weight 1.0, so the heading gets
                                        // whatever is left of the 500 after the tile and the
                                        // 14-unit column gap. For example, a 40-wide tile would
                                        // leave the heading 446 units, less any padding the
                                        // "dialog" style adds. A heading longer than that wraps
                                        // onto more lines of 22 units each, which makes the row
                                        // taller instead of pushing the icon aside. The icon tile
                                        // has no Grid.Column set, so it falls into column 0 by
                                        // default.
                                        ColumnDefinitions =
                                            [ new ColumnDefinition(0.0, GridUnitType.Auto), new ColumnDefinition(1.0, GridUnitType.Star) ],
                                        ColumnSpacing = 14,
                                        Children =
                                        {
                                            new Border
                                                {
                                                    // The "icontile" and "lg" classes style the tile.
                                                    // The Path inside it draws the geometry stored under
                                                    // the "G.Pages" resource key and is styled by class
                                                    // "g". The geometry comes through
                                                    // StaticResourceExtension, so it is fetched once
                                                    // during the build, and later changes to that
                                                    // resource entry do not reach this Path. The heading
                                                    // beside the tile shows Dialog.Heading. Its
                                                    // foreground is also a one-time lookup of "Ink", so
                                                    // if that resource changes after the build, the
                                                    // heading keeps the brush it had at creation.
                                                    Classes = { "icontile", "lg" },
                                                    Child = new Avalonia.Controls.Shapes.Path
                                                        {
                                                            Classes = { "g" },
                                                            [Avalonia.Controls.Shapes.Path.DataProperty] =
                                                                new StaticResourceExtension("G.Pages").ProvideValue(serviceProvider)
                                                        }
                                                },
                                            new TextBlock
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    [!TextBlock.TextProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path = new CompiledBindingPathBuilder()
                                                                    .Property(new ClrPropertyInfo(
                                                                        "Heading", obj => ((Dialog)obj).Heading,
                                                                        null, typeof(string)),
                                                                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    FontSize = 17,
                                                    LineHeight = 22,
                                                    FontWeight = FontWeight.SemiBold,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    [TextBlock.ForegroundProperty] =
                                                        new StaticResourceExtension("Ink").ProvideValue(serviceProvider)
                                                }
                                        }
                                    },
                                new StackPanel
                                    {
                                        Spacing = 5,
                                        Children =
                                        {
                                            new TextBlock { Classes = { "rubric" }, Text = "WHICH PAGES" },
                                            new TextBox
                                                {
                                                    Classes = { "field" },
                                                    [!TextBox.TextProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path = new CompiledBindingPathBuilder()
                                                                    .Property(new ClrPropertyInfo(
                                                                        "Text", obj => ((Dialog)obj).Extract.Text,
                                                                        null, typeof(string)),
                                                                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    Height = 38,
                                                    MinHeight = 38,
                                                    FontSize = 14,
                                                    PlaceholderText = "all, or 1-3, 7"
                                                },
                                            new TextBlock
                                                {
                                                    Classes = { "meta" },
                                                    [!TextBlock.TextProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path = new CompiledBindingPathBuilder()
                                                                    .Property(new ClrPropertyInfo(
                                                                        "Status", obj => ((Dialog)obj).Extract.Status,
                                                                        null, typeof(string)),
                                                                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    TextWrapping = TextWrapping.Wrap
                                                }
                                        }
                                    },
                                new StackPanel
                                    {
                                        Spacing = 6,
                                        Children =
                                        {
                                            new TextBlock { Classes = { "rubric" }, Text = "WHERE THEY GO" },
                                            new StackPanel
                                                {
                                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                                    Spacing = 10,
                                                    Children =
                                                    {
                                                        new Border
                                                            {
                                                                // The "seg" Border wraps an ItemsControl whose items
                                                                // come from Dialog.Cells and are laid out by the
                                                                // panel template stored under "Row". Only items that
                                                                // are Choice instances match the item template. For
                                                                // each match, Build_12 is called lazily through the
                                                                // deferred factory, creating that item's control
                                                                // when the ItemsControl needs it. Next to the
                                                                // picker, a 70-wide box is bound to Dialog.PageLabel
                                                                // and is visible only while Dialog.IsPage is true; a
                                                                // hidden box takes no space in this horizontal row.
                                                                // Above this section, the page-range box shows the
                                                                // hint "all, or 1-3, 7" while it is empty, and
                                                                // Extract.Status appears below it.
                                                                Classes = { "seg" },
                                                                Child = new ItemsControl
                                                                    {
                                                                        [!ItemsControl.ItemsSourceProperty] =
                                                                            new CompiledBindingExtension
                                                                                {
                                                                                    Path =
                                                                                        new CompiledBindingPathBuilder()
                                                                                            .Property(new ClrPropertyInfo(
                                                                                                "Cells",
                                                                                                obj => ((Dialog)obj).Cells,
                                                                                                null, typeof(System.Collections.IEnumerable)),
                                                                                                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                                                },
                                                                        [ItemsControl.ItemsPanelProperty] =
                                                                            new StaticResourceExtension("Row").ProvideValue(serviceProvider),
                                                                        ItemTemplate = new DataTemplate
                                                                        {
                                                                            DataType = typeof(Choice),
                                                                            Content =
                                                                                XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(
                                                                                    Build_12, serviceProvider)
                                                                        }
                                                                    }
                                                            },
                                                        new TextBox
                                                            {
                                                                Classes = { "field" },
                                                                Width = 70,
                                                                [!TextBox.TextProperty] =
                                                                    new CompiledBindingExtension
                                                                        {
                                                                            Path =
                                                                                new CompiledBindingPathBuilder()
                                                                                    .Property(new ClrPropertyInfo(
                                                                                        "PageLabel",
                                                                                        obj => ((Dialog)obj).PageLabel,
                                                                                        null, typeof(string)),
                                                                                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                                        },
                                                                [!IsVisibleProperty] =
                                                                    new CompiledBindingExtension
                                                                        {
                                                                            Path =
                                                                                new CompiledBindingPathBuilder()
                                                                                    .Property(new ClrPropertyInfo(
                                                                                        "IsPage",
                                                                                        obj => ((Dialog)obj).IsPage,
                                                                                        null, typeof(bool)),
                                                                                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                                        },
                                                                VerticalAlignment = VerticalAlignment.Center
                                                            }
                                                    }
                                                }
                                        }
                                    },
                                new Border
                                    {
                                        Classes = { "notice", "info" },
                                        Padding = new Avalonia.Thickness(FoldedGroup, 9, FoldedGroup, 9),
                                        Child = new TextBlock
                                            {
                                                FontSize = 12.5,
                                                [!TextBlock.TextProperty] =
                                                    new CompiledBindingExtension
                                                        {
                                                            Path = new CompiledBindingPathBuilder()
                                                                .Property(new ClrPropertyInfo(
                                                                    "GroupsPreview",
                                                                    obj => ((Dialog)obj).GroupsPreview,
                                                                    null, typeof(string)),
                                                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                        },
                                                TextWrapping = TextWrapping.Wrap
                                            }
                                    },
                                new StackPanel
                                    {
                                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                                        Spacing = 10,
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        Children =
                                        {
                                            new Button
                                                {
                                                    // The Cancel button and the primary button only pass
                                                    // clicks on to Dialog.CancelCommand and
                                                    // Dialog.OkCommand, which decide what actually
                                                    // happens. The primary button's IsEnabled is also
                                                    // bound to Dialog.CanOk. Because IsDefault is set,
                                                    // pressing Enter in the window activates the primary
                                                    // button, but only while it is enabled, so the Enter
                                                    // key is subject to the same CanOk check as a click.
                                                    // The row is right-aligned with Cancel first, which
                                                    // puts the primary action at the right edge. Above
                                                    // the row, the info notice shows
                                                    // Dialog.GroupsPreview with 9 units of vertical
                                                    // padding and horizontal padding taken from
                                                    // FoldedGroup.
                                                    Classes = { "bare", "btn" },
                                                    [!Button.CommandProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path =
                                                                    new CompiledBindingPathBuilder()
                                                                        .Property(new ClrPropertyInfo(
                                                                            "CancelCommand",
                                                                            obj => ((Dialog)obj).CancelCommand,
                                                                            null, typeof(ICommand)),
                                                                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    Content = new TextBlock { Text = "Cancel" }
                                                },
                                            new Button
                                                {
                                                    Classes = { "bare", "btn", "primary" },
                                                    [!Button.CommandProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path =
                                                                    new CompiledBindingPathBuilder()
                                                                        .Property(new ClrPropertyInfo(
                                                                            "OkCommand",
                                                                            obj => ((Dialog)obj).OkCommand,
                                                                            null, typeof(ICommand)),
                                                                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    [!InputElement.IsEnabledProperty] =
                                                        new CompiledBindingExtension
                                                            {
                                                                Path =
                                                                    new CompiledBindingPathBuilder()
                                                                        .Property(new ClrPropertyInfo(
                                                                            "CanOk",
                                                                            obj => ((Dialog)obj).CanOk,
                                                                            null, typeof(bool)),
                                                                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                                                            },
                                                    IsDefault = true,
                                                    Content =
                                                        new TextBlock { Text = "Put them in", FontWeight = FontWeight.SemiBold }
                                                }
                                        }
                                    }
                            }
                        }
                };
            // The finished tree is returned typed as object, so a caller that needs the Border has
            // to cast it. This method keeps no reference to root after returning, so the caller
            // owns the tree and decides its lifetime by where it attaches it. At this point the
            // bindings and the deferred item template have only been set up, not evaluated.
            // Dialog's properties are first read, and Build_12 is first called, once this Border
            // is in a visual tree whose data context is a Dialog.
            return root;
        }
    }
}
