namespace Quabelio.Engines.Links;

/// <summary>
/// The targets of the links and how they are turned back into a path: relative
/// to the output folder — the network next to its copies, so the folder
/// delivered holds the link as it is — or absolute, for the documents that stay
/// outside it.
/// </summary>
public static class LinkPaths
{
    /// <summary>
    /// The target of a link: the file's path relative to the output folder when
    /// the style is <see cref="LinkStyle.Relative"/> and such a path
    /// exists, otherwise an absolute file URI. <paramref name="fellBack"/> is
    /// true when a relative target was asked for but no relative path could be
    /// made, so an absolute one was written instead.
    /// </summary>
    public static string Target(string file, string outputFolder, LinkStyle style, out bool fellBack)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(outputFolder);

        fellBack = false;
        string absolute = Path.GetFullPath(file);
        if (style == LinkStyle.Relative)
        {
            string relative = Path.GetRelativePath(Path.GetFullPath(outputFolder), absolute);
            // GetRelativePath gives back the absolute path when no relative one exists, as across
            // drives, so a rooted result means fall back.
            if (!Path.IsPathRooted(relative))
            {
                // Segments are escaped one by one so the slashes stay separators; "a b/c.pdf"
                // becomes "a%20b/c.pdf".
                return Escape(relative.Replace('\\', '/'));
            }

            fellBack = true;
        }

        return FileUri(absolute);
    }

    /// <summary>
    /// What the file is called in an address: the file scheme, a network host
    /// kept apart, spaces and parentheses escaped like every other character
    /// that needs it.
    /// </summary>
    public static string FileUri(string full)
    {
        ArgumentNullException.ThrowIfNull(full);
        string path = full.Replace('\\', '/');
        if (full.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return "file://" + Escape(path.TrimStart('/'));
        }

        if (full.Length > 1 && full[1] == ':')
        {
            return "file:///" + full[..2] + Escape(path[2..]);
        }

        return "file://" + Escape(path);
    }

    /// <summary>
    /// The address a link gives the file it points to: the plain address for
    /// page 1 or no page, and <c>#page=n</c> otherwise. <see cref="PageIn"/>
    /// reads the fragment and <see cref="Resolve"/> reads the file out again.
    /// </summary>
    public static string AtPage(string target, int? page)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Page 1, zero, negative or null all give the bare target, since opening the file already
        // shows the first page.
        return page is > 1
            ? target + "#page=" + page.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : target;
    }

    /// <summary>
    /// The page a link names in its target: null when there is no readable
    /// fragment.
    /// </summary>
    public static int? PageIn(string target)
    {
        ArgumentNullException.ThrowIfNull(target);
        int index = target.IndexOf("#page=", StringComparison.OrdinalIgnoreCase);
        return index >= 0
            && int.TryParse(
                target[(index + "#page=".Length)..],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int page)
                ? page
                : null;
    }

    /// <summary>
    /// The file a target points to, whatever style it was written as.
    /// </summary>
    public static string Resolve(string target, string outputFolder)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A page anchor is the reader's, not the file's.
        int anchor = target.IndexOf('#', StringComparison.Ordinal);
        if (anchor >= 0)
        {
            target = target[..anchor];
        }

        if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(target, UriKind.Absolute, out Uri? uri))
        {
            return uri.LocalPath;
        }

        // Relative targets were escaped on writing, so they are unescaped before becoming a path.
        string relative = Uri.UnescapeDataString(target)
            .Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(outputFolder, relative));
    }

    private static string Escape(string path)
    {
        return string.Join('/', path.Split('/').Select(
            segment => segment is ".." or "." or "" ? segment : Uri.EscapeDataString(segment)));
    }
}
