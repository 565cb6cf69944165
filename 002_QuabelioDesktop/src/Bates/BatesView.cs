/*
 * Builds the controls for one Bates slot cell and the vertical panel that holds such cells. Each
 * cell is a button whose bindings resolve against its data context by SlotModel property names, so
 * it only shows values once that context is a slot row. The title and the ✕ mark share the IsOn
 * binding in opposite senses, so only one of them is visible at a time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Engines.Bates;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesView : UserControl, IBatesHost
{
    // ───────── slot cells ─────────

    /// <summary>
    /// A Bates slot as shown: its title, a ✕ mark shown while the slot is off, and the
    /// "on" / "picked" style classes. Clicking the cell runs the row's select command.
    /// </summary>
    private Button MakeSlotCell()
    {
        var btn = new Button();
        btn.Classes.Add("bare");
        btn.Classes.Add("slotbtn");
        // The "on" and "picked" classes follow the row's IsOn and IsPicked values one way, and
        // style rules keyed on these class names give the cell its look.
        btn.BindClass("on", new Binding { Path = nameof(SlotModel.IsOn), Mode = BindingMode.OneWay }, null!);
        btn.BindClass("picked", new Binding { Path = nameof(SlotModel.IsPicked), Mode = BindingMode.OneWay }, null!);
        btn.Bind(Button.CommandProperty, new Binding { Path = nameof(SlotModel.Pick) });

        var overlay = new Panel();
        var name = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Path = nameof(SlotModel.Name) },
            [!Visual.IsVisibleProperty] = new Binding { Path = nameof(SlotModel.IsOn), Mode = BindingMode.OneWay },
            FontSize = 8.5, FontWeight = FontWeight.Bold,
            [!TextBlock.ForegroundProperty] = new Binding { Path = nameof(SlotModel.Brush) },
            // No wrap — ellipsize so a long value can't widen the slot. The full value is in the cell's tooltip.
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // The Example value serves as both the accessible name and the tooltip, which is where a
        // trimmed title can be read in full.
        btn.Bind(AutomationProperties.NameProperty, new Binding { Path = nameof(SlotModel.Example) });
        btn.Bind(ToolTip.TipProperty, new Binding { Path = nameof(SlotModel.Example) });
        // The G.Plus geometry is looked up from resources when the cell is built, and the cast
        // yields null if the key is not found.
        var remove = new Avalonia.Controls.Shapes.Path
        {
            Data = (Avalonia.Media.Geometry?)this.FindResource("G.Plus"),
            Stroke = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#A3ABBA")),
            StrokeThickness = 1.5, Width = 16, Height = 16, Stretch = Avalonia.Media.Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new Avalonia.Media.ScaleTransform(0.8, 0.8)
        };
        // BoolConverters.Not inverts IsOn, so this mark shows only while the slot is off, the
        // reverse of the title.
        remove.Bind(Visual.IsVisibleProperty, new Binding { Path = nameof(SlotModel.IsOn), Mode = BindingMode.OneWay,
            Converter = BoolConverters.Not });
        // Both children sit centred in the same Panel, so the mark takes the spot the title leaves
        // when it hides.
        overlay.Children.Add(name);
        overlay.Children.Add(remove);

        btn.Content = overlay;
        return btn;
    }

    private static VirtualizingStackPanel MakeSlotPanel()
    {
        var stack = new VirtualizingStackPanel();
        // Orientation is set at Template priority, so a local value set on the panel later can
        // still override it.
        stack.SetValue(VirtualizingStackPanel.OrientationProperty, Avalonia.Layout.Orientation.Vertical, BindingPriority.Template);
        return stack;
    }
}
