/*
 * Hosts the workbook-to-PDF conversion screen. Class-wide pointer handlers preview an option while
 * the pointer is over its enabled "peek" button and end the preview on exit. The constructor
 * registers row templates, then wires the view model to tool, file-opening and drop services once
 * a ConversionViewModel arrives as DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Conversion;

public sealed partial class ExcelToPdfView :
    UserControl
{
    /// <summary>
    /// Set on the first ConversionViewModel DataContext, so later DataContext changes do not attach
    /// the model or register drops again.
    /// </summary>
    bool _attached;

    static ExcelToPdfView()
    {
        // Registered once per type, so these handlers see every Button in the application;
        // Peekable filters them.
        InputElement.PointerEnteredEvent.AddClassHandler<Button>(
            (button, _) =>
            {
                var option = Peekable(button);
                if(option != null)
                    option.Owner.Peek(option.Apply);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);

        InputElement.PointerExitedEvent.AddClassHandler<Button>(
            (button, _) =>
            {
                var option = Peekable(button);
                if(option != null)
                    option.Owner.EndPeek();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);
    }

    public ExcelToPdfView()
    {
        InitializeComponent();
        // The workbook, sheet, failure and ladder rows are built by the builders beside this constructor.
        DataTemplates.Add(new FuncDataTemplate<WorkbookRow>((_, _) => BuildFileRow()));
        DataTemplates.Add(new FuncDataTemplate<SheetRow>((_, _) => BuildSheetRow()));
        DataTemplates.Add(new FuncDataTemplate<FailureLine>((_, _) => BuildNote()));
        DataTemplates.Add(new FuncDataTemplate<RungRow>((_, _) => BuildOptionRow()));

        DataContextChanged += (_, _) =>
        {
            if(!_attached && DataContext is ConversionViewModel model)
            {
                _attached = true;

                var tools = new ToolHost(
                    this,
                    "Excel workbooks and CSV files",
                    ConversionViewModel.Patterns);

                // Environment.ProcessPath can be null, in which case an empty string is passed.
                model.Attach(tools, Environment.ProcessPath ?? string.Empty);
                model.OpenFile = MadeFileOpener.For(this);
                // Drops are accepted only while model.IsIdle returns true, and dropped paths go to
                // AddPathsAsync.
                tools.AcceptDrops(() => model.IsIdle, model.AddPathsAsync);
            }
        };
    }

    /// <summary>
    /// The option behind an enabled button marked with the "peek" class, or null.
    /// </summary>
    static Option? Peekable(Button? button) =>
        button is
        {
            // False also when a disabled ancestor disables the button, so such buttons never start
            // a preview.
            IsEffectivelyEnabled: true
        }
        && button.Classes.Contains("peek")
        && button.DataContext is Option option
        ? option
        : null;
}
