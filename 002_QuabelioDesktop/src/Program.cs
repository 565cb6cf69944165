using Avalonia;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop;

/// <summary>
/// The launch options are read once in Main before the UI starts and are exposed read-only for the
/// rest of the application.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Set by --verify-lifecycle; it is also the only mode in which --capture is honoured.
    /// </summary>
    public static bool IsLifecycleVerification { get; private set; }
    public static string? ReportPath { get; private set; }
    /// <summary>
    /// Null unless a tool and a path follow --open.
    /// </summary>
    public static (string Tool, string Path)? OpenWith { get; private set; }
    public static string? CaptureFolder { get; private set; }
    public static bool ShowGallery { get; private set; }

    /// <summary>
    /// Desktop UI threads and platform dialogs need a single-threaded apartment on Windows.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Spreadsheet-host mode runs instead of the user interface.
        if (Quabelio.Engines.Excel.ExcelHost.TryRun(args, out int hostExit))
            return hostExit;
        // Only Exception instances are passed on; a non-Exception crash object is ignored here.
        AppDomain.CurrentDomain.UnhandledException += (_, crash)
            => { if (crash.ExceptionObject is Exception failure) Failures.Fatal(failure); };
        // This fires for faulted tasks whose exceptions were never observed, including the
        // background scratch sweep below.
        TaskScheduler.UnobservedTaskException += (_, crash) =>
        {
            crash.SetObserved();   // keep the app alive
            Failures.Report(crash.Exception, "Quabelio", true);
        };
        // Flags are matched exactly and case-sensitively, so "--Gallery" is not recognised.
        IsLifecycleVerification = args.Contains("--verify-lifecycle", StringComparer.Ordinal);
        ShowGallery = args.Contains("--gallery", StringComparer.Ordinal);
        // Only the first --report counts, and a trailing --report with no value is ignored rather
        // than treated as an error.
        int report = Array.IndexOf(args, "--report");
        if (report >= 0 && report + 1 < args.Length)
            ReportPath = args[report + 1];
        int captureIndex = Array.IndexOf(args, "--capture");
        // --capture without --verify-lifecycle is silently ignored.
        if (IsLifecycleVerification && captureIndex >= 0 && captureIndex + 1 < args.Length)
            CaptureFolder = args[captureIndex + 1];
        // A developer gallery run gets the same disposable profile as the lifecycle check.
        string? isolatedData = StartupData.IsolatedFolder(
            args, Environment.GetEnvironmentVariable("QUABELIO_DATA_FOLDER"));
        // Setting the variable in this process only, before the UI starts, lets code that reads it
        // later see the disposable folder.
        if (isolatedData is not null)
            Environment.SetEnvironmentVariable("QUABELIO_DATA_FOLDER", isolatedData);
        // A tool opens directly with a file or folder: `--open <tool> <path>`.
        int open = Array.IndexOf(args, "--open");
        // Both values must be present; a lone --open or one with only the tool is ignored.
        if (open >= 0 && open + 2 < args.Length)
            OpenWith = (args[open + 1], args[open + 2]);
        // Scratch files older than a day are cleared in the background without waiting, so startup
        // is not held up; any failure reaches the unobserved-task handler rather than crashing.
        _ = Task.Run(() => Quabelio.Engines.Workspace.Scratch.SweepOld(TimeSpan.FromDays(1), null));
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Kept public and separate from Main so design-time tooling can build the app without running
    /// startup.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect();
}
