using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Redact
{
    /// <summary>   The Redact tool's body — toolbar + document viewer, including page keyboard
    ///             interactions (arrow-key nudges, Esc deselect, PageUp/Down turn, Del remove) and
    ///             drag-and-drop capture across the whole tool body. </summary>
    public sealed partial class RedactView : UserControl
    {
        [SuppressMessage("Security", "CA1416:Validate platform compatibility",
            Justification = "Avalonia renders the same on every target platform.")]
        public RedactView()
        {
            InitializeComponent();
            // The box rows, document rows and choices are built by the builders beside this constructor.
            DataTemplates.Add(new FuncDataTemplate<MarkRow>((_, _) => BuildBoxRow()));
            Resources["DocumentRow"] = DocumentRowTemplate;
            Resources["Choice"] = ChoiceTemplate;
            // The page tells the model what is drawn, picked and moved on it, and how sharp it is shown.
            Sheet.Drawn += area => (DataContext as RedactViewModel)?.Drawn(area);
            Sheet.Picked += tag => (DataContext as RedactViewModel)?.Picked(tag);
            Sheet.Moved += (tag, area) => (DataContext as RedactViewModel)?.Moved(tag, area);
            Sheet.Wanted += scale => (DataContext as RedactViewModel)?.Wanted(scale);

            // The model is attached to a tool host once it arrives as the DataContext; a second host
            // accepts file drops on the whole tool body while the model is idle.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is RedactViewModel model)
                {
                    model.Attach(new ToolHost(this, "PDFs", "*.pdf"));
                    // Drops are accepted for any file type, but only while the model reports idle.
                    new ToolHost(this, "Files", "*").AcceptDrops(() => model.IsIdle, model.DropAsync);
                }
            };

            // Arrow keys nudge regardless of which control inside the page area has focus
            // (TextBox excluded so arrows still work there). Tunnel routing lets this run before
            // the scroll viewer's own arrow-key panning.
            PageArea.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Source is TextBox ||
                    DataContext is not RedactViewModel model)
                {
                    return;
                }

                // Shift moves ten units per press instead of one; Control asks Nudge to snap.
                int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
                bool snap = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                // Nudge's result decides Handled, so an arrow key it declines can still reach the
                // scroll viewer; other keys keep whatever Handled already was.
                e.Handled = e.Key switch
                {
                    Key.Left => model.Nudge(-step, 0, snap),
                    Key.Right => model.Nudge(step, 0, snap),
                    Key.Up => model.Nudge(0, -step, snap),
                    Key.Down => model.Nudge(0, step, snap),
                    _ => e.Handled
                };
            }, RoutingStrategies.Tunnel);

            // Registered on the whole view with Tunnel routing, so it runs before the page area's
            // handler; the Handled check only skips events already handled by tunnel handlers
            // above this view.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Handled ||
                    e.Source is TextBox ||
                    DataContext is not RedactViewModel model ||
                    !model.IsIdle ||
                    e.KeyModifiers != KeyModifiers.None)
                {
                    return;
                }

                switch (e.Key)
                {
                    // Escape and Delete stay unhandled when nothing is selected, so they keep
                    // routing to other controls.
                    case Key.Escape when model.HasSelected:
                        model.Deselect();
                        e.Handled = true;
                        break;
                    case Key.PageUp:
                        // The turn runs without being awaited; Failures.Forget receives the task
                        // so the key handler can return at once.
                        Failures.Forget(model.TurnAsync(-1));
                        e.Handled = true;
                        break;
                    case Key.PageDown:
                        Failures.Forget(model.TurnAsync(1));
                        e.Handled = true;
                        break;
                    case Key.Delete when model.HasSelected:
                        model.RemoveSelected();
                        e.Handled = true;
                        break;
                }
            }, RoutingStrategies.Tunnel);
        }
    }
}
