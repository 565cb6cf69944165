using Avalonia.Threading;
using Quabelio.Engines.Workspace;
using System;
using System.Threading.Tasks;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// Makes a failure reach the person instead of the dispatcher.
///
/// There is one door for a failure that was not meant to happen
/// (<see cref="Report"/>) and one for a task that is simply asked to finish:
/// <see cref="Forget"/>. An exception on a task that nobody awaits does not
/// reach the dispatcher at all, and the person is owed the same account.
///
/// The window that listens is registered by <see cref="Handler"/>, and until
/// it is, a failure goes to the crash log rather than nowhere.
/// </summary>
public static class Failures
{
    /// <summary>
    /// Names where a failure happened, for a caller that names nothing.
    /// Left null, or unable to answer, the application's name is used.
    /// </summary>
    public static Func<string>? Place { get; set; }

    /// <summary>
    /// Shows a failure to the person: the exception, where it happened, and
    /// whether to say it quietly. Always called on the dispatcher.
    /// </summary>
    public static Action<Exception, string, bool>? Handler { get; set; }

    public static void Report(Exception exception, string? where = null, bool quietly = false)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The person who stops a run owns that outcome.
        if (exception is OperationCanceledException)
            return;

        where ??= Here;

        // Read once into a local so a handler swapped or cleared on another thread cannot change
        // between the check and the call.
        Action<Exception, string, bool>? handler = Handler;
        if (handler is null)
        {
            // Before the window listens, there is nothing to show it in.
            CrashLog.Write(where, exception);
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            Show(handler, exception, where, quietly);
            return;
        }

        // Posted rather than invoked, so a background caller is never blocked waiting on the
        // dispatcher.
        Dispatcher.UIThread.Post(() => Show(handler, exception, where, quietly));
    }

    /// <summary>
    /// The last account before the application closes itself. Written to
    /// the crash log and the run log directly, then the work is saved once,
    /// waiting a few seconds at most when that has to go through the dispatcher.
    /// </summary>
    public static void Fatal(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        string where = Here;
        CrashLog.Write(where, exception);
        RunLog.Write(
            where,
            "Quabelio closed after an unexpected problem",
            [exception.GetType().Name]);

        // Read once, like the handler, so a cleared SaveAll cannot turn into a null call.
        Action? save = SaveAll;
        if (save is null)
            return;
        try
        {
            if (Dispatcher.UIThread.CheckAccess())
                save();
            else
                Dispatcher.UIThread.InvokeAsync(save).GetTask()
                    .Wait(TimeSpan.FromSeconds(4));
        }
        catch (Exception failure)
        {
            // A failed save is logged under the same place as the failure that caused the close.
            CrashLog.Write(where, failure);
        }
    }

    private static void Show(
        Action<Exception, string, bool> handler,
        Exception exception,
        string where,
        bool quietly)
    {
        try
        {
            handler(exception, where, quietly);
        }
        catch (Exception failure)
        {
            // Showing the account failed too. The original still goes to the
            // log, or this would have been no better than the silence was.
            CrashLog.Write(where, exception);
            CrashLog.Write(where, failure);
        }
    }

    /// <summary>
    /// Saves the person's work; set by the window. Left null, a dying
    /// application has nothing to save.
    /// </summary>
    public static Action? SaveAll { get; set; }

    /// <summary>
    /// A task the caller will not await, with its exception read and reported.
    /// </summary>
    public static async void Forget(this Task task, string? where = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        where ??= Here;
        try
        {
            // Awaiting is what observes the exception; async void is what lets a caller fire this
            // without holding the task.
            await task;
        }
        catch (Exception exception)
        {
            Report(exception, where);
        }
    }

    /// <summary>
    /// Where a failure that names none of itself came from. Always
    /// somewhere, because a person is being shown this.
    /// </summary>
    public static string Here
    {
        get
        {
            // A Place that cannot answer, for instance because it reads window state that is not
            // ready, still yields the application's name.
            try { return Place?.Invoke() ?? "Quabelio"; }
            catch (InvalidOperationException) { return "Quabelio"; }
        }
    }
}
