using System.Collections.Concurrent;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// Whether the Microsoft Office program an engine talks to by automation is installed.
/// </summary>
public static class OfficePrograms
{
    /// <summary>Each answer, so the COM registry is consulted at most once per kind per run.</summary>
    private static readonly ConcurrentDictionary<ConversionKind, bool> Found = new();

    /// <summary>Reports whether <paramref name="kind"/> can be converted on this machine.</summary>
    /// <param name="kind">The toolkit to check.</param>
    /// <returns><c>true</c> when its Office program is installed and registered; otherwise <c>false</c>.</returns>
    public static bool IsInstalled(ConversionKind kind) => Found.GetOrAdd(kind, Look);

    /// <summary>The program's name, in a message.</summary>
    /// <param name="kind">The toolkit.</param>
    /// <returns>The application's name.</returns>
    public static string Name(ConversionKind kind) =>
        kind switch
        {
            ConversionKind.Document => "Word",
            ConversionKind.Presentation => "PowerPoint",
            _ => "Excel",
        };

    /// <summary>
    /// Whether the program's ProgID has a registration.
    /// </summary>
    /// <param name="kind">The toolkit to check.</param>
    /// <returns><c>true</c> when a ProgID is registered; otherwise <c>false</c>.</returns>
    private static bool Look(ConversionKind kind)
    {
        // ProgID lookup is Windows-only, so elsewhere the answer is always false and it is cached
        // as such.
        if (!OperatingSystem.IsWindows())
            return false;

        var progId = kind switch
        {
            ConversionKind.Document => "Word.Application",
            ConversionKind.Presentation => "PowerPoint.Application",
            _ => "Excel.Application",
        };
        try
        {
            // Only the registration is checked; nothing is started, so no Office process is
            // created here.
            return Type.GetTypeFromProgID(progId) is not null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }
}
