using System.Text.Json;

namespace Quabelio.Engines.Workspace;

/// <summary>
/// What one screen had in hand when it was set aside, written down rather than held in memory so a
/// sitting can end between steps without taking careful work with it (045-DAT).
/// </summary>
public sealed record Draft
{
    /// <summary>The tool whose screen this draft belongs to.</summary>
    public required JobTool Tool { get; init; }

    /// <summary>The time of the last write, used to order the "worked on earlier" listing.</summary>
    public DateTimeOffset Saved { get; init; } = DateTimeOffset.Now;

    /// <summary>A name for the draft, so a listing of what is waiting has something to call it by.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>One line on what the draft holds. Empty is a normal answer for a screen that offers no
    /// summary yet (045-DAT).</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>How many files the draft held.</summary>
    public int FileCount { get; init; }

    /// <summary>The screen's own in-progress state, for a screen whose work goes beyond a tray of
    /// files. Missing from an older draft, which therefore reads back with none (045-DAT).</summary>
    public JsonElement? State { get; init; }
}

/// <summary>
/// Keeps finished-with-for-now drafts, one file per tool, so the next page of work opens the one the
/// last one left (045-DAT's session store route).
/// </summary>
public sealed class DraftStore
{
    private readonly string _current;
    private readonly string _earlier;

    /// <summary>Leaving out <paramref name="root"/> keeps the store under the same folder every other
    /// Quabelio record lives in; giving one is for tests, which would otherwise write into a person's
    /// real folder while checking that writing there works (045-DAT).</summary>
    public DraftStore(string? root = null)
    {
        var folder = root ?? LocalStore.Root;
        _current = Path.Combine(folder, "Drafts");
        _earlier = Path.Combine(_current, "Earlier");
    }

    /// <summary>Replace this tool's draft, stamped now, in its one folder so a second write of the same
    /// tool reads back the latest one.</summary>
    public void Save(Draft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The stamp is replaced here, so whatever Saved the caller set is always overwritten by
        // the time of this write.
        LocalStore.WriteJson(PathOf(_current, draft.Tool), draft with { Saved = DateTimeOffset.Now });
    }

    /// <summary>Remove this tool's draft so a later open with nothing chosen does not reopen work that
    /// was finished; a no-op when none exists, so every way of finishing a page of work may call it
    /// unconditionally (045-DAT).</summary>
    public void Discard(JobTool tool) => Delete(PathOf(_current, tool));

    /// <summary>
    /// Set the current folder's drafts aside under <see cref="Earlier"/>, returning them newest-first,
    /// so whatever a person set down last time is still there when they go looking for it. Setting
    /// them aside rather than leaving them is what keeps a draft drafted today from being confused with
    /// one left two sittings back.
    /// </summary>
    public IReadOnlyList<Draft> SetAsideLeftovers()
    {
        if (Directory.Exists(_current))
        {
            foreach (var file in Directory.EnumerateFiles(_current, "*.json"))
            {
                try
                {
                    // Created inside the loop so the Earlier folder only appears once there is at
                    // least one draft to move there.
                    Directory.CreateDirectory(_earlier);
                    // Overwrite lets a tool's newer leftover replace one left from an older
                    // sitting, keeping one file per tool in Earlier.
                    File.Move(file, Path.Combine(_earlier, Path.GetFileName(file)), overwrite: true);
                }
                catch (IOException)
                {
                    // A draft that cannot be moved stays where it is.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        // Reads the Earlier folder even when nothing was moved, so drafts set aside in past
        // sittings are still listed.
        return Earlier();
    }

    /// <summary>
    /// The earlier-sittings folder's drafts, newest first, one entry per tool the same way the folder
    /// holds one file per tool.
    /// </summary>
    public IReadOnlyList<Draft> Earlier()
    {
        if (!Directory.Exists(_earlier))
        {
            return [];
        }

        var matters = new List<Draft>();
        foreach (var file in Directory.EnumerateFiles(_earlier, "*.json"))
        {
            // A file that reads back as null is left out of the listing without being removed.
            var draft = LocalStore.ReadJson<Draft>(file);
            // A file whose name does not match the tool it records is one the user moved or renamed
            // and is not trusted either way.
            if (draft is not null && Path.GetFileNameWithoutExtension(file) == draft.Tool.ToString())
            {
                matters.Add(draft);
            }
        }
        // Newest first by the stamp inside each file, not by file times, so a draft put back with
        // its original stamp keeps its place.
        return [.. matters.OrderByDescending(draft => draft.Saved)];
    }

    /// <summary>Removes one tool's earlier-sittings draft, the way someone finishes with leftover work
    /// from a sitting long past without it turning up again at startup.</summary>
    public void DiscardEarlier(JobTool tool) => Delete(PathOf(_earlier, tool));

    /// <summary>Writes a draft of its own tool back into the earlier-sittings folder keeping its
    /// original stamp, for the undo that restores a draft a sitting has since replaced.</summary>
    public void PutBackEarlier(Draft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // No new stamp here, unlike Save, so the restored draft sorts where it did before it was
        // replaced.
        LocalStore.WriteJson(PathOf(_earlier, draft.Tool), draft);
    }

    /// <summary>One file per tool, so a tool's new draft replaces its old one whole.</summary>
    private static string PathOf(string folder, JobTool tool) => Path.Combine(folder, tool + ".json");

    /// <summary>
    /// Checks the file is still there each time rather than caching what the first look found, so a
    /// file removed between two calls (two windows, or the person removing one by hand) fails the
    /// second the same gentle way, not with an exception somebody has to see to understand (045-DAT).
    /// Cleanup only: leaving a stale draft behind costs a few bytes and another offer, never somebody's
    /// open (045-INPUT).
    /// </summary>
    private static void Delete(string path)
    {
        try
        {
            // The existence check makes a missing file a no-op; a file that vanishes between check
            // and delete raises an IOException that the catch below absorbs.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A draft that cannot be removed joins those already left behind, which cost a few bytes
            // and a future offer rather than anybody's open (045-INPUT).
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
