using System.Text.Json;

namespace Quabelio.Engines.Workspace;

/// <summary>
/// One execution of a job: its outcome, when, and where anything it produced went.
/// </summary>
public sealed record JobRun(DateTimeOffset When, string Outcome, string OutputFolder, bool Succeeded);

/// <summary>
/// A saved flow: which tool ran, the files that flowed through it (in order), the settings the screen
/// returned, and how that run went.
///
/// One shape serves every tool. That is the whole of what makes them feel like one product rather
/// than one product wearing several coats.
///
/// Loaded from a file a later build might have written, so nothing here assumes a field is present:
/// <see cref="Version"/> is checked, and <see cref="State"/> is left opaque until the tool that wrote
/// it is asked for its own type.
/// </summary>
public sealed record Job
{
    /// <summary>What a finished job is saved as, and what opens it from the explorer.</summary>
    public const string Extension = ".sudexjob";

    /// <summary>
    /// What a job was saved as before it had a name of its own.
    /// Nothing is ever written under the old one again.
    /// </summary>
    public const string FormerExtension = ".lwjob";

    public int Version { get; init; } = 1;

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required JobTool Tool { get; init; }

    /// <summary>
    /// The matter this job is grouped under, or <c>null</c> for one in no matter.
    ///
    /// A property of the job rather than a list of jobs, so a list of matters cannot drift out
    /// of step with what is actually saved: there is no matter that refers to a job which has gone,
    /// and no job that says it is in a matter which was deleted.
    /// </summary>
    public string? MatterId { get; init; }

    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;

    public DateTimeOffset Saved { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// What the workspace shows as this job's description: the tool and what went through it.
    /// Kept on the job rather than derived, so the list never has to open a tool choice just to
    /// read out a line of text.
    /// </summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>How many files went through it, shown beside the summary.</summary>
    public int FileCount { get; init; }

    public JobRun? LastRun { get; init; }

    /// <summary>
    /// The options the screen returned when it last ran, as the raw JSON it produced. Absent until the
    /// job has been run at least once, in which case there is nothing to restore.
    /// </summary>
    public JsonElement? State { get; init; }

    /// <summary>
    /// A fresh, unguessable id.
    ///
    /// Twelve hex characters is plenty: jobs are only ever named by id, never searched, and even
    /// thousands of them will not come near a collision. The id, not the name, is what keeps two
    /// saved jobs with the same name from clobbering one another. Matters are keyed by one too.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>The tool state as <typeparamref name="T"/>, or <c>null</c> if there is none.</summary>
    public T? StateAs<T>() where T : class
        => State is { ValueKind: JsonValueKind.Object } element
            ? element.Deserialize<T>(LocalStore.Json)
            : null;

    /// <summary>Stores tool state, serialised with this app's settings.</summary>
    public static JsonElement ToState<T>(T state) => JsonSerializer.SerializeToElement(state, LocalStore.Json);
}

/// <summary>
/// A named group of jobs.
///
/// A matter is a container rather than a second kind of job: opening a job, running it and the
/// review of its results are all unchanged. Grouping is the only thing it adds, which is what
/// keeps a run of files together instead of scattering it across the workspace.
/// </summary>
public sealed record Matter
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Which of the preset accent colours this matter's chip takes, by index. Kept as a number rather
    /// than a colour so one stray value on disk falls back to a preset colour instead of failing to
    /// open anything.
    /// </summary>
    public int Colour { get; init; }

    /// <summary>A court reference or internal code. Optional.</summary>
    public string Reference { get; init; } = string.Empty;

    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;
}

/// <summary>
/// The jobs saved on this machine.
///
/// One file per job rather than one list of them.
///
/// Jobs are small, few and never searched, so this is all the structure they need. A single list file
/// would serialise every save against every other. Per file, two jobs saving at once are writing two
/// files, and each is read back on its own, so a save elsewhere can never overwrite either of them.
/// </summary>
public sealed class JobStore
{
    readonly string _jobs, _matters;

