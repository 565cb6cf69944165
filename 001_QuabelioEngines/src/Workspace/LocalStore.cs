using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabelio.Engines.Workspace;

/// <summary>Where persisted data lives. The single answer to "where do I save user state?":
/// <c>%LOCALAPPDATA%\Quabelio</c>, carrying over any state the app left in the roaming folder from
/// before the upgrade.</summary>
public static class LocalStore
{
    /// <summary>The environment variable that points the store at another folder, read on every call.
    /// The test override, when set, takes precedence over it.</summary>
    public const string OverrideVariable = "QUABELIO_DATA_FOLDER";

    /// <summary>The folder's name under the local appdata root.</summary>
    public const string FolderName = "Quabelio";

    /// <summary>What the app was called before the rename.</summary>
    public const string FormerFolderName = "Litigation Workspace";

    /// <summary>The resolved root per override: the answer is recomputed only when the override
    /// changes, not on every read.</summary>
    private static Resolved? _resolved;

    /// <summary>Created on first use — every caller wants the folder to exist.</summary>
    public static string Root
    {
        get
        {
            // The test override is checked before the environment variable, so a test never picks
            // up a folder set in the process environment.
            var overridden = TestRoot.Value ?? Environment.GetEnvironmentVariable(OverrideVariable);
            // The cache is keyed by the override it was resolved under, so changing the test root
            // or the environment variable re-resolves, while two null overrides still count as a
            // match and reuse the cached root.
            if (_resolved is { } cached && cached.Overridden == overridden)
            {
                return cached.Root;
            }
            // An empty override counts as unset and falls through to the local folder, though the
            // empty string is still what the cache remembers.
            var root = overridden is { Length: > 0 }
                ? overridden
                : Resolve(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            Directory.CreateDirectory(root);
            _resolved = new Resolved(overridden, root);
            return root;
        }
    }

    /// <summary>The stamp left behind in <see cref="Root"/> once carry-over is done. Its presence records
    /// "carry-over already done".</summary>
    public const string CarriedOverName = "carried-over.json";

    /// <summary>The directory the store lives in, carrying state over first if there is any to carry.
    /// Returned at once when its stamp exists; otherwise the stamp is written once carry-over is
    /// complete — so a later launch has nothing left to do.</summary>
    internal static string Resolve(string local, string roaming)
    {
        var root = Path.Combine(local, FolderName);
        if (File.Exists(Path.Combine(root, CarriedOverName)))
        {
            return root;
        }
        // With no roaming path at all there is nothing to carry, so the stamp is written. A
        // roaming path that does not exist returns false instead, which leaves the stamp unwritten
        // and repeats this check on every launch.
        var carry = roaming.Length == 0 || CarryOverFrom(roaming, root);
        // Created only after the carry-over, because CarryOver moves its staging folder into place
        // and needs this destination to be absent.
        Directory.CreateDirectory(root);
        if (carry)
        {
            try
            {
                WriteJson(Path.Combine(root, CarriedOverName), new CarriedOver(DateTimeOffset.Now));
            }
            // Harmless if it fails: the next launch tries the carry-over again, and the fill-in path
            // copies only what is still missing.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return root;
    }

    /// <remarks>True only when everything state-shaped made it across — carried, or already there.
    /// A half-failed take-over means the next launch carries whatever is missing still.</remarks>
    private static bool CarryOverFrom(string roaming, string root)
    {
        if (!Directory.Exists(roaming))
        {
            return false;
        }
        var complete = true;
        foreach (var formerRoot in new[] { Path.Combine(roaming, FolderName), Path.Combine(roaming, FormerFolderName) })
        {
            if (!Directory.Exists(formerRoot))
            {
                continue;
            }
            // The first former folder found is moved across whole, because the root does not exist
            // yet. Every later one only fills in, since the root exists by then, so files under
            // FolderName win over same-named files under FormerFolderName.
            complete &= Directory.Exists(root) ? FillIn(formerRoot, root) : CarryOver(formerRoot, root);
        }
        return complete;
    }

    /// <summary>Copies <paramref name="former"/>'s state into <paramref name="current"/>, unless the
    /// destination already exists. Copied into a sibling and renamed into place, so a failed take-over
    /// leaves nothing that looks carried over.</summary>
    /// <returns>True when the destination exists afterwards.</returns>
    public static bool CarryOver(string former, string current)
    {
        if (!Directory.Exists(former) || Directory.Exists(current))
        {
            return true;
        }
        // The staging folder sits beside the destination, so the final Directory.Move is a rename
        // within one parent rather than a copy.
        var staging = current + ".copying";
        try
        {
            // A staging folder left by an interrupted earlier attempt is removed first, so stale
            // or partial files never end up in the carried set.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            Directory.CreateDirectory(staging);
            foreach (var (file, relative) in Carried(former))
            {
                var target = Path.Combine(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? staging);
                File.Copy(file, target);
            }
            // The move happens only after every file has copied, so the destination either appears
            // complete or does not appear at all.
            Directory.Move(staging, current);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing half-carried: the next launch starts the take-over again from the top.
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
            {
            }
            return false;
        }
    }

    /// <summary>Copies whatever <paramref name="former"/> holds and <paramref name="current"/> lacks, each
    /// file replacing its own missing copy, never a present one.</summary>
    private static bool FillIn(string former, string current)
    {
        var complete = true;
        foreach (var (file, relative) in Carried(former))
        {
            var target = Path.Combine(current, relative);
            if (File.Exists(target))
            {
                continue;
            }
            // Copy to a sibling and rename into place, as CarryOver does, so a failed copy cannot
            // leave a file half-written where it will be read.
            var staging = target + ".copying";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? current);
                // Overwrite is allowed here because a ".copying" file from an earlier failed
                // attempt may still be present.
                File.Copy(file, staging, overwrite: true);
                // No overwrite is passed, since the target was checked as missing above. If
                // something creates it in between, the move fails and is retried on the next
                // launch.
                File.Move(staging, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nothing is lost — the old copy stays — but the stamp waits for the next launch,
                // which retries every file that is still missing here.
                complete = false;
                try
                {
                    File.Delete(staging);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        return complete;
    }

    /// <summary>Every carried file, paired with its path relative to the source root.</summary>
    private static IEnumerable<(string File, string Relative)> Carried(string former) =>
        Directory
            .EnumerateFiles(former, "*", SearchOption.AllDirectories)
            .Select(file => (File: file, Relative: Path.GetRelativePath(former, file)))
            // Never carried: the converted documents and unzipped folders the conversion engines keep
            // beside the cases. They are caches.
            .Where(entry => !NotCarried.Any(cache => entry.Relative.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            // Saved jobs, templates and bundles get their extensions renamed to the new spelling,
            // from .lw[...] to .quabelio[...], paths kept.
            .Select(entry => (entry.File, Renamed(entry.Relative)));

    /// <summary>Top-level cache folders that are never carried over.</summary>
    private static readonly string[] NotCarried = ["Converted documents", "Unzipped"];

    private static string Renamed(string relative)
    {
        // Only the first matching suffix is replaced and the rest of the path stays the same:
        // "Jobs\Case.LWJOB" becomes "Jobs\Case.sudexjob".
        foreach (var (from, to) in new[] { (".lwjob", ".sudexjob"), (".lwtemplate", ".sudextemplate"), (".lwbundle", ".sudexbundle") })
        {
            if (relative.EndsWith(from, StringComparison.OrdinalIgnoreCase))
            {
                return relative[..^from.Length] + to;
            }
        }
        return relative;
    }

    /// <summary>The stamp's contents: when the take-over happened.</summary>
    private sealed record CarriedOver(DateTimeOffset At);

    /// <summary>A resolved root together with the override it was resolved under.</summary>
    private sealed record Resolved(string? Overridden, string Root);

    /// <summary>The named subfolder of the store.</summary>
    public static string Folder(string name)
    {
        var folder = Path.Combine(Root, name);
        // The folder is created on every call, so callers may write into it at once even if it was
        // deleted in the meantime.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Reads a JSON file back into a record; a missing or unreadable file yields null
    /// (always treated as "nothing saved").</summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            // A file that holds the JSON literal null also yields null, the same as a missing
            // file.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Where the test override lives. AsyncLocal, not a process-wide static: the setting set
    /// inside a test flows into everything that test awaits and vanishes when it ends — other tests,
    /// running in parallel, keep their own.</summary>
    internal static readonly AsyncLocal<string?> TestRoot = new();

    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        // Enums are spelled out by name in the files.
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Writes the file atomically (temp file, then move), so it is always either the old
    /// content or the new content — even when the app dies mid-write.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        // GetFullPath lets a bare file name resolve against the current directory. The "."
        // fallback covers a path whose directory part is null, such as a root.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        var saving = path + ".saving";
        // The ".saving" file sits in the same directory as the target, so the move below replaces
        // the target by a rename and never leaves it half-written.
        File.WriteAllText(saving, JsonSerializer.Serialize(value, Json));
        File.Move(saving, path, overwrite: true);
    }
}

/// <summary>The run log (`LocalStore.Folder("Logs")/runs.log`): one block per occurrence of consequence,
/// so there is a trace to consult when something goes wrong ("what just happened?"). Appended, and
/// moved aside to a single ".old" file once it grows past 2 MB. Content is paths and counts, never
/// document text.</summary>
public static class RunLog
{
    private static readonly Lock Gate = new();

    /// <summary>The log's path.</summary>
    public static string Path => System.IO.Path.Combine(LocalStore.Folder("Logs"), "runs.log");

    /// <summary>Appends one run block. Never throws — a log that cannot be written must not take the
    /// operation it records down with it.</summary>
    public static void Write(string tool, string what, IEnumerable<string> lines)
    {
        try
        {
            // Writers in this process are serialised, so two blocks never interleave and only one
            // writer at a time can rotate the file.
            using var _ = Gate.EnterScope();
            var path = Path;
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. It is checked before appending, so
            // the file can pass the limit by one block. Each rotation overwrites the previous
            // ".old", so at most two files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
            {
                File.Move(path, path + ".old", overwrite: true);
            }
            var block = new System.Text.StringBuilder();
            block.Append(FormattableString.Invariant($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {tool}  {what}{Environment.NewLine}"));
            foreach (var line in lines)
            {
                // Line breaks inside a detail are flattened to spaces, so every detail line stays
                // indented. LastRuns depends on this to tell where a block starts.
                block.Append(FormattableString.Invariant($"    {line.ReplaceLineEndings(" ")}{Environment.NewLine}"));
            }
            File.AppendAllText(path, block.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Saved defaults, kept on the machine: what "save these as defaults" writes and what "Load
/// saved defaults" reads back.</summary>
public static class DefaultSettings
{
    /// <summary>Where a tool's defaults are written — one file per tool id under the store's
    /// "Defaults" folder.</summary>
    private static string PathFor(string tool) => System.IO.Path.Combine(LocalStore.Folder("Defaults"), tool + ".json");

    /// <summary>Writes the defaults for a tool (overwriting).</summary>
    public static void Save<T>(string tool, T settings)
    {
        LocalStore.WriteJson(PathFor(tool), settings);
    }

    /// <summary>Reads the saved defaults for a tool, or null if none have been saved (or the file cannot
    /// be read) — the caller shows a clear "no saved defaults" message.</summary>
    public static T? Load<T>(string tool) where T : class => LocalStore.ReadJson<T>(PathFor(tool));

    /// <summary>Whether defaults are saved for a tool.</summary>
    public static bool Exists(string tool) => File.Exists(PathFor(tool));

    /// <summary>Removes a tool's saved defaults, so "Load saved defaults" goes back to behaving as it did
    /// before anything was saved.</summary>
    public static void Forget(string tool)
    {
        if (File.Exists(PathFor(tool)))
        {
            File.Delete(PathFor(tool));
        }
    }

    /// <summary>Every tool's saved defaults as text, by tool name — a backup, so what is cleared can be
    /// put back.</summary>
    public static IReadOnlyDictionary<string, string> Snapshot()
    {
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(LocalStore.Folder("Defaults"), "*.json"))
        {
            // Keys ignore case, so two files whose names differ only in case leave whichever is
            // enumerated last.
            all[System.IO.Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
        }
        return all;
    }

    /// <summary>Writes saved defaults back exactly as <see cref="Snapshot"/> found them.</summary>
    public static void Restore(IReadOnlyDictionary<string, string> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        foreach (var (tool, text) in snapshot)
        {
            // Tools missing from the snapshot are left as they are, not removed, and each text is
            // written exactly as it was read.
            File.WriteAllText(PathFor(tool), text);
        }
    }
}

/// <summary>Throwaway working space for a job, kept under the user's temp folder so it never depends
/// on being able to write beside the installed application.</summary>
/// <remarks>`TryDelete` is for the moment the caller knows the working space is finished with;
/// `SweepOld` is the startup clean-up, for jobs that simply stopped part way.</remarks>
public static class Scratch
{
    /// <summary>The directory everything here lives beneath.</summary>
    public static string Root => Path.Combine(Path.GetTempPath(), LocalStore.FolderName);

    /// <summary>A fresh path for a caller-owned job; nothing is created here. `purpose` starts the
    /// name, followed by a unique id and `extension`.</summary>
    public static string PathFor(string purpose, string extension = "") =>
        Path.Combine(Root, $"{purpose}-{Guid.NewGuid():N}{extension}");

    /// <summary>Removes the workspace at `path` — a directory or a single file; a missing
    /// one is not an error, and neither is one that is still in use, because callers
    /// typically call this from a discard path.</summary>
    public static void TryDelete(string? path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Directory.Exists and File.Exists return false for null, so path is non-null by
                // the time either delete is reached.
                Directory.Delete(path!, recursive: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path!);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Removes every entry under `root` last written more than `olderThan` ago, and
    /// returns how many. An entry that cannot be removed is skipped.</summary>
    public static int SweepOld(TimeSpan olderThan, string? root = null)
    {
        root ??= Root;
        if (!Directory.Exists(root))
        {
            return 0;
        }
        // Both the cutoff and the last-write times are in UTC, so a change of time zone or
        // daylight-saving does not shift what counts as old.
        var cutoff = DateTime.UtcNow - olderThan;
        var removed = 0;
        foreach (var path in Directory.EnumerateFileSystemEntries(root))
        {
            try
            {
                // Each entry has its own try, so one locked entry does not stop the sweep. Only
                // entries actually deleted are counted.
                if (Directory.Exists(path) && Directory.GetLastWriteTimeUtc(path) < cutoff)
                {
                    Directory.Delete(path, recursive: true);
                    removed++;
                }
                else if (File.Exists(path) && File.GetLastWriteTimeUtc(path) < cutoff)
                {
                    File.Delete(path);
                    removed++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }
}

/// <summary>The "Copy details" block: the version, the machine in general terms, the current licence,
/// and the recent tails of the run log and of the unexpected-problems log.</summary>
/// <remarks>Log lines are passed through <see cref="Mask"/> before they go in — this is what leaves the
/// machine when someone emails it.</remarks>
public static partial class SupportDetails
{
    /// <summary>How many of the run log's most recent occurrences the block carries — enough to show
    /// what happened just before the problem, not the whole log.</summary>
    public const int Runs = 40;

    /// <summary>The block itself. <paramref name="extra"/> is for what only the calling dialog knows —
    /// never identifiers and never paths.</summary>
    /// <remarks>Every line ends "\n" on every machine, so the plain text reads with one consistent
    /// spelling.</remarks>
    public static string Make(string version, IEnumerable<(string Label, string Value)> extra)
    {
        ArgumentNullException.ThrowIfNull(extra);
        var text = new System.Text.StringBuilder();
        // "\n" is used instead of Environment.NewLine, so the block reads the same whichever
        // machine produced it.
        void Line(string label, string value) => text.Append(FormattableString.Invariant($"{label}: {value}\n"));
        text.Append("Quabelio support details\n");
        text.Append("No documents, file names or folder names are included.\n\n");
        Line("Quabelio", version);
        Line("Made", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture));
        Line("Windows", System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        Line("Processor", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
        Line(".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        Line("Language", System.Globalization.CultureInfo.CurrentCulture.Name);
        // WorkingSet is in bytes and the division floors: 314,572,800 bytes shows as "300 MB in
        // use".
        Line("Memory", $"{Environment.WorkingSet / (1024 * 1024)} MB in use");
        try
        {
            var licence = Licensing.Licence.Current();
            // A plan is shown when the details carry one. With no details the text reads "none",
            // and with details but no plan it reads "file". Reference and expiry are added only
            // when details exist.
            Line("Licence", $"{licence.State} ({licence.Details?.Plan ?? (licence.Details is null ? "none" : "file")})"
                + (licence.Details is { } state ? $", ref {state.Id}, until {state.Expires:yyyy-MM-dd}" : string.Empty));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Line("Licence", "could not be read");
        }
        foreach (var (label, value) in extra)
        {
            Line(label, value);
        }
        text.Append(FormattableString.Invariant($"\nThe last runs (up to {Runs}):\n"));
        var runs = LastRuns(RunLog.Path, Runs);
        if (runs.Count is 0)
        {
            text.Append("(none yet)\n");
        }
        foreach (var line in runs)
        {
            // A run log line can carry a path or an address, and this block is emailed as-is.
            text.Append(Mask(line)).Append('\n');
        }
        var crashes = CrashLog.Last(5);
        text.Append(FormattableString.Invariant($"\nUnexpected problems (up to {5}):\n"));
        if (crashes.Count is 0)
        {
            text.Append("(none)\n");
        }
        foreach (var line in crashes)
        {
            text.Append(Mask(line)).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>The lines of the last <paramref name="count"/> occurrences a run log holds, oldest first,
    /// reading the rotated ".old" file before the current one. A block starts at a line with no leading
    /// space; its detail lines are indented under it.</summary>
    public static List<string> LastRuns(string path, int count)
    {
        var lines = new List<string>();
        try
        {
            // The log is rotated; a full tail spans both files, oldest first.
            foreach (var source in new[] { path + ".old", path })
            {
                if (File.Exists(source))
                {
                    lines.AddRange(File.ReadAllLines(source));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This single line replaces the whole tail and is masked and printed like any run
            // line.
            return ["(the run log could not be read)"];
        }
        // The cut falls only at a block's first line, so a block's indented lines are never presented
        // without it.
        var starts = lines
            .Select((line, at) => (line, at))
            .Where(pair => pair.line.Length > 0 && !char.IsWhiteSpace(pair.line[0]))
            .Select(pair => pair.at)
            .ToList();
        // With block starts at lines [0, 3, 5, 9] and count 2, output begins at line 5. With count
        // or fewer starts, everything is returned from line 0, including indented lines that come
        // before the first start.
        var from = starts.Count <= count ? 0 : starts[^count];
        return [.. lines.Skip(from)];
    }

    /// <summary>An absolute Windows path (drive or UNC root, not a member name after "→"), up to an
    /// arrow, a colon followed by whitespace, a quote or the end of the line.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:[A-Za-z]:\\|\\\\[^\\\s]+\\)[^→""“”\r\n]*?(?=\s→|:\s|[""“”]|$)")]
    private static partial System.Text.RegularExpressions.Regex PathPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial System.Text.RegularExpressions.Regex EmailPattern();

    /// <summary>A file with a known document extension named in straight or curly quotes. Kept separate
    /// from <see cref="PathPattern"/>, which only matches paths with a root.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[“""']([^“”""'\\/:]+\.(?:pdf|docx?|xlsx?|xlsm|pptx?|msg|eml|jpe?g|png|tiff?|csv|txt|rtf|zip))[”""']", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex QuotedFilePattern();

    /// <summary>One log line with its paths, email addresses and quoted file names replaced by what they
    /// were — a file's type or "a folder" — so the line can be shared.</summary>
    public static string Mask(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // "C:\Cases\Brief.PDF: failed" stops before ": " and becomes "[a .pdf file]: failed". An
        // extension counts only at 2 to 6 characters including its dot, with no space in it.
        var masked = PathPattern().Replace(line, m =>
        {
            // Trailing whitespace the lazy match took is split off before reading the extension
            // and then put back as the tail, so the spacing around the mask is kept.
            var path = m.Value.TrimEnd();
            var extension = Path.GetExtension(path);
            var tail = m.Value[path.Length..];
            // Only an extension shape (". then word characters", not "2025. 09. 21") says the
            // path is a file and not a folder.
            return (extension.Length is > 1 and <= 6 && !extension.Contains(' ', StringComparison.Ordinal)
                       ? "[a " + extension.ToLowerInvariant() + " file]"
                       : "[a folder]")
                   + tail;
        });
        // Email addresses are masked after paths, so an address inside an already-masked path is
        // not replaced a second time.
        masked = EmailPattern().Replace(masked, "[an email address]");
        // A quoted file name is replaced whole, quote marks too, with the same phrase the path mask uses.
        masked = QuotedFilePattern().Replace(masked, m => "“["
            + "a " + Path.GetExtension(m.Groups[1].Value).ToLowerInvariant()
            + " file]”");
        return masked;
    }
}

/// <summary>A window's size and placement, so it can be put back where it was.</summary>
public sealed record WindowSpot(int X, int Y, double Width, double Height, bool Maximised);
