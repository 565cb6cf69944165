namespace Quabelio.Engines;

/// <summary>Names for the files a job writes: safe, and never over a file already there.</summary>
public static class OutputFiles
{
    /// <summary>A path in the folder for the name that no file or folder holds yet: "a.pdf", then "a (2).pdf"...</summary>
    public static string Unique(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (var number = 2; Taken(path); number++)
            path = Path.Combine(folder, $"{stem} ({number}){extension}");
        return path;
    }

    /// <summary>Whether a file or folder already stands at the path.</summary>
    public static bool Taken(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>A file name stem with the characters no file system takes replaced, cut to a length.</summary>
    public static string SafeStem(string name, int max = 120)
    {
        var bad = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var safe = new string([.. name.Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c)]).Trim().TrimEnd('.');
        if (safe.Length > max) safe = safe[..max].TrimEnd(' ', '.');
        return safe.Length > 0 ? safe : "Untitled";
    }

    /// <summary>Renames a written file to say that it failed its checks, and gives its new path.</summary>
    public static string MarkFailed(string path)
    {
        var marked = Unique(Path.GetDirectoryName(path) ?? ".",
            Path.GetFileNameWithoutExtension(path) + " - FAILED CHECKS" + Path.GetExtension(path));
        File.Move(path, marked);
        return marked;
    }
}