    public JobStore(string? root = null)
    {
        // With no root given the store uses LocalStore.Root; a separate root keeps both jobs and
        // matters apart from it.
        var home = root ?? LocalStore.Root;
        _jobs = Path.Combine(home, "Jobs");
        Directory.CreateDirectory(_jobs);

        _matters = Path.Combine(home, "matters.json");
    }

    /// <summary>Where the saved jobs live, for the empty state's "open a folder" action.</summary>
    public string JobsFolder => _jobs;

    /// <summary>
    /// Guards both the job cache and the matters cache, since each is a plain field that several
    /// threads may touch.
    /// </summary>
    readonly Lock _gate = new();

    // What each job file was when it last parsed, so the workspace is not reading — and
    // deserialising ever more run history into — the very same file on every single append.
    readonly Dictionary<string, (DateTime Since, long Size, Job Job)> _known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every saved job, newest save first.</summary>
    public IReadOnlyList<Job> Jobs()
    {
        var jobs = new List<Job>();
        lock (_gate)
        {
            // A view of the actual files rather than of whatever the cache has accumulated:
            // a job deleted from outside the app has to fall off this list too.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.EnumerateFiles(_jobs, "*" + Job.Extension))
            {
                present.Add(path);

                // Only version 1 jobs are listed; a file written with any other version, or one
                // that fails to parse, is skipped rather than failing the whole list.
                if (Read(path) is { Version: 1 } job) jobs.Add(job);
            }

            // Copied to a list first because the dictionary cannot be changed while its keys are
            // being enumerated.
            foreach (var gone in _known.Keys.Where(path => !present.Contains(path)).ToList())
                _known.Remove(gone);
        }

        // A copy made outside the lock, so the caller never holds a list that a later call could
        // change.
        return new List<Job>(jobs.OrderByDescending(job => job.Saved)).AsReadOnly();
    }

    /// <summary>The saved job with this id, or <c>null</c>.</summary>
    public Job? Find(string id)
    {
        var path = PathOf(id);

        lock (_gate) return Read(path);
    }

    /// <summary>
    /// Saves a job, replacing any earlier save under the same id.
    ///
    /// Returns what was written, with <see cref="Job.Saved"/> set, which is what the workspace
    /// should put in its list rather than the copy it was handed.
    /// </summary>
    public Job Save(Job job)
    {
        ArgumentNullException.ThrowIfNull(job);

        // The stamp goes on a copy; the record the caller passed in keeps its old Saved value.
        var saved = job with { Saved = DateTimeOffset.Now };
        Write(PathOf(job.Id), saved);
        Publish();

        return saved;
    }

    /// <summary>Forgets a job. Deleting one that is not there is not an error.</summary>
    public void Delete(string id)
    {
        var path = PathOf(id);
        // Checked outside the lock, so a file that is already gone returns without raising
        // Changed.
        if (!File.Exists(path)) return;

        lock (_gate)
        {
            File.Delete(path);
            _known.Remove(path);
        }
        Publish();
    }

    Job? Read(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            _known.Remove(path);

            return null;
        }

        // Both the write time and the length must match before the cached job is reused; an
        // outside edit that changes either one forces a fresh parse.
        if (_known.TryGetValue(path, out var cached) && cached.Since == info.LastWriteTimeUtc && cached.Size == info.Length)
            return cached.Job;

        // A file that does not parse yields null and drops its cache entry, so the next read tries
        // to parse it again rather than keep a stale job.
        var job = LocalStore.ReadJson<Job>(path);
        if (job is null)
        {
            _known.Remove(path);
        }
        else
        {
            _known[path] = (info.LastWriteTimeUtc, info.Length, job);
        }

