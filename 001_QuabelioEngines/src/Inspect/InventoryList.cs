namespace Quabelio.Engines.Inspect;

/// <summary>One change applied to the list: the files added to the end and the booked files whose flags we did not have.</summary>
public sealed record InventoryChange(IReadOnlyList<int> Added, IReadOnlyList<int> Changed);

/// <summary>
/// The booked files, booked one at a time as each one comes back, so the window holds the work done so far and the
/// figures above it are what that holds. Built only by arriving and by changing its limits, so it always holds the
/// flags the current limits give: a count cannot say it holds more than it does.
/// </summary>
public sealed class InventoryList
{
    private readonly List<FileFacts> _files = [];
    private readonly Dictionary<string, List<int>> _byHash = new(StringComparer.Ordinal);    // an empty file is not a set
    private readonly List<(string Hash, int First)> _groups = [];                            // by the file each one began at

    public InventoryList(string root, InspectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Root = root;
        Options = options;
    }

    public string Root { get; }

    /// <summary>The limits the shown flags were decided by.</summary>
    public InspectOptions Options { get; private set; }

    /// <summary>The booked files in the order they came back, which is not the order they are shown in.</summary>
    public IReadOnlyList<FileFacts> Files => _files;

    public int Count => _files.Count;

    /// <summary>How many sets the booked files make.</summary>
    public int Duplicates => _groups.Count;

    public int Pages { get; private set; }

    public long Bytes { get; private set; }

    /// <summary>The booked files with something the user would want to know before filing them.</summary>
    public int Flagged { get; private set; }

    public int NoText { get; private set; }

    public int CannotOpen { get; private set; }

    /// <summary>How many are worth cleaning and are documents this build cleans.</summary>
    public int Cleanable { get; private set; }

    /// <summary>How many are PDFs that open but lack text on some or all of their pages.</summary>
    public int Scans { get; private set; }

    /// <summary>Books the files, numbers any set whose second copy that is, and returns what this changed.</summary>
    public InventoryChange Add(IEnumerable<FileFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var added = new List<int>();
        var changed = new HashSet<int>();
        foreach (var raw in facts)
        {
            var index = _files.Count;
            // Any group number the caller brought is dropped, because numbers here come only from
            // where the set sits among the groups.
            var fact = Limited(raw with { DuplicateGroup = 0 });
            _files.Add(fact);
            Tally(fact, +1);
            added.Add(index);
            // A file with no hash is never grouped, so copies of unreadable files are never
            // reported as a set.
            if (fact.Sha256.Length == 0)
            {
                continue;
            }

            if (!_byHash.TryGetValue(fact.Sha256, out var copies))
            {
                _byHash[fact.Sha256] = [index];
                continue;
            }

            copies.Add(index);
            // A set is only counted once its second copy arrives: one copy is not a duplicate, so
            // both copies are numbered at this point.
            if (copies.Count == 2)
            {
                // Groups are kept in the order of each set's first file, so a new set can land
                // before older ones; every group from that place on moves up one and is
                // renumbered.
                var place = Place(copies[0]);
                _groups.Insert(place, (fact.Sha256, copies[0]));
                for (var moved = place; moved < _groups.Count; moved++)
                {
                    Number(moved, changed);    // the rows that were next along are next along still, their numbers are not
                }
            }
            else
            {
                // A third or later copy joins a set already placed, so only that set is numbered,
                // which covers just the new file.
                Number(Place(copies[0]), changed);
            }
        }

        // New files are reported only as added, even when numbering touched them, so the caller
        // never gets one index in both lists.
        changed.ExceptWith(added);
        return new InventoryChange(added, [.. changed.Order()]);
    }

    /// <summary>
    /// Re-decides the limit flags from what was booked before: the pages and sizes are already booked, so nothing
    /// is opened again, and only the files whose flags changed are returned.
    /// </summary>
    public InventoryChange SetOptions(InspectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Options = options;
        var changed = new List<int>();
        for (var at = 0; at < _files.Count; at++)
        {
            var was = _files[at];
            // Only the limit flags are worked out again; the page count and size booked at arrival
            // are used as they are.
            var now = Limited(was);
            if (now.OverSize != was.OverSize || now.OverPages != was.OverPages)
            {
                // Replace takes the old facts off the totals before adding the new ones, so
                // Flagged and the other counts follow the new flags.
                Replace(at, now);
                changed.Add(at);
            }
        }

        return new InventoryChange([], changed);
    }

