using System.IO;
using System.Text.Json;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// An edition's page numbers saved to a file and read back. The file holds
/// the identity of each printed page and the number it carries. It also
/// holds the tabs, the contents of the documents the pages came from, and
/// which of those documents were withdrawn. <see cref="Load"/> is the
/// reverse. It refuses a file that is not a numbering and a file that holds
/// no pages.
/// <para>
/// The labels are the printed numbers themselves, and <see cref="MatchedTo"/>
/// changes none of them, only the documents they are read from.
/// </para>
/// </summary>
public sealed record FrozenNumbering
{
    public string Edition { get; init; } = string.Empty;

    public IReadOnlyList<FrozenPage> Pages { get; init; } = [];

    public IReadOnlyDictionary<string, string> Tabs { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> Contents { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> Withdrawn { get; init; } = [];

    // Indented because the file is a document a person can read and
    // diff. A property missing from a file keeps its empty default.
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Keys written with either separator, in the form the directory helper returns.
    private static string Separated(string key) =>
        key.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

    /// <summary>The longest common directory of the keys' folders. Keys
    /// with no folder are left out, and if none has one the result is
    /// empty.</summary>
    internal static string CommonDirectory(IEnumerable<string> keys)
    {
        List<string> directories = keys.Where(key => key.Contains('/') || key.Contains('\\'))
            .Select(key => Path.GetDirectoryName(key) ?? string.Empty)
            .ToList();

        if (directories.Count == 0)
        {
            return string.Empty;
        }

        string common = directories[0];
        foreach (string directory in directories.Skip(1))
        {
            // Both sides get a separator so that "docs/ab" is not taken as lying inside "docs/a".
            // The common folder is shortened one level at a time until it prefixes every
            // directory. For example, "set/a" and "set/b" give "set", and "x/a" and "y/a" give an
            // empty string.
            while (common.Length > 0 && !(directory + Path.DirectorySeparatorChar).StartsWith(
                common + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                common = Path.GetDirectoryName(common) ?? string.Empty;
            }
        }
        return common;
    }

    /// <summary>
    /// Who a saved numbering means, out of everyone now filed. A document
    /// that the tabs do not already name is matched to a saved one that no
    /// longer has a document of its own. The match is tried first by the
    /// same content, then by the same path under another common folder,
    /// and last by a file name that only one document on each side carries.
    /// When nothing matches, the numbering is returned as it is.
    /// </summary>
    public FrozenNumbering MatchedTo(IReadOnlyList<(string Key, string Content)> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        List<(string Key, string Content)> arrivals = documents
            .Where(document => !Tabs.ContainsKey(document.Key))
            .ToList();
        // When the tabs already name every document, nothing is renamed and the same instance is
        // returned.
        if (arrivals.Count == 0)
        {
            return this;
        }

        var current = documents.Select(document => document.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Only saved keys that no current document carries can be claimed. A key still in use
        // keeps its own document.
        var free = Tabs.Keys
            .Where(key => !current.Contains(key))
            .ToHashSet(StringComparer.Ordinal);
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);

        // Step 1: the same bytes, under a new name.
        var byContent = Contents.GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key, group => group.First().Value,
                StringComparer.OrdinalIgnoreCase);
        // A saved key can be claimed once, and only while no document
        // still carries it.
        string? Claim(string? old) =>
            old is not null && free.Remove(old) ? old : null;

        // The loop runs over a copy because matched documents are removed from arrivals inside it.
        // This leaves the later steps only the documents still unmatched.
        foreach ((string key, string content) in arrivals.ToList())
        {
            // An empty content is never matched, so two empty documents cannot be paired with each
            // other by content alone.
            if (content.Length > 0 && byContent.TryGetValue(content, out string? old)
                && Claim(old) is { } identity)
            {
                renamed[identity] = key;
                arrivals.RemoveAll(document => document.Key == key);
            }
        }

        // Step 2: the same path below the common folder, where that
        // folder has moved.
        string oldRoot = CommonDirectory(Tabs.Keys);
        string newRoot = CommonDirectory(documents.Select(document => document.Key));
        if (oldRoot.Length > 0 && newRoot.Length > 0)
        {
            // The remainder keeps its leading separator. With oldRoot "old/set", the key
            // "old/set/x.pdf" gives "/x.pdf", and the new key "new/set/x.pdf" under newRoot
            // "new/set" gives the same "/x.pdf".
            var byRelativePath = free.Where(key => Separated(key).StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase))
                .GroupBy(key => Separated(key).Substring(oldRoot.Length), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            foreach ((string key, string _) in arrivals.ToList())
            {
                if (Separated(key).StartsWith(newRoot, StringComparison.OrdinalIgnoreCase)
                    && byRelativePath.TryGetValue(Separated(key).Substring(newRoot.Length), out string? old)
                    && Claim(old) is { } identity)
                {
                    renamed[identity] = key;
                    arrivals.RemoveAll(document => document.Key == key);
                }
            }
        }

        // Step 3: the same file name, where only one document on each
        // side carries it.
        var byName = free
            .GroupBy(key => Path.GetFileName(key), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(),
                StringComparer.OrdinalIgnoreCase);
        // A file name carried by two arrivals is skipped here, just as byName drops a name carried
        // by two free keys. This keeps an ambiguous name from being paired with a guess.
        foreach ((string by, string key) in arrivals
            .GroupBy(document => Path.GetFileName(document.Key), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().Key,
                StringComparer.OrdinalIgnoreCase))
        {
            // A key ending in a separator has an empty file name. Such a name is never matched.
            if (by.Length > 0 && byName.TryGetValue(by, out string? old)
                && Claim(old) is { } identity)
            {
                renamed[identity] = key;
            }
        }

        if (renamed.Count == 0)
        {
            return this;
        }

        string Rename(string identity)
        {
            // A page's identity is its document's key behind a tab/ or
            // page/ prefix, with anything inside the document after a
            // further slash.
            foreach ((string key, string value) in renamed)
            {
                foreach (string prefix in new[] { "tab/", "page/" })
                {
                    if (identity == prefix + key)
                    {
                        return prefix + value;
                    }
                    // The trailing slash keeps key "a" from matching the identity "page/ab". For
                    // example, with "a" renamed to "b", "page/a/3" becomes "page/b/3".
                    if (identity.StartsWith(prefix + key + "/", StringComparison.Ordinal))
                    {
                        return prefix + value + identity.Substring(prefix.Length + key.Length);
                    }
                }
            }
            return identity;
        }

        // Labels are untouched. Only keys and identities move, and Contents keeps its content keys
        // while their documents are renamed.
        return this with
        {
            Tabs = Tabs.ToDictionary(pair => renamed.GetValueOrDefault(pair.Key, pair.Key), pair => pair.Value,
                StringComparer.Ordinal),
            Pages = [.. Pages.Select(page => page with { Identity = Rename(page.Identity) })],
            Contents = Contents.ToDictionary(pair => pair.Key, pair => renamed.GetValueOrDefault(pair.Value, pair.Value),
                StringComparer.OrdinalIgnoreCase),
            Withdrawn = [.. Withdrawn.Select(key => renamed.GetValueOrDefault(key, key))],
        };
    }

    /// <summary>Save the numbering for reading back on a later run.</summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>Read a numbering saved earlier, or say why it cannot be:
    /// a file that is not a numbering, or one with no pages in it.</summary>
    public static FrozenNumbering Load(string path)
    {
        try
        {
            FrozenNumbering? numbering = JsonSerializer.Deserialize<FrozenNumbering>(File.ReadAllText(path));
            // A file holding only "null", or one without pages, is refused. It could not number
            // anything, and a later run would silently renumber instead.
            if (numbering is null || numbering.Pages.Count == 0)
            {
                // This exception is not a JsonException, so it passes through the catch below
                // unchanged.
                throw new InvalidDataException(
                    $"{Path.GetFileName(path)} has no page numbers in it.");
            }
            return numbering;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(path)} is not a numbering file saved by Quabelio: {exception.Message}", exception);
        }
    }
}

/// <summary>One page of a numbering: its identity and the printed number it carries.</summary>
public sealed record FrozenPage(string Identity, string Label);
