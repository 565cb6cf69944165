namespace Quabelio.Engines.Links;

/// <summary>
/// Puts on disk the folders the user picked, with nothing else: copies of the
/// files that were there, reading them off whatever is behind the folder — a
/// disc, a USB, a network share. The copies are what the network links to.
/// </summary>
public static class LinkPackage
{
    /// <summary>
    /// Copies each source with its folder name and returns, per original file
    /// path, the path of its copy.
    /// </summary>
    /// <param name="sources">
    /// The files and how each of them is given: by its folder — the whole tree
    /// copied under the source's name — or by itself, under the fixed name of
    /// the run, past any same-named copy elsewhere. A source the list gives no
    /// file for is left out.
    /// </param>
    /// <param name="outputFolder">The folder where the copies go.</param>
    public static IReadOnlyDictionary<string, string> Copy(
        IReadOnlyList<(string Path, bool IsFolder, IReadOnlyList<string> Files)> sources,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        Directory.CreateDirectory(outputFolder);

        // Keys compare without case, so two spellings of one original path map to a single copy,
        // the later one winning.
        Dictionary<string, string> copies = new(StringComparer.OrdinalIgnoreCase);
        List<string> copied = [];
        string? single = null;
        try
        {
            foreach ((string source, bool isFolder, IReadOnlyList<string> files) in sources)
            {
                if (isFolder)
                {
                    // Without the trim, a folder given with a trailing separator would have an
                    // empty file name.
                    string root = source.TrimEnd('\\', '/');
                    // The folder is recorded before any file goes in, so a stop midway still finds
                    // it for clean-up.
                    string destination = UniqueFolder(outputFolder, Path.GetFileName(root));
                    copied.Add(destination);
                    foreach (string file in files)
                    {
                        string inside = Path.GetRelativePath(root, file);
                        // A file outside the source tree would land outside its copy; it is left
                        // out and gets no entry in the result.
                        if (inside.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(inside))
                        {
                            continue;
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        copies[file] = CopyOne(file, Path.Combine(destination, inside), progress);
                    }

                    continue;
                }

                // Every loose file of the run shares one folder, made once on first need.
                if (single is null)
                {
                    single = UniqueFolder(outputFolder, "Documents");
                    copied.Add(single);
                }

                foreach (string file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    copies[file] = CopyOne(
                        file,
                        OutputFiles.Unique(single, Path.GetFileName(file)),
                        progress);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Only folders this run created are removed; the output folder itself and anything
            // already in it stay.
            List<string> left = [];
            foreach (string destination in copied.Where(Directory.Exists))
            {
                try
                {
                    Directory.Delete(destination, recursive: true);
                }
                catch (Exception removal) when (removal is IOException or UnauthorizedAccessException)
                {
                    left.Add(destination);
                }
            }
            // Folders that resisted deletion travel with the exception so the caller can report
            // them.
            throw new CopyStoppedException(left);
        }

        return copies;
    }

    private static string CopyOne(string from, string to, IProgress<string>? progress)
    {
        progress?.Report($"Copying {Path.GetFileName(from)}");
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Never overwrites: destinations come from UniqueFolder or OutputFiles.Unique, so a clash
        // means something appeared between the check and the copy, and it throws.
        File.Copy(from, to, overwrite: false);
        // A copy off a read-only medium keeps the read-only attribute; clearing it lets links be
        // written into the copy later.
        File.SetAttributes(to, File.GetAttributes(to) & ~FileAttributes.ReadOnly);
        return to;
    }

    private static string UniqueFolder(string parent, string name)
    {
        string candidate = Path.Combine(parent, name);
        int index = 2;
        // A file of the same name blocks the folder too. For "Documents" taken, the next tries are
        // "Documents (2)", "Documents (3)".
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(parent, $"{name} ({index})");
            index++;
        }

        return candidate;
    }

    /// <summary>
    /// The copy stopped before it finished. <see cref="Left"/> names the
    /// partial folders the clean-up could not take away — they are where the
    /// user should look for what is left of the attempt.
    /// </summary>
    public sealed class CopyStoppedException(IReadOnlyList<string> left)
        : OperationCanceledException("The copy was stopped.")
    {
        /// <summary>The partial copies that could not be taken away.</summary>
        public IReadOnlyList<string> Left { get; } = left;
    }
}
