using System.IO.Compression;

namespace Quabelio.Engines.Bundle;

/// <summary>What came out of a zip: the folder, the files taken out and the problems met.</summary>
public sealed record ZipExpansion(string Folder, IReadOnlyList<string> Files, IReadOnlyList<string> Problems)
{
    /// <summary>The name the zip had, for the title of the bundle made from it.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>How many macOS resource entries in the zip were set aside without being taken.</summary>
    public int MacFiles { get; init; }
}

/// <summary>Takes the files of a zipped bundle out into a folder of their own.</summary>
public static class BundleZip
{
    /// <summary>The size a zip is not taken out past.</summary>
    public const long MaximumUnpackedBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>Whether the path names a zip.</summary>
    public static bool IsZip(string path) => string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     Takes the files out of a zip into a folder of their own. A zip may not say its files are
    ///     wherever it likes &mdash; a name that leaves its own folders is not taken out.
    /// </summary>
    public static ZipExpansion Expand(string zipPath, string intoFolder)
    {
        ArgumentNullException.ThrowIfNull(zipPath);
        ArgumentNullException.ThrowIfNull(intoFolder);
        // The short random suffix keeps two zips of the same name from unpacking into one folder.
        var folder = Path.GetFullPath(Path.Combine(intoFolder, OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(zipPath), 120) + " " + Guid.NewGuid().ToString("N")[..6]));
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        var problems = new List<string>();
        var mac = 0;
        long unpacked = 0;
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(zipPath);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            problems.Add($"{Path.GetFileName(zipPath)} could not be opened as a zip: {ex.Message}");
            return new ZipExpansion(folder, files, problems) { Title = Path.GetFileNameWithoutExtension(zipPath) };
        }

        using (archive)
        {
            foreach (var entry in archive.Entries)
            {
                var inside = entry.FullName.Replace('\\', '/');
                // Folder entries carry no file of their own; their folders are made as files need
                // them.
                if (inside.EndsWith('/') || entry.Name.Length == 0)
                {
                    continue;
                }

                // macOS resource entries are counted and skipped rather than unpacked as
                // documents.
                if (inside.StartsWith("__MACOSX/", StringComparison.Ordinal) || entry.Name.StartsWith("._", StringComparison.Ordinal))
                {
                    mac++;
                    continue;
                }

                var destination = Path.GetFullPath(Path.Combine(folder, inside));
                // The separator is added so a sibling folder such as "Bundle abc123x" cannot pass
                // as lying inside "Bundle abc123".
                if (!destination.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add($"{inside} was not taken out: its name points outside the zip's own folders.");
                    continue;
                }

                // Sizes come from the entry headers before unpacking; an entry that would pass 8
                // GB in all is skipped, and smaller later entries may still fit.
                if (unpacked + entry.Length > MaximumUnpackedBytes)
                {
                    problems.Add($"{inside} was not taken out: the zip unpacks to more than {MaximumUnpackedBytes / (1024L * 1024 * 1024)} GB.");
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Two entries unpacking to the same path raise an IOException here, so the
                    // second becomes a problem, not an overwrite.
                    entry.ExtractToFile(destination, overwrite: false);
                    // Attributes stored in the zip, such as read-only, are cleared so the file can
                    // be worked on later.
                    File.SetAttributes(destination, FileAttributes.Normal);
                    // Only entries that came out whole count towards the limit.
                    unpacked += entry.Length;
                    files.Add(destination);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    problems.Add($"{inside} could not be taken out of the zip: {ex.Message} If it is protected by a password, unzip it in Windows and add the files.");
                }
            }
        }

        // Files are returned sorted by path, ignoring case, so their order does not depend on the
        // order inside the zip.
        return new ZipExpansion(folder, files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList(), problems) { Title = Path.GetFileNameWithoutExtension(zipPath), MacFiles = mac };
    }
}
