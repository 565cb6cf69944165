using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quabelio.Engines.Workspace;

/// <summary>
/// The plain-language record of problems Quabelio could not step past by itself. Exceptions come to this
/// one place so every screen keeps its own wording while the record stays in a single file (045-DAT).
/// </summary>
public static partial class CrashLog
{
    private static readonly Lock Gate = new();

    /// <summary>How many recent problems the error-check shows. Two sentences each stay well in hand.</summary>
    public const int Shown = 5;

    /// <summary>
    /// At most this many stack frames are kept for each exception in the chain.
    /// </summary>
    private const int Frames = 14;

    /// <summary>Where the record is kept: <c>Logs</c>, which is where a person already looks for what
    /// Quabelio noted on their machine.</summary>
    public static string Path => System.IO.Path.Combine(LocalStore.Folder("Logs"), "problems.log");

    /// <summary>
    /// Write one problem to the record. Never throws over the record itself: a screen is already
    /// showing its own message (Guard.md), and a missing logs folder must not become a second,
    /// separate problem in the middle of one that is already being reported.
    /// </summary>
    public static void Write(string where, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        try
        {
            var entry = Describe(where, exception);
            lock (Gate)
            {
                var path = Path;
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                {
                    // Above 512 KiB the current record becomes the single ".old" copy, replacing
                    // any earlier one, so at most two files are ever kept and the next entry
                    // starts a fresh record.
                    File.Move(path, path + ".old", overwrite: true);
                }
                File.AppendAllText(path, entry);
            }
        }
        catch (IOException)
        {
            // The record is a bonus, not part of the work (046-EXC).
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The record as one entry of text. Kept separate from writing it so the shape is pinned without
    /// touching a real folder, and so a harness can be written entirely in memory.
    /// </summary>
    public static string Describe(string where, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var output = new StringBuilder();
        // Written with the invariant culture and "\n" line endings so the entry has the same shape
        // on every machine.
        output.Append(CultureInfo.InvariantCulture, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {Clean(where)}  stopped by an unexpected problem\n");
        var depth = 0;
        // Follows at most four exceptions down the inner chain, outermost first; each one after
        // the first is written with "because" so the chain reads as cause and effect.
        for (Exception? step = Unwrap(exception); step is not null && depth < 4; step = step.InnerException, depth++)
        {
            var message = step.Message.ReplaceLineEndings(" ");
            output.Append(CultureInfo.InvariantCulture, $"    {(depth > 0 ? "because " : string.Empty)}{step.GetType().Name}: {SupportDetails.Mask(message)}\n");
            // An exception that was never thrown has no stack trace, so the entry carries only its
            // type and message lines.
            var frames = (step.StackTrace ?? string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var frame in frames.Take(Frames))
            {
                // Each frame loses its source path, keeping only the line number, and is then
                // masked like the message above it.
                output.Append("      ").Append(SupportDetails.Mask(SourceFile().Replace(frame, " line $1"))).Append('\n');
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// The most recent problems, whole entries, times left on so the problem-check can say when each
    /// happened. Empty is a normal answer when there is no log yet, because nothing is written until
    /// something goes wrong.
    /// </summary>
    public static List<string> Last(int count)
    {
        // Either file alone is enough to read from, since a record just rolled to ".old" leaves no
        // current file until the next problem.
        if (!File.Exists(Path) && !File.Exists(Path + ".old"))
        {
            return [];
        }
        return SupportDetails.LastRuns(Path, count);
    }

    /// <summary>
    /// An aggregate holding exactly one exception is peeled off, repeatedly, so the real cause
    /// heads the entry; one holding several stays whole.
    /// </summary>
    private static Exception Unwrap(Exception exception) =>
        exception is AggregateException { InnerExceptions.Count: 1 } aggregate
            ? Unwrap(aggregate.InnerExceptions[0])
            : exception;

    /// <summary>
    /// A blank place falls back to the product name, and line breaks are flattened so the heading
    /// stays on one line.
    /// </summary>
    private static string Clean(string where) =>
        string.IsNullOrWhiteSpace(where) ? "Quabelio" : where.ReplaceLineEndings(" ").Trim();

    /// <summary>
    /// Replaces the file path and line part of a stack-frame line (" in path:line n") with just
    /// " line n", so the record keeps a fault's shape without the path it was built from.
    /// </summary>
    [GeneratedRegex(@"\s+in\s+.+?:line\s+(\d+)\s*$")]
    private static partial Regex SourceFile();
}