    /// <summary>The whole book as a finished report, in the order each file was walked.</summary>
    public InventoryReport Report(int found) => new()
    {
        Root = Root,
        Files = _files.ToArray(),
        Duplicates = _groups.Select((group, index) =>
        {
            // Set numbers start at 1 and match the DuplicateGroup on the files, since both come
            // from the place plus one.
            var group_ = index + 1;
            var hash = group.Hash;
            // Each set lists its paths in booking order, because indexes go into the hash list in
            // the order the files arrive.
            var paths = _byHash[group.Hash].Select(at => _files[at].Path);
            return new DuplicateSet(group_, hash, [.. paths]);
        }).ToArray(),
        Options = Options,
        Found = found,
    };

    /// <summary>Whether a booked file is one to list under a filter.</summary>
    public static bool Matches(FileFacts file, InventoryFilter filter)
    {
        ArgumentNullException.ThrowIfNull(file);
        return filter switch
        {
            InventoryFilter.WorthALook => file.Flags.Count > 0,
            InventoryFilter.Duplicates => file.DuplicateGroup > 0,
            InventoryFilter.NoText => file.Searchable is Searchable.Partly or Searchable.No,
            InventoryFilter.Drafting => file.HasDrafting,
            InventoryFilter.CannotOpen => file.Locked || file.Problem is not null,
            InventoryFilter.OverLimit => file.OverSize || file.OverPages,
            _ => true,
        };
    }


    /// <summary>One way of ordering the list, with the booking order as the last word so no two rows ever tie.</summary>
    public static int Compare(FileFacts a, int at, FileFacts b, int bt, InventorySort sort, bool down)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var order = sort switch
        {
            InventorySort.File => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name),
            InventorySort.Type => StringComparer.OrdinalIgnoreCase.Compare(
                Inventory.Kind(a.Kind),
                Inventory.Kind(b.Kind)),
            InventorySort.Pages => (a.Pages ?? -1).CompareTo(b.Pages ?? -1),
            InventorySort.Size => a.Bytes.CompareTo(b.Bytes),
            InventorySort.Modified => (a.Modified ?? DateTimeOffset.MinValue)
                .CompareTo(
                b.Modified ?? DateTimeOffset.MinValue),
            InventorySort.Flags => a.Flags.Count.CompareTo(b.Flags.Count),
            _ => 0,
        };
        // Ties are broken by booking index, which is unique, so two different rows never compare
        // as equal and every sort has one result.
        if (order == 0)
        {
            order = at.CompareTo(bt);
        }

        // The tie break is flipped along with the column, so a descending list is exactly the
        // ascending one in reverse.
        return down ? -order : order;
    }

    private FileFacts Limited(FileFacts file) => file with
    {
        OverSize = Options.SizeLimitMegabytes is { } mb && file.Megabytes > mb,
        OverPages = Options.PageLimit is { } limit && file.Pages > limit,
    };

    /// <summary>Where in the groups a set that began at this file goes: one per set, in the order of the file each one began at.</summary>
    private int Place(int first)
    {
        var low = 0;
        var high = _groups.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            // Finds the first group whose set started at this file or later, which is the insert
            // point for a new set.
            if (_groups[middle].First < first)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>Numbers the files of one set by its place in the groups, noting each file whose number changed.</summary>
    private void Number(int group, HashSet<int> changed)
    {
        var number = group + 1;
        foreach (var at in _byHash[_groups[group].Hash])
        {
            if (_files[at].DuplicateGroup == number)
            {
                continue;
            }

            Replace(at, _files[at] with { DuplicateGroup = number });
            changed.Add(at);
        }
    }

    /// <summary>Swaps a booked file for the flags we have decided now, with the book kept right.</summary>
    private void Replace(int index, FileFacts file)
    {
        Tally(_files[index], -1);
        _files[index] = file;
        Tally(file, +1);
    }

    /// <summary>Adds to or takes from the run: only a PDF's pages are counted, and one whose count is unknown brings none.</summary>
    private void Tally(FileFacts file, int sign)
    {
        // Pages are only counted for PDFs; a PDF whose count is unknown adds 0, so removing it
        // later takes away the same 0.
        Pages += sign * (file.Kind == FileKind.Pdf ? file.Pages ?? 0 : 0);
        Bytes += sign * file.Bytes;
        Flagged += sign * (file.Flags.Count > 0 ? 1 : 0);
        NoText += sign * (file.Searchable is Searchable.Partly or Searchable.No ? 1 : 0);
        CannotOpen += sign * (file.Locked || file.Problem is not null ? 1 : 0);
        // Cleanable also asks the cleaner whether it takes this path, so a file worth cleaning in
        // a format it does not handle is left out.
        Cleanable += sign * (file.WorthCleaning && Clean.WordCleaner.CanClean(file.Path) ? 1 : 0);
        // Scans leaves out PDFs that are locked or failed to open, so it can be lower than NoText.
        Scans += sign * (file.Kind == FileKind.Pdf && file.Problem is null && !file.Locked && file.Searchable is Searchable.Partly or Searchable.No ? 1 : 0);
    }
}
