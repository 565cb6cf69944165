/*
 * Connects a ShellState to its page views. The constructor creates one instance of each page up
 * front and starts asynchronous provider discovery. From then on it switches pages whenever
 * ShellState raises a property-change notification. A second handler reacts to the page properties
 * by re-assigning every step's State value to itself. Detail-row, code-panel and code-cell
 * templates are registered in code as window resources, with brushes looked up by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.App.Presentation.Import;
using Quabelio.App.Presentation.Review;
using Quabelio.App.Presentation.Solve;
using Quabelio.Desktop.UI;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    public ShellWindow(ShellState s)
    {
        InitializeComponent();
        AddDetailTemplates();
        DataContext = s;
        var select = new SelectSourceView();
        var review = new OcrReviewView { DataContext = new OcrReviewViewModel(s) };
        var settings = new SolveSettingsViewModel(s);
        var solve = new SolveView { DataContext = new SolveViewModel(s) };
        // The solve run starts on the UI thread. RefreshSolveControls is posted as a separate UI
        // job, and only after StartAsync completes.
        settings.Start = () => Dispatcher.UIThread.Post(async () => { 
            await solve.StartAsync(); 
            Dispatcher.UIThread.Post(() => s.RefreshSolveControls()); 
        });
        var export = new ExportView();
        s.Navigate(select);
        // Because of ConfigureAwait(false), the continuation may run off the UI thread. That is
        // why Providers is assigned through Dispatcher.Post. Only the tuple's second element is
        // used.
        s.Run(async () =>
        {
            var p = (await ImportViewModel.DiscoverProvidersAsync(s.CurrentCts.Token)
                .ConfigureAwait(false)).Item2;
            Dispatcher.UIThread.Post(() => { select.Providers = p; StepsChanged(s); });
        });
        s.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ShellState.FeedbackPage): s.Navigate(select); break;
                // Session is dereferenced with the null-forgiving operator, so it must already be
                // set when ReviewPage or SolveSettingsPage changes.
                case nameof(ShellState.ReviewPage):
                    ((OcrReviewViewModel)review.DataContext!)
                        .LoadSession(s.Session!);
                    s.Navigate(review); break;
                case nameof(ShellState.SolveSettingsPage):
                    settings.LoadSession(s.Session!);
                    s.Navigate(settings); break;
                case nameof(ShellState.SolvePage): s.Navigate(solve); break;
                // A locale tick only refreshes the export view; it does not navigate. ExportPage
                // both refreshes and navigates.
                case nameof(ShellState.ExportLocaleTick):
                    export.Refresh(s); break;
                case nameof(ShellState.ExportPage):
                    export.Refresh(s); s.Navigate(export); break;
            }
        };
        // Multicast handlers run in subscription order, so this one runs after the navigation
        // switch above.
        s.PropertyChanged += (_, e) => { if (IsStepsPropertyName(e.PropertyName)) StepsChanged(s); };
        // Runs once at construction so the steps are updated before any property changes.
        StepsChanged(s);
    }
    private static bool IsStepsPropertyName(string? n) =>
        n is nameof(ShellState.FeedbackPage) or nameof(ShellState.ReviewPage)
            or nameof(ShellState.SolveSettingsPage) or nameof(ShellState.SolvePage)
            or nameof(ShellState.ExportPage);
    private static void StepsChanged(ShellState s)
    {
        // Each State.Value is assigned its own current value.
        foreach (var st in s.Steps) st.State.Value = st.State.Value;
    }

    private void AddDetailTemplates()
    {
        // Both FuncDataTemplates ignore their arguments and build fresh controls on every use.
        // Those controls bind by path to whatever item becomes their DataContext.
        Resources["ShellDetailRowTemplate"] = new FuncDataTemplate<object>((_, _) => BuildDetailRow());
        Resources["ShellCodePanelTemplate"] = new FuncTemplate<Panel?>(() =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 });
        Resources["ShellCodeCellTemplate"] = new FuncDataTemplate<object>((_, _) => BuildCodeCell());
    }

    private Control BuildDetailRow()
    {
        var label = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 18,
            Foreground = FindBrush("Text2")
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var value = new TextBlock
        {
            FontSize = 13,
            LineHeight = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("Ink"),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The label column is fixed at 112 units, and the wrapping value takes the remaining
        // width.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("112,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 5, 0, 5),
            Children = { label, value }
        };
    }

    private Control BuildCodeCell()
    {
        var digit = new TextBlock
        {
            FontSize = 24,
            LineHeight = 32,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindBrush("Ink")
        };
        digit.Bind(TextBlock.TextProperty, new Binding("Text"));
        var cell = new Border { Child = digit };
        cell.Classes.Add("codecell");
        // The "filled" and "next" classes are toggled by the item's IsFilled and IsNext values.
        cell.BindClass("filled", new Binding("IsFilled"), null);
        cell.BindClass("next", new Binding("IsNext"), null);
        return cell;
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not a brush.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;
}
