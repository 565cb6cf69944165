namespace Quabelio.Engines;

/// <summary>Plain words for what went wrong with a file, for the window and the logs.</summary>
public static class FileProblems
{
    /// <summary>Whether a reader's message says the PDF is locked with a password.</summary>
    public static bool NeedsPassword(string? message) =>
        message is not null
        && (message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("encrypt", StringComparison.OrdinalIgnoreCase));

    /// <summary>What an exception amounts to, in a sentence.</summary>
    public static string Describe(Exception exception) => exception switch
    {
        _ when NeedsPassword(exception.Message) => "It needs a password. Save an unprotected copy and use that.",
        FileNotFoundException or DirectoryNotFoundException => "It could not be found. It may have been moved or deleted.",
        UnauthorizedAccessException => "Quabelio is not allowed to use it. Check that it is not read-only and that you have access.",
        PathTooLongException => "Its name or folder path is too long.",
        IOException => "It is open in another program, or the disk could not be used: " + exception.Message,
        _ => exception.Message,
    };

    /// <summary>A line saying a file could not be read.</summary>
    public static string Reading(Exception exception, string path) =>
        $"{Path.GetFileName(path)} could not be read. {Describe(exception)}";

    /// <summary>A line saying something could not be saved in a folder.</summary>
    public static string Saving(Exception exception, string folder) =>
        $"Could not save in {folder}. {Describe(exception)}";
}
