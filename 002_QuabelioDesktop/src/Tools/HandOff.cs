using Quabelio.Engines.Workspace;


namespace Quabelio.Desktop.Tools;

// INVARIANT — Sending a finished document to another job. This is the one
//   point where the desktop's navigation meets the workspace's contract; the
//   wiring lives in the shell and is injected, so neither side knows the other.
public static class HandOff
{
    /// <summary>
    /// Null until the shell assigns it, so callers must check before invoking.
    /// </summary>
    public static Func<JobTool, IReadOnlyList<string>, Task>? Send { get; set; }
}
