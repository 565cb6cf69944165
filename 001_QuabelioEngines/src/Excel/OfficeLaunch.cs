using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Quabelio.Engines.Excel;

/// <summary>
/// How a Microsoft Office engine publishes the identity of the hidden application it
/// starts, so that only it may stop that exact instance.
/// </summary>
internal static class OfficeLaunch
{
    /// <summary>What precedes the identity on the one line an engine writes.</summary>
    private const string Marker = "QUABELIO-OFFICE-PID ";

    /// <summary>The line an engine writes once per instance it starts.</summary>
    /// <param name="id">The operating-system process identity.</param>
    /// <returns>The line, without its terminator.</returns>
    public static string Report(int id) => Marker + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Recognises the line written by an engine.</summary>
    /// <param name="line">One line read from the engine's standard error.</param>
    /// <param name="id">The identity it carries.</param>
    /// <returns><c>true</c> when the line is one of those; otherwise <c>false</c>.</returns>
    public static bool IsReport(string line, out int id)
    {
        id = 0;
        // NumberStyles.None rejects signs and separators, so only bare digits after the marker
        // yield an identity.
        return line.StartsWith(Marker, StringComparison.Ordinal)
            && int.TryParse(line.AsSpan(Marker.Length).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }

    /// <summary>
    /// Runs <paramref name="create"/> — the engine's one Office call — and reports every
    /// instance it leaves running that was not there before.
    /// </summary>
    /// <param name="processName">The application's process name, without its extension.</param>
    /// <param name="create">The one call, which creates an instance.</param>
    /// <returns>What <paramref name="create"/> returned.</returns>
    public static T Start<T>(string processName, Func<T> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        // The snapshot is taken before the call, so instances already running, such as a user's
        // own session, are never reported.
        var before = Running(processName);
        var result = create();
        // Any instance of the same name that starts during the call is reported as well, even if
        // the call did not start it.
        foreach (var id in Running(processName).Except(before))
            Console.Error.WriteLine(Report(id));
        // The flush makes each line reach the reader promptly instead of waiting in a buffer.
        Console.Error.Flush();

        return result;
    }

    /// <summary>The identities of every running process by that name.</summary>
    /// <param name="processName">The process name, without its extension.</param>
    /// <returns>The identities.</returns>
    private static HashSet<int> Running(string processName)
    {
        try
        {
            var ids = new HashSet<int>();
            foreach (var process in Process.GetProcessesByName(processName))
                using (process)
                    ids.Add(process.Id);

            return ids;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // A failed enumeration is treated as none running. Before the call, this makes every
            // instance afterwards look new.
            return [];
        }
    }
}
