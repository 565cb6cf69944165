using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.PowerPoint;

/// <summary>
/// Automation over the user's already-running Microsoft PowerPoint (or a fresh one).
///
/// Alerts are switched off, macros are force-disabled through the application's
/// `AutomationSecurity` property, and every open carries a password that can never
/// unlock anything. A shared instance gets its previous settings back on quit; an
/// instance started here is quit.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PowerPointInterop
{
    public const int MsoTrue = -1;
    public const int MsoFalse = 0;
    public const int AlertsNone = 1;   // ppAlertsNone
    public const int SaveAsPdf = 32;   // ppSaveAsPDF
    public const int MsoAutomationSecurityForceDisable = 3;

    /// <summary>
    /// A password that can never unlock anything; it is appended to every path
    /// passed to <see cref="Open"/>.
    /// </summary>
    public const string NotThePassword = "not-the-password-\u0001";

    public static Session Create(ICollection<string> warnings)
    {
        // Checked before launching, so a process started by this call is never mistaken for the
        // user's own instance.
        var wasRunning = Running();

        var type = Type.GetTypeFromProgID("PowerPoint.Application")
            ?? throw new PlatformNotSupportedException(
                "Microsoft PowerPoint is not installed, or its COM automation is not registered on this machine.");

        var app = OfficeLaunch.Start("POWERPNT",
                   () => Activator.CreateInstance(type)!)
               ?? throw new InvalidOperationException(
                   "PowerPoint started but returned no automation object.");

        // Shared decides whether Quit restores settings or quits the application.
        var session = new Session { Application = app, Shared = wasRunning };
        ApplySafetyPolicy(session, warnings);
        return session;
    }

    private static bool Running()
    {
        try
        {
            // Each Process holds a handle, so all are disposed; only the count is kept.
            var processes = Process.GetProcessesByName("POWERPNT");
            foreach (var p in processes) p.Dispose();
            return processes.Length > 0;
        }
        catch { return true; }
    }

    private static void ApplySafetyPolicy(Session session, ICollection<string> warnings)
    {
        dynamic app = session.Application;
        try
        {
            // The old value is read before it is changed. If either step throws, AlertsBefore may
            // stay null and Quit then leaves DisplayAlerts alone.
            session.AlertsBefore = app.DisplayAlerts;
            app.DisplayAlerts = AlertsNone;
        }
        catch (Exception ex) { warnings.Add($"PowerPoint refused the DisplayAlerts setting: {ex.Message}"); }

        // Macros are force-disabled for the rest of the session.
        session.SecurityBefore = app.AutomationSecurity;
        // Unlike the alerts setting, a failure here is not caught and escapes Create.
        app.AutomationSecurity = MsoAutomationSecurityForceDisable;
    }

    public static dynamic Open(Session session, string path)
    {
        dynamic app = session.Application;
        dynamic presentations = app.Presentations;
        try
        {
            // Open(FileName, ReadOnly, Untitled, WithWindow).
            return presentations.Open(path + "::" + NotThePassword,
                                      MsoTrue,
                                      MsoFalse,
                                      MsoFalse);
        }
        finally
        {
            // Only the collection is released here; the caller owns the returned presentation and
            // must pass it to Close.
            ExcelInterop.Release(presentations);
        }
    }

    public static void Close(dynamic? presentation)
    {
        if (presentation is null) return;
        try { presentation.Close(); }
        catch (COMException) { /* already gone */ }
        finally { ExcelInterop.Release(presentation); }
    }

    /// <summary>True if <paramref name="path"/> is already open in the live instance.</summary>
    public static bool IsOpen(Session session, string path)
    {
        if (session is null) return false;
        try
        {
            dynamic app = session.Application;
            // If Count cannot be read, the loop is skipped and the file is reported as not open.
            int count = ExcelInterop.TryInt(() => app.Presentations.Count) ?? 0;
            // COM collections are 1-based.
            for (int i = 1; i <= count; i++)
            {
                dynamic candidate = app.Presentations.Item(i);
                try
                {
                    if (string.Equals((string)candidate.FullName, path,
                        StringComparison.OrdinalIgnoreCase)) return true;
                }
                finally { ExcelInterop.Release(candidate); }
            }
            return false;
        }
        catch { return true; }
    }

    public static void Quit(Session? session)
    {
        if (session is null) return;
        dynamic app = session.Application;
        try
        {
            // Settings are restored only on a shared instance; an instance started here is quit.
            if (session.Shared)
            {
                if (session.SecurityBefore is not null) app.AutomationSecurity = session.SecurityBefore;
                if (session.AlertsBefore   is not null) app.DisplayAlerts     = session.AlertsBefore;
            }
            else
            {
                app.Quit();
            }
        }
        catch (COMException) { /* already gone */ }
        finally
        {
            ExcelInterop.Release(session.Application);
            // Collecting and running finalizers releases leftover runtime callable wrappers, so an
            // instance started here can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public sealed class Session
    {
        public required object Application { get; init; }
        public required bool Shared { get; init; }
        public object? AlertsBefore { get; set; }
        public object? SecurityBefore { get; set; }
    }
}
