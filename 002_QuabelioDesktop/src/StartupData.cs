namespace Quabelio.Desktop;

/// <summary>Chooses a disposable data root for runs that exercise Quabelio as software.</summary>
public static class StartupData
{
    /// <summary>
    /// Verification and gallery run against a fresh folder unless the caller deliberately supplies
    /// one.
    /// </summary>
    public static string? IsolatedFolder(IReadOnlyList<string> args, string? chosen)
    {
        // An empty or non-empty chosen folder is always respected when set, so an explicit
        // QUABELIO_DATA_FOLDER is never replaced.
        ArgumentNullException.ThrowIfNull(args);
        // Returning null means normal runs use the regular data location.
        if ((chosen is not null && chosen.Length > 0) || !args.Any(arg => arg is "--verify-lifecycle" or "--gallery"))
            return null;
        // The folder is created up front so the first write in a check run does not fail on a
        // missing directory.
        string folder = Quabelio.Engines.Workspace.Scratch.PathFor("check-data", "");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
