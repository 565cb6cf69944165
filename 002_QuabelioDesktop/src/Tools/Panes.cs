using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Tools;

// A pane collapse toggle: mark a pane-root Border with Tools.Panes.Collapse="Right" (or "Left") and it
// wraps itself in a panel hosting a small chevron that folds/unfolds the pane. State is remembered per
// tool (by the enclosing UserControl's type and the side) across switches, and is styled via the
// .panefold/.panecontent/.folded classes.
public static class Panes
{
    public static readonly AttachedProperty<string?> CollapseProperty =
        AvaloniaProperty.RegisterAttached<Border, string?>("Collapse", typeof(Panes));

    public static string? GetCollapse(Border border) => border.GetValue(CollapseProperty);
    public static void SetCollapse(Border border, string? value) => border.SetValue(CollapseProperty, value);

    static Panes()
    {
        CollapseProperty.Changed.AddClassHandler<Border>((border, e) =>
        {
            // Each attach adds a handler, so a Border re-added to the tree runs Attach more than
            // once; the fold-host check keeps that harmless.
            if (e.NewValue is string side)
                border.AttachedToVisualTree += (_, _) => Attach(border, side);
        });
    }

    private static void Attach(Border pane, string side)
    {
        // Re-attaching to the visual tree fires Attach again; an existing fold host means the pane
        // is already wrapped, and an empty pane has nothing to fold.
        if (pane.Child is Panel { Tag: "fold-host" } || pane.Child is null)
            return;

        var left = side.Equals("Left", StringComparison.OrdinalIgnoreCase);
        // The key is the enclosing UserControl's type name plus the side, e.g. "EditorView:Right";
        // with no UserControl the prefix is empty, so such panes share state per side.
        var key = FindToolName(pane) + ":" + side;

        // `glyph` is the chevron shown inside the round button; its direction is swapped on each toggle.
        var glyph = new Path
        {
            Stroke = new SolidColorBrush(Color.Parse("#667085")),
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 12,
            Height = 12,
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(999.0),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Content = glyph,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Classes.Add("panefold");

        // The content must be detached before it can be added to the host panel, since a control
        // has only one visual parent.
        var content = pane.Child!;
        pane.Child = null;
        content.Classes.Add("panecontent");

        var host = new Panel { Tag = "fold-host" };
        host.Children.Add(content);
        host.Children.Add(button);
        pane.Child = host;
        // Raised so the button overhanging the inner edge draws above the neighbouring content.
        pane.ZIndex = 5;

        void Apply(bool folded)
        {
            pane.Classes.Set("folded", folded);
            button.HorizontalAlignment = folded
                ? HorizontalAlignment.Center
                : (left ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            // Folded, the button sits centred in the sliver; unfolded, it is pulled just over the
            // pane's inner edge with a negative margin so it straddles the boundary.
            button.Margin = folded
                ? new Thickness(0, 14, 0, 0)
                : (left ? new Thickness(0, 14, -12, 0) : new Thickness(-12, 14, 0, 0));

            // The chevron points right when a left pane is folded (open it rightward) or a right
            // pane is unfolded (push it away rightward), so the direction follows left == folded.
            var pointsRight = left == folded;
            glyph.Data = Geometry.Parse(pointsRight ? "M4.5,2.5 L8,6 L4.5,9.5" : "M7.5,2.5 L4,6 L7.5,9.5");

            ToolTip.SetTip(button, folded ? "Show this panel" : "Hide this panel");
            AutomationProperties.SetName(button, folded ? "Show this panel" : "Hide this panel");
        }

        button.Click += (_, _) =>
        {
            // The folded class is the source of truth for the current state; the set is updated
            // before restyling so the next attach restores it.
            var folded = !pane.Classes.Contains("folded");
            if (folded) Folded.Add(key); else Folded.Remove(key);
            Apply(folded);
        };
        // Restores the remembered state when the tool is shown again.
        Apply(Folded.Contains(key));
    }

    // Remembers which panes are folded across tool switches.
    private static readonly HashSet<string> Folded = [];

    private static string FindToolName(Control control)
    {
        // Walks logical parents up to the nearest UserControl; the pane itself is checked first.
        for (Control? parent = control; parent is not null; parent = parent.Parent as Control)
        {
            if (parent is UserControl user)
                return user.GetType().Name;
        }

        return string.Empty;
    }
}