        return job;
    }

    void Write(string path, Job job)
    {
        lock (_gate)
        {
            LocalStore.WriteJson(path, job);

            // Stat'd before the lock is let go: another save to this same job id could otherwise
            // land between the write and the stat and leave the cache stamped with the wrong
            // job's file.
            var info = new FileInfo(path);
            _known[path] = (info.LastWriteTimeUtc, info.Length, job);
        }
    }

    // The same run over again under a fresh id, with nothing of it finished, so a duplicate
    // open can never mean some other job's outputs.
    public Job Duplicate(string id, string name)
    {
        var job = Find(id) ?? throw new InvalidOperationException("That job is no longer saved.");

        // Created is reset and LastRun cleared, but State and MatterId are carried over, so the
        // copy opens with the same settings in the same matter.
        return Save(job with { Id = Job.NewId(), Name = name, Created = DateTimeOffset.Now, LastRun = null });
    }

    string PathOf(string id)
    {
        // Ids are generated here, but they come back off the disk and out of a parsed file, so an
        // id is still keyed into a path and gets the same check any external name would.
        if (id.Length is 0 || id.Any(character => !char.IsLetterOrDigit(character)))
            throw new ArgumentException("Not a job id.", nameof(id));

        return Path.Combine(_jobs, id + Job.Extension);
    }

    public IReadOnlyList<Matter> Matters()
    {
        List<Matter>? found;
        lock (_gate)
        {
            var file = new FileInfo(_matters);
            if (!file.Exists)
            {
                // A missing matters file clears the cache, so a file that reappears later is
                // always read afresh.
                _knownMatters = null;

                return Array.Empty<Matter>();
            }

            // Unchanged since it last parsed. `WriteMatters` drops the cache outright rather than
            // updating it, so the first read after a write is always a real parse.
            if (_knownMatters is { } cached && cached.Since == file.LastWriteTimeUtc && cached.Size == file.Length)
                return cached.Matters;

            found = LocalStore.ReadJson<List<Matter>>(_matters);
            if (found is null)
            {
                _knownMatters = null;

                return Array.Empty<Matter>();
            }

            // Sorted by name in the current culture, ignoring case. The same read-only list is
            // both cached and returned, so callers share it and cannot change it.
            var result = new List<Matter>(found.OrderBy(matter => matter.Name, StringComparer.CurrentCultureIgnoreCase));
            _knownMatters = (file.LastWriteTimeUtc, file.Length, result.AsReadOnly());

            return result.AsReadOnly();
        }
    }

    // What `Matters()` was last built from, so every load is not re-reading and re-sorting the
    // same matters file on its own. A FileInfo stamp rather than just an in-memory flag: a matter
    // added, renamed or removed from outside this process is picked up the same way an on-disk
    // job edit is.
    (DateTime Since, long Size, IReadOnlyList<Matter> Matters)? _knownMatters;

    /// <summary>The colours a matter's chip is drawn in, by the index a <see cref="Matter"/> stores.</summary>
    public const int Colours = 8;

    /// <summary>
    /// Adds a matter, or returns the one already there with this name.
    ///
    /// New name rather than a new record every time, so typing an existing matter takes the record
    /// that is in the workspace instead of quietly making a second, identical one.
    /// </summary>
    public Matter AddMatter(string name, string reference = "")
    {
        var trimmed = name.Trim();
        if (trimmed.Length is 0) throw new ArgumentException("A matter needs a name.", nameof(name));

        // Read, compared and written as three steps without holding the lock across them, so two
        // adds at the same moment can each write their own list.
        var matters = Matters().ToList();

        // Matched on the trimmed name and ignoring case, so "Smith " and "smith" both return the
        // one record.
        if (matters.FirstOrDefault(matter => string.Equals(matter.Name, trimmed, StringComparison.CurrentCultureIgnoreCase))
            is { } existing)
        {
            return existing;
        }

        // The colour is picked before the new matter is added, so it counts only the matters that
        // already exist.
        var added = new Matter { Id = Job.NewId(), Name = trimmed, Reference = reference.Trim(), Colour = NextColour(matters) };
        matters.Add(added);

        WriteMatters(matters);

        return added;
    }

    public void UpdateMatter(Matter matter)
    {
        ArgumentNullException.ThrowIfNull(matter);

        // A matter with an id not yet in the list is simply appended. Only the name is trimmed;
        // Reference is stored as given.
        var matters = Matters().Where(existing => existing.Id != matter.Id).Append(matter with { Name = matter.Name.Trim() }).ToList();
        WriteMatters(matters);
    }

    /// <summary>
    /// Puts a deleted job back under its own id rather than as a copy of the record, so a later edit
    /// to the restored job is the same job being edited and not a second one carrying most of its
    /// history.
    /// </summary>
    public void Restore(Job job)
    {
        ArgumentNullException.ThrowIfNull(job);

        // Written exactly as passed, with its own Saved stamp, unlike Save, which restamps it.
        Write(PathOf(job.Id), job);
        Publish();
    }

    /// <summary>
    /// Puts a deleted matter back, and any of its jobs that were not moved to another matter since.
    ///
    /// A matter already there under the same id or name is used instead: a new record under the same
    /// name would quietly split what was one group in two.
    /// </summary>
    public void RestoreMatter(Matter matter, IReadOnlyList<string> jobIds)
    {
        ArgumentNullException.ThrowIfNull(matter);
        ArgumentNullException.ThrowIfNull(jobIds);

        var matters = Matters();
        // The id is tried first and the trimmed name only after, so a renamed matter still takes
        // back its own jobs.
        var placed = matters.FirstOrDefault(other => other.Id == matter.Id)
                     ?? matters.FirstOrDefault(other => string.Equals(other.Name.Trim(), matter.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));

        if (placed is null)
        {
            var restored = new List<Matter>(matters.Count + 1);
            restored.AddRange(matters);
            restored.Add(matter);
            WriteMatters(restored);

            placed = matter;
        }

        foreach (var id in jobIds)
        {
            // A job that is gone, or that is now in any matter at all, is left where it is; only
            // unsorted jobs are put back.
            if (Find(id) is not { MatterId: null } job) continue;

            // Written straight to the file, so Changed fires once for the whole restore, and not
            // once per job.
            Write(PathOf(id), job with { MatterId = placed.Id });
        }

        Publish();
    }

    /// <summary>
    /// Removes a matter, moving its jobs out into the unsorted group.
    ///
    /// A job is never deleted along with its matter. A matter is a grouping, not a folder of files,
    /// and one delete quietly taking another delete with it is the kind of thing that should not
    /// happen here.
    /// </summary>
    public void DeleteMatter(string id)
    {
        // Every job in the matter is moved out before the matter itself is removed, so no saved
        // job is left pointing at a deleted matter.
        foreach (var job in Jobs().Where(job => job.MatterId == id))
            Write(PathOf(job.Id), job with { MatterId = null });

        // Changed fires only here, once, after all the job files have been rewritten.
        WriteMatters(Matters().Where(matter => matter.Id != id).ToList());
    }

    /// <summary>
    /// The least used colour, so a first run of new matters does not all land on the same chip.
    /// </summary>
    static int NextColour(IReadOnlyList<Matter> matters)
    {
        var counts = new int[Colours];

        // Colour may be any int read from disk, including a negative one; the double modulo folds
        // it into 0..Colours-1, so -3 lands on 5 and 11 on 3 rather than indexing outside counts.
        foreach (var matter in matters) counts[((matter.Colour % Colours) + Colours) % Colours]++;

        // Ties go to the lowest index, so an empty list of matters gives colour 0, and eight
        // matters on 0..7 give 0 again.
        return Array.IndexOf(counts, counts.Min());
    }

    void WriteMatters(List<Matter> matters)
    {
        lock (_gate)
        {
            LocalStore.WriteJson(_matters, matters);
            // The cache is dropped rather than restamped, so the next Matters() call parses the
            // file and sorts it again.
            _knownMatters = null;
        }
        Publish();
    }

    public event Action? Changed;

    /// <summary>
    /// Runs on whichever thread made the change, outside the lock; a handler that calls back into
    /// the store will not deadlock.
    /// </summary>
    void Publish() => Changed?.Invoke();
}
