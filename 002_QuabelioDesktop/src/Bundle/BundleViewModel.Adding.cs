using System.Collections.ObjectModel;
using Avalonia.Threading;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Desktop.Shell;
using Quabelio.Domain;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>Take a heading off its documents, without taking any of them out. The documents stay, in order, and join the section
    /// above, or the one below when the heading was the first.</summary>
    public void RemoveSection(SectionRow section)
    {
        // A busy bundle, or a section no longer in the list, is left alone. A stale row from the
        // view can therefore do nothing.
        if (_isBusy || !Sections.Contains(section))
        {
            return;
        }

        var at = Sections.IndexOf(section);
        var title = section.Title;
        // The same wording is used by both toasts below, so an untitled section is named the same
        // way whichever path is taken.
        var name = title.Trim().Length > 0 ? $"“{title.Trim()}”" : "the untitled part";

        // With one section there is nowhere for its documents to go, so only the heading can be
        // taken off.
        if (Sections.Count is 1)
        {
            // The only part is never taken out. When it has a title, what is left shows the documents with no bar above them,
            // which is what a bundle with no sections yet shows anyway; taking the title off is the whole of the change.
            if (title.Trim().Length is 0)
            {
                // An untitled lone section already looks like no section at all, so there is
                // nothing to change and no toast.
                return;
            }

            // The documents are not touched here, so the undo only has to put the old title back.
            section.Title = string.Empty;
            Toast.Show(
                $"Took the heading {name} off. Its documents are as they were, with no heading above them.",
                "Undo", () => section.Title = title, Tone.Info);
            return;
        }

        // The order is taken before any document moves, so the undo can restore both the section
        // and where each document was.
        var before = OrderSnapshot();
        // The section above is preferred. When the first section goes, the one below takes its
        // documents instead; index 1 exists because more than one section remains here.
        var into = at > 0 ? Sections[at - 1] : Sections[1];
        foreach (var moved in section.Documents.ToList())
        {
            if (at > 0)
            {
                into.Documents.Add(moved);
            }
            else
            {
                // The removed section still holds every document, so each one's index there is
                // also its place at the top of the section below. For example, A and B joining X
                // and Y give A, B, X, Y, which keeps them ahead of the documents that followed
                // them.
                into.Documents.Insert(section.Documents.IndexOf(moved), moved);
            }
        }
        // The section is removed only after its documents have been copied across. Removing it
        // first would lose their positions.
        Sections.Remove(section);
        Changed();
        Toast.Show(
            $"Removed the heading {name}. Its documents joined {(into.Title.Trim().Length > 0 ? $"“{into.Title.Trim()}”" : "the documents above the sections")}.",
            "Undo", before, Tone.Info);
    }

    /// <summary>Make a section a sub-section of the one above, or a section again. Nothing in the order changes.</summary>
    public void ToggleSubsection(SectionRow section)
    {
        if (_isBusy)
        {
            return;
        }
        var was = section.IsSubsection;
        section.IsSubsection = !was;
        var name = section.Title.Trim().Length > 0 ? $"“{section.Title.Trim()}”" : "The section";
        Toast.Show(was ? name + " is a section again." : name + " is now a sub-section of the one above.",
            "Undo", () => section.IsSubsection = was, Tone.Info);
    }

    public ICommand NewSection => new Act(() => { if (!_isBusy) { Sections.Add(new SectionRow(this, "New section")); Changed(); } });

    /// <summary>Empty the bundle: its sections, documents, notes and findings, with an undo that puts them back. Nothing on disk
    /// is touched.</summary>
    public ICommand Clear => new Act(() =>
    {
        // With nothing in the bundle there is nothing to undo, so no toast is shown.
        if (_isBusy || Sections.Count == 0)
        {
            return;
        }
        var sections = Sections.ToList();
        // Each section's rows are captured now, because the section objects themselves are what
        // the undo puts back.
        var documents = sections.ToDictionary(section => section, section => section.Documents.ToList());
        var selected = _selected;
        var notes = _importNotes.ToList();
        Sections.Clear();
        _importNotes.Clear();
        _findings = [];
        Deselect();
        StatusLine = string.Empty;
        Changed();
        Toast.Show("Cleared " + Words.Plural(documents.Values.Sum(list => list.Count), "document")
            + " from the bundle. Nothing on disk was touched.",
            "Undo", () =>
            {
                foreach (var section in sections)
                {
                    // The section's rows are replaced with the captured list, whatever was done to
                    // that section object after the clear.
                    section.Documents.Clear();
                    foreach (var row in documents[section])
                    {
                        section.Documents.Add(row);
                    }
                    Sections.Add(section);
                }
                _importNotes.AddRange(notes);
                // The earlier selection is restored only if there was one.
                if (selected is not null)
                {
                    Select(selected);
                }
                Changed();
            }, Tone.Info);
    });

    /// <summary>Add documents picked in a file dialog, usually several at once.</summary>
    public ICommand AddFiles => new Act(async () =>
    {
        if (_host is not null && !_isBusy) { AddPaths(await _host.PickDocumentsAsync()); }
    });

    /// <summary>Add a folder, each subfolder becoming a section: the other way to build the same order, for a bundle that already
    /// exists as folders on the disk.</summary>
    public ICommand AddFolder => new Act(async () =>
    {
        if (_host is not null && !_isBusy)
        {
            if (await _host.PickFolderAsync("Add a folder: each subfolder becomes a section") is { Length: > 0 } folder)
            {
                AddFolderPath(folder);
            }
        }
    });

    public ICommand ImportIndex => new Act(async () =>
    {
        if (_host is not null && !_isBusy)
        {
            if (await _host.PickIndexAsync() is { Length: > 0 } csv) { Import(csv); }
        }
    });

    /// <summary>Add whatever is dropped or picked: folders, documents, or a zip whose contents are taken out and added as a section
    /// of their own.</summary>
    public void AddPaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy || paths.Count == 0)
        {
            return;
        }
        var ignored = new List<string>();
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path)) { AddFolderPath(path); }
            else if (File.Exists(path) && BundleZip.IsZip(path)) { AddZip(path); }
            else if (File.Exists(path)) { files.Add(path); }
        }
        if (files.Count > 0)
        {
            // Loose files need a section to land in. An untitled one shows as no section at all.
            if (Sections.Count == 0)
            {
                Sections.Add(new SectionRow(this, String.Empty));
            }
            // Files that are not documents are collected in ignored and reported below rather than
            // added.
            foreach (var item in BundlePlanner.FromFiles(files, ignored))
            {
                // The same file again is added once: two rows for one document would number it twice.
                if (Documents.Any(row =>
                    string.Equals(row.SourcePath, item.SourcePath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The last section every time, which is where a drop of loose files is supposed to arrive: the Add button in the middle
                // of a pile of sections should not scatter what it was asked for across all of them.
                Sections[^1].Documents.Add(NewRow(item));
            }
            // The first file's own place counts toward the default output folder, along with the
            // documents already in the bundle.
            DefaultOutput(files[0]);
        }
        NoteIgnored(ignored);
        AfterAdding();
    }

    /// <summary>The same as AddPaths, for callers that wait on a task.</summary>
    public Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        AddPaths(paths);
        return Task.CompletedTask;
    }

    /// <summary>A zip added on its own: its contents taken out under Quabelio’s own folder and put in as the bundle’s next section,
    /// with a note of what was taken out and of anything that could not be. The zip itself does not become a document and is not
    /// touched.</summary>
    private void AddZip(string zip)
    {
        // Contents are taken out into the tool's own folder. Files that could not be taken out
        // come back in Problems rather than as an exception.
        var send = BundleZip.Expand(zip, LocalStore.Folder("Unzipped"));
        var name = send.Title;
        var been = new List<string>();
        var items = BundlePlanner.FromFiles(send.Files, been);
        // An empty zip adds no section, but still gets a note saying what was found.
        if (items.Count > 0)
        {
            AddPlan(new BundlePlan([new BundleSection(name, items)]));
        }
        _importNotes.Add(new IssueRow(new Flag(Glyph.Check, Tone.Info, "Unzipped"),
            $"{Words.FileName(zip)}: {Words.Plural(send.Files.Count, "file")} taken out"
                + (items.Count > 0 ? $", {Words.Plural(items.Count, "document")} added as the section “{name}”" : string.Empty) + "."
            + (send.MacFiles <= 0 ? string.Empty
                : $" {Words.Plural(send.MacFiles, "file")} of the Mac’s own bookkeeping (__MACOSX) {(send.MacFiles is 1 ? "was" : "were")} not taken out."),
            "The zip itself is untouched. Its files are kept in Quabelio’s own folder while the bundle uses them."));
        foreach (var problem in send.Problems)
        {
            _importNotes.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Not taken out"), problem,
                "It is not in the bundle. Unzip it in Windows and add the file if it is needed."));
        }
        NoteIgnored(been);
        // The drawer is opened when something could not be taken out, and is not closed otherwise.
        if (send.Problems.Count > 0)
        {
            DrawerOpen = true;
        }
        // A zip that gave no files does not set where the bundle is written.
        if (send.Files.Count > 0)
        {
            DefaultOutput(zip);
        }
        AfterAdding();
    }

    public void AddFolderPath(string folder)
    {
        var plan = BundlePlanner.FromFolder(folder);
        AddPlan(plan.Plan);
        NoteIgnored(plan.Ignored);
        // A file name is added under the folder, so the folder is passed the same way a document
        // path would be.
        DefaultOutput(folder.TrimEnd('\\', '/') + @"\x");
        AfterAdding();
    }

    public void Import(string csv)
    {
        // Only read and format failures become a note. Any other exception leaves this method
        // without the AfterAdding below.
        try
        {
            var import = BundleIndexCsv.Read(csv, Words.ParentOf(csv));
            AddPlan(import.Plan);
            _importNotes.Add(new IssueRow(new Flag(Glyph.Check, Tone.Info, "Index read"),
                $"{Words.FileName(csv)}: {Words.Plural(import.Plan.Count, "row")} read, using the columns "
                    + string.Join(", ", import.Columns.Select(pair => pair.Key + " = “" + pair.Value + "”")) + ".",
                "Check the titles and dates below; they are what the bundle’s index will say."));
            foreach (var exception in import.Exceptions)
            {
                _importNotes.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Not matched"), exception,
                    "The row is kept. Choose a placeholder or leave it out, or fix the index and import it again."));
            }
            DefaultOutput(csv);
            // The drawer opens when some rows did not match and closes when all of them did.
            DrawerOpen = import.Exceptions.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _importNotes.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Not read"),
                Words.FileName(csv) + " could not be read as an index: " + FileProblems.Describe(ex), string.Empty));
            DrawerOpen = true;
        }
        AfterAdding();
    }

    private DocumentRow NewRow(BundleItem item)
    {
        var row = new DocumentRow(this, item);
        // A new row takes the current columns at once, so it matches the rows already shown.
        row.SyncFields(Columns);
        return row;
    }

    private void AddPlan(BundlePlan plan)
    {
        // A lone section with no heading and no documents only stands in for an empty bundle; the plan's sections take its place.
        if (Sections is [{ Title: { Length: 0 }, Documents.Count: 0 }])
        {
            Sections.Clear();
        }
        foreach (var section in plan.Sections)
        {
            // Sub-section flags from the plan are kept. Letters are worked out later, in
            // RefreshNow.
            var built = new SectionRow(this, section.Title, section.IsSubsection);
            foreach (var item in section.Items)
            {
                built.Documents.Add(NewRow(item));
            }
            Sections.Add(built);
        }
    }

    private void NoteIgnored(IReadOnlyList<string> ignored)
    {
        string Line(string file) => Words.FileName(file) + " was not added: it is " + (BundlePlanner.WhyIgnored(file) ?? "a file of another kind") + ", not a document.";
        foreach (var file in ignored)
        {
            // Stated in full in the drawer as well as on the status line, which may be too narrow for the whole sentence.
            _importNotes.Add(new IssueRow(new Flag(Glyph.Hidden, Tone.Warn, "Not added"), Line(file),
                "Nothing to do unless it really is a document."));
        }
        if (ignored.Count > 0)
        {
            // With several files, only the first is named, so the line stays short.
            StatusLine = ignored.Count is 1
                ? Line(ignored[0])
                : $"{ignored.Count} files were not added because they are not documents, such as {Words.FileName(ignored[0])}. They are listed under Worth checking first.";
        }
    }

    /// <summary>Where the bundle will be written by default, worked out from the documents’ paths. Set only while no output folder
    /// is set yet; adding more afterwards does not move it.</summary>
    private void DefaultOutput(string firstPath)
    {
        if (_outputFolderPath.Length == 0)
        {
            // The paths of the documents already in the bundle are passed with the new path, so
            // the folder reflects everything added so far.
            SetOutputFolder(BundleOutput.DefaultFolder(Documents.Select(row => row.SourcePath).Append(firstPath)));
        }
    }

    private void AfterAdding()
    {
        // The first document is selected only when nothing is selected yet; an existing selection
        // is never moved.
        if (_selected is null)
        {
            var first = Documents.FirstOrDefault();
            if (first is not null) { Select(first); }
        }
        RefreshNow();
        Changed();
    }

    /// <summary>Called after every change: restarts the settle timer, invalidates the preview and, unless a change is being
    /// applied, reports that the work changed.</summary>
    public void Changed(bool documentsOnly = true)
    {
        // Stopping and then starting restarts the timer, so a burst of changes waits for the last
        // one.
        _settle.Stop();
        _settle.Start();
        Preview.Invalidate();
        // While a change is being applied, the change is not reported again.
        if (!_applying)
        {
            WorkChanged?.Invoke();
        }
    }

    /// <summary>Work out every section’s letter and every row’s tab at once, then rebuild the issues and raise everything that
    /// depends on them. A tab is the first number plus the count of numbered rows above it, so one change can shift all the rows
    /// below it. When earlier numbers are kept, a row that had one keeps it and a row that did not is marked as inserted after the
    /// last kept one.</summary>
    public void RefreshNow()
    {
        // This runs now, so the pending timed refresh is no longer needed.
        _settle.Stop();
        var running = 0;
        var tabNumber = FirstTabNumber;
        var section = 0;
        // The letter of the last top-level section, which a sub-section’s letter is built on, and the sub-sections counted under it.
        var parent = string.Empty;
        var i = 0;
        // The last tab taken from the kept numbering, and how many rows have been inserted after it.
        string? lastKept = null;
        var inserted = 0;
        foreach (var row in Sections)
        {
            // Only sections with a heading get a letter.
            var titled = row.Title.Trim().Length > 0;
            // A sub-section gets a letter only under a titled top-level section, and only if it
            // has a title itself. For example, under B the sub-sections become B.1 and B.2.
            // Otherwise the section is treated as top-level.
            if (row.IsSubsection && parent.Length > 0 && titled)
            {
                row.Letter = $"{parent}.{++i}";
            }
            else
            {
                // An untitled section takes no letter and makes parent empty, so sub-sections
                // after it are lettered as top-level sections.
                row.Letter = titled ? BundleBuilder.SectionLetter(section++) : string.Empty;
                parent = row.Letter;
                i = 0;
            }
            row.RaiseCount();
            row.RaiseCanRemove();
            foreach (var document in row.Documents)
            {
                // A document taken out of the bundle has no place in it to have a number: whatever number it would have run on from
                // belongs to the document that did not go.
                if (document.Decision is DecisionKind.Exclude && document.IsDecided && !document.IsWithdrawn
                    && !document.IsPlaceholder)
                {
                    // A left-out row does not advance running, so the next row takes the number
                    // this one would have had.
                    document.Tab = "–"; continue;
                }
                // Kept numbers are looked up by the document’s identity, so a row keeps the tab it had in the bundle it was taken from.
                if (_keepNumbers is { } kept)
                {
                    if (kept.Tabs.TryGetValue(document.ToItem().IdentityKey, out var kept_))
                    {
                        document.Tab = kept_;
                        lastKept = kept_;
                        // Counting starts again after each kept tab, so inserted rows are numbered
                        // from the nearest kept row above them.
                        inserted = 0;
                    }
                    else
                    {
                        // Before any kept tab is found, rows count from the number just below the
                        // first one. With a first tab of 1 and no prefix, that is "0".
                        document.Tab = BundleBuilder.Inserted(lastKept ?? $"{_tabPrefix}{tabNumber - 1}", ++inserted);
                    }
                }
                else
                {
                    // With a first number of 1 and no kept numbers, the third numbered row gets
                    // "1" plus 2, which is 3.
                    document.Tab = $"{_tabPrefix}{tabNumber + running++}";
                }
            }
        }
        // The issues quote each row's tab, so they are rebuilt only after every tab is set.
        RebuildIssues();
        RaisePicks();
        // These properties all depend on the tabs, letters or issues just worked out, so each is
        // raised here.
        foreach (var name in new[] { nameof(HasDocuments), nameof(IsEmpty), nameof(DocumentCount), nameof(SectionCount), nameof(ReadyCount), nameof(UndecidedCount),
            nameof(PagesText), nameof(JobLine), nameof(BuildLabel), nameof(SelectedNeedsDecision),
            nameof(IssueCount), nameof(NothingToFlag), nameof(IssueCountBackground), nameof(IssueCountForeground), nameof(Checked), nameof(ListLine), nameof(DocumentsSummary),
            nameof(SeparateTree), nameof(SectionsSummary), nameof(IndexSummary), nameof(ShowsGlance), nameof(MoveTargets), nameof(SearchLine) })
        {
            Raise(name);
        }
    }

    public int DocumentCount => Documents.Count();
    /// <summary>Sections that have a heading.</summary>
    public int SectionCount => Sections.Count(section => section.Title.Trim().Length > 0);
    public int ReadyCount => Documents.Count(row => row.Prepared is { IsReady: true });
    public int UndecidedCount => Documents.Count(row => row.NeedsDecision && !row.IsDecided);
    public bool Checked => _prepared is not null;
    public string ListLine => SectionCount > 0
        ? Words.Plural(DocumentCount, "document") + " · " + Words.Plural(SectionCount, "section")
        : Words.Plural(DocumentCount, "document");

    /// <summary>
    /// The total is shown only once every row has either been checked or has an unresolved problem.
    /// A placeholder counts as one page; any other row that is not ready counts as none.
    /// </summary>
    public string PagesText => Documents.ToList() is var rows
        && rows.Count > 0 && !rows.Any(row => row.Prepared is null && row.Unresolved is null)
        ? Words.Plural(rows.Sum(row => row.Prepared is { IsReady: true } prepared ? prepared.Pages
            : (!row.IsPlaceholder && (row.Decision is not DecisionKind.Placeholder || !row.IsDecided) ? 0 : 1)), "page")
          + " of documents, before the cover, index and dividers"
        : string.Empty;
    public string JobLine => HasDocuments
        ? Words.Plural(DocumentCount, "document") + " in " + Words.Plural(Math.Max(1, SectionCount), "section") + " · into " + Words.Shorten(_outputFolderPath)
        : ToolCopy.Header(JobTool.Bundle);
    public string BuildLabel => "Build bundle";

    /// <summary>A line saying what last happened that is worth knowing, such as files that were not added. Cleared when dismissed or
    /// when the bundle is cleared.</summary>
    public string StatusLine
    {
        get => _statusLine;
        private set
        {
            if (Set(ref _statusLine, value))
            {
                Raise(nameof(HasStatus));
                Raise(nameof(ShowsGlance));
            }
        }
    }
    public bool HasStatus => _statusLine.Length > 0;
    public bool ShowsGlance => HasDocuments || HasStatus;
    public ICommand DismissStatus => new Act(() => StatusLine = string.Empty);

    /// <summary>
    /// Info notes are not counted, though NothingToFlag below is false while any issue is listed.
    /// </summary>
    public int IssueCount => Issues.Count(issue => issue.Flag.Tone is Tone.Err or Tone.Warn);
    public bool NothingToFlag => Issues.Count == 0;
    public Avalonia.Media.IBrush IssueCountBackground
        => Palette.Surface(Issues.Any(issue => issue.Flag.Tone is Tone.Err) ? Tone.Err : IssueCount > 0 ? Tone.Warn : Tone.Ok);
    public Avalonia.Media.IBrush IssueCountForeground
        => Palette.Text(Issues.Any(issue => issue.Flag.Tone is Tone.Err) ? Tone.Err : IssueCount > 0 ? Tone.Warn : Tone.Ok);

    public bool DrawerOpen { get => _drawerOpen; private set => Set(ref _drawerOpen, value); }
    public ICommand ToggleDrawer => new Act(() => DrawerOpen = !DrawerOpen);

    private void RebuildIssues()
    {
        var issues = new List<BundleIssue>();

        // The ones to act on first: documents that need a decision before the bundle can be built.
        foreach (var row in Documents.Where(row => row.NeedsDecision && !row.IsDecided))
        {
            issues.Add(new BundleIssue(new Flag(Glyph.Warn, Tone.Err, "Needs a decision"),
                $"Tab {row.Tab}, {row.Title}: {row.Problem}", "Select it and choose a placeholder page or leaving it out, with a reason. The bundle is not built until you do."));
        }

        // Notes and copies found while checking. A copy whose row can still be found is offered with a way to keep both or leave
        // it out; one already marked as not a duplicate is not shown again.
        foreach (var finding in _findings.Where(finding => finding.Rule is "BND-DUPLICATE" or "BND-NEAR-DUPLICATE" or "BND-NOTE"))
        {
            if (finding.Rule is "BND-NOTE")
            {
                issues.Add(new BundleIssue(new Flag(Glyph.Check, Tone.Info, "Note"), finding.Text));
                continue;
            }
            // Finding.Order is 1-based, so it is checked against the current rows before anything
            // is offered.
            var kept = RowAt(finding.Order);
            // A copy already marked as not a duplicate is not shown again.
            if (kept?.NotDuplicate is true)
            {
                continue;
            }
            issues.Add(new BundleIssue(new Flag(Glyph.Link, Tone.Warn,
                finding.Rule is "BND-DUPLICATE" ? "Twice" : "Likely a copy"),
                finding.Text, kept is null ? "If that is not meant, take one of them out."
                : $"Keep both if they are meant to be there, or leave “{kept.Title}” out.")
            {
                KeepBoth = kept is null ? null : new Act(() => KeepBoth(kept)),
                LeaveOut = kept is null ? null : new Act(() => LeaveOut(kept)),
            });
        }

        // Attachments missing from the index, and numbering that could not be kept.
        foreach (var finding in _findings.Where(finding => finding.Rule is "BND-ATTACHMENT-UNLISTED" or "BND-KEEP-NONE"))
        {
            issues.Add(new BundleIssue(new Flag(Glyph.Warn, finding.Severity >= IssueSeverity.Error ? Tone.Err : Tone.Warn,
                finding.Rule is "BND-KEEP-NONE" ? "Numbers" : "Attachments"), finding.Text));
        }

        // Page numbers that would be printed over text.
        foreach (var finding in _findings.Where(finding => finding.Rule is "BND-NUMBER-OVER-TEXT"))
        {
            // Warning severity means the number would cover text. Any other severity is shown only
            // as a covered note.
            var over = finding.Severity == IssueSeverity.Warning;
            issues.Add(new BundleIssue(new Flag(over ? Glyph.Warn : Glyph.Hidden, over ? Tone.Warn : Tone.Info, over ? "Numbers over text" : "Covered"),
                finding.Text, over ? "Under Numbers, turn on the white box or choose another place." : string.Empty));
        }
        // Notes from adding and importing.
        issues.AddRange(_importNotes.Select(note => new BundleIssue(note.Flag, note.Text, note.Fix)));
        // The collection is replaced rather than edited, then raised, so the view picks up the new
        // list in one step.
        Issues = new ObservableCollection<BundleIssue>(issues);
        foreach (var name in new[] { nameof(Issues), nameof(IssueCount), nameof(NothingToFlag), nameof(IssueCountBackground), nameof(IssueCountForeground) })
        {
            Raise(name);
        }
    }

    /// <summary>The row a prepared item came from, if the row at that place is still the same file and attachment as when the
    /// bundle was checked; otherwise null.</summary>
    private DocumentRow? RowAt(int? order)
    {
        // Any position outside the checked items, or no check at all, gives null.
        if (order is not { } position || _prepared is null || position is < 1 || position > _prepared.Items.Count)
        {
            return null;
        }
        var row = Documents.ElementAtOrDefault(position - 1);
        // Both the file and the attachment must match, so a row that moved since the check is
        // never acted on by mistake.
        return row is not null
            && string.Equals(row.SourcePath, _prepared.Items[position - 1].Item.SourcePath, StringComparison.OrdinalIgnoreCase)
            && row.Attachment == _prepared.Items[position - 1].Item.Attachment
            ? row : null;
    }
}
