/*
 * Runs the check and the linking pass for the Link tool, and saves, restores and resets the job.
 * Edits call Changed, which raises the readiness properties and restarts the 250 ms timer; its
 * tick calls RecheckAsync. RecheckAsync copies the settings into locals, scans the document
 * against the source files on a worker thread and, only if no newer check began meanwhile,
 * replaces _all, Notes and the counts. LinkAsync first rechecks from disk, then may copy the
 * documents beside the output, then calls Linker.Link and passes the result to ShowResults.
 * CaptureState and RestoreStateAsync round-trip the fields that Reset clears.
 */
namespace Quabelio.Desktop.Links;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Links;
using Quabelio.Engines.Workspace;

public sealed partial class LinkViewModel
{
    /// <summary>
    /// Called after every edit. Stopping and then starting the timer debounces it: a burst of edits
    /// less than 250 ms apart leads to one recheck, 250 ms after the last edit. JobLine and IsReady
    /// are raised at once, because they depend on the inputs and not on the check.
    /// </summary>
    public void Changed()
    {
        // A job being restored does not count as changed work.
        if (!_restoring)
            WorkChanged?.Invoke();
        Raise(nameof(JobLine));
        Raise(nameof(IsReady));
        Raise(nameof(NotReady));
        _later.Stop();
        _later.Start();
    }

    /// <summary>
    /// Each call takes a new _version. After each await the code compares its own number with
    /// _version, so an older check that finishes late cannot overwrite a newer one. With reread
    /// false the file lists already held on each source are reused. With reread true the folders,
    /// the workbook's sheet names and the stamp log are read from disk again.
    /// </summary>
    async Task RecheckAsync(bool reread)
    {
        var version = ++_version;
        // Not ready means no document, a document problem, or neither sources nor a log.
        // Everything left from an earlier check is dropped here, so the list, notes and counts go
        // empty instead of showing stale results.
        if (!IsReady)
        {
            _check = null;
            _scan = null;
            _all.Clear();
            Notes.Clear();
            RaiseCheck();
            Show();
            return;
        }

        IsChecking = true;
        // The fields are copied to locals before the first await. The whole check then works on
        // one consistent set of inputs, even if the user changes a setting while it runs.
        var document = _document;
        var output = _outputPath;
        var sources = Sources.ToList();
        var subfolders = _subfolders;
        var rule = _idRule;
        var options = Options();
        var workbook = IsWorkbook;
        var log = _log;
        var logRead = _logRead;
        try
        {
            if (reread)
            {
                // The folders are read off the UI thread. Select keeps source order, so
                // read[index] belongs to sources[index], and the loop below writes each list back
                // onto its own source.
                var read = await Task.Run(() => sources.Select(source => Read(source, subfolders)).ToList());
                for (var index = 0; index < sources.Count; index++)
                    sources[index].Files = read[index];
                // A sheet list that cannot be read becomes empty instead of failing the whole
                // check. The same four exception types are caught when SetDocument reads the
                // sheets.
                if (workbook)
                    try { _sheetNames = Linker.SheetNames(document).ToList(); }
                    catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
                    { _sheetNames = []; }
                RaiseSources();
            }
            // These are the files of every source in source order. A file listed by two sources
            // appears twice here, because no Distinct is applied.
            var files = sources.SelectMany(source => source.Files).ToList();
            // The log is read again only on a full recheck that has a log path. The result is
            // stored on the view model only if this check is still the latest. The local logRead
            // is used below either way, and a stale check is discarded later anyway. A log that
            // has become invalid is ignored here, because SetLogAsync already reported it once.
            if (reread && log.Length > 0)
                try
                {
                    logRead = await Task.Run(() => StampLog.Read(log, files));
                    if (version == _version)
                    {
                        _logRead = logRead;
                        RaiseLog();
                    }
                }
                catch (InvalidDataException) { }    // said once, where the log was chosen

            // With no log read, an empty entry list is passed on, so the targets are built from
            // the source files alone.
            var entries = logRead?.Entries ?? [];
            var (scan, anyScan, check, root) = await Task.Run(() =>
            {
                // The document itself and the output path are left out of the targets, compared
                // without case. The document therefore cannot be offered as a link to itself, or
                // to an earlier output copy that sits inside a source folder.
                var targets = LinkTargets.From(files.Where(file => !string.Equals(file, document, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(file, output, StringComparison.OrdinalIgnoreCase)), rule, entries);
                var scan = Linker.Scan(document, targets, options);
                // When a workbook is limited to some sheets or areas, a second scan over all
                // sheets gives anyScan. It fills the per-sheet counts, so sheets outside the
                // current scope still show how much they hold. In every other case the one scan
                // serves both purposes.
                var anyScan = workbook && options.Scope != SheetScope.All ? Linker.Scan(document, targets, options with { Scope = SheetScope.All }) : scan;
                var check = Linker.Check(scan, targets, options);
                // The folder all the files share, to show their paths from.
                var root = Words.CommonFolder([.. files, .. entries.Select(entry => entry.File)]);
                return (scan, anyScan, check, root);
            });
            // A newer check has started since this one began, so this result is thrown away and
            // the newer check owns IsChecking.
            if (version != _version)
                return;

            _scan = scan;
            _check = check;
            _root = root;
            // A problem that the scan reports is shown on the document card through DocumentMeta
            // and HasDocumentProblem.
            if (scan.Problem is { } problem)
            {
                _documentProblem = problem;
                RaiseDocument();
            }
            // Each found Place is split once at its first '!'. Places without a '!' are dropped.
            // The text after the '!' is gathered into a set under the sheet name, and both the
            // keys and the sets ignore case. For example, Costs!B4 and costs!b4 give one key,
            // Costs, holding one entry.
            _foundBySheet = anyScan.Found
                .Select(found => found.Place.Split('!', 2))
                .Where(parts => parts.Length == 2)
                .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => (ISet<string>)group.Select(parts => parts[1]).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            _all.Clear();
            // Each check line is wrapped with the shared root, for showing short paths, and with
            // Choose as the callback used when the user picks one of several files.
            _all.AddRange(check.Lines.Select(line => new LinkLine(line, root, Choose)));
            Notes.Clear();
            foreach (var note in scan.Notes)
                Notes.Add(note);
            RaiseCheck();
            Show();
        }
        finally
        {
            // Only the latest check clears the flag. An older check that ends first leaves it on
            // while the newer one is still running.
            if (version == _version)
                IsChecking = false;
        }
    }

    /// <summary>
    /// Pushes the counts onto the filter chips and raises every property that derives from the
    /// check. The chips are indexed by position in the order the constructor builds Filters: All,
    /// Will link, Choose a file, No file, Files not mentioned.
    /// </summary>
    void RaiseCheck()
    {
        // The All chip counts every line in _all, including files that the document does not
        // mention.
        Filters[0].Count = _all.Count;
        Filters[1].Count = ReadyCount;
        Filters[2].Count = SeveralCount;
        Filters[3].Count = NoFileCount;
        Filters[4].Count = UnusedCount;
        foreach (var name in new[] { nameof(HasCheck), nameof(IdsInDocument), nameof(ReadyCount), nameof(ReadyOfTotal), nameof(SeveralCount), nameof(NoFileCount), nameof(UnusedCount), nameof(LinkCount), nameof(HasSeveral), nameof(HasNoFile), nameof(HasUnused), nameof(CheckState), nameof(Headline), nameof(Subline), nameof(HeadlineTone), nameof(HasNotes), nameof(NotesLine), nameof(LinkLabel), nameof(CanLink), nameof(StyleExample), nameof(SheetChoices), nameof(JobLine) })
            Raise(name);
    }

    /// <summary>
    /// Builds a new options record from the current fields. Sheets, areas and chosen files are
    /// copied into new collections, so a check that holds this snapshot is not affected by later
    /// edits. A Word document is always scanned with SheetScope.All, whatever _scope holds.
    /// </summary>
    public LinkOptions Options() => new()
    {
        Style = _style,
        Scope = IsWorkbook ? _scope : SheetScope.All,
        Sheets = [.. _chosenSheets],
        Areas = [.. _areas],
        HeadersAndFooters = _headers,
        MatchCase = _matchCase,
        PageInLinks = _pageInLinks,
        Chosen = new Dictionary<string, string>(_chosen, StringComparer.OrdinalIgnoreCase),
    };

    /// <summary>
    /// Copies the fields onto the Choice objects the view binds to, then raises the chips and
    /// examples. The option lists are indexed by position in the order the constructor creates
    /// them, so an option added there needs a matching line here.
    /// </summary>
    void RaiseChoices()
    {
        // Exactly one option in each group ends up selected, because each compares against a
        // different enum value.
        StyleOptions[0].IsSelected = _style == LinkStyle.Relative;
        StyleOptions[1].IsSelected = _style == LinkStyle.Absolute;
        PackageSwitch.IsSelected = _package;
        PageInLinksSwitch.IsSelected = _pageInLinks;
        IdRuleOptions[0].IsSelected = _idRule == IdRule.Automatic;
        IdRuleOptions[1].IsSelected = _idRule == IdRule.WholeName;
        IdRuleOptions[2].IsSelected = _idRule == IdRule.FirstWord;
        ScopeOptions[0].IsSelected = _scope == SheetScope.All;
        ScopeOptions[1].IsSelected = _scope == SheetScope.Chosen;
        ScopeOptions[2].IsSelected = _scope == SheetScope.Areas;
        HeadersSwitch.IsSelected = _headers;
        MatchCaseSwitch.IsSelected = _matchCase;
        SubfoldersSwitch.IsSelected = _subfolders;
        foreach (var name in new[] { nameof(StyleChip), nameof(StyleExample), nameof(StyleTip), nameof(MatchingChip), nameof(WhereChip), nameof(ScopeChip), nameof(IdRuleExample), nameof(IsSomeSheets), nameof(IsParts), nameof(AreaItems), nameof(HasAreas), nameof(NoAreas), nameof(SheetChoices) })
            Raise(name);
    }

    /// <summary>
    /// This is the part of the choices that outlives a job: it is saved as defaults and restored by
    /// ApplySettings. Scope, sheets, areas, chosen files and the output path belong to one job and
    /// are captured in CaptureState.
    /// </summary>
    LinkSettings Settings() => new(_style, _headers, _matchCase, _idRule, _subfolders, _package, _pageInLinks);

    public Choice PackageSwitch { get; }
    public Choice PageInLinksSwitch { get; }

    /// <summary>
    /// Writes the fields directly, not through the properties, so nothing here calls Changed.
    /// Callers that treat this as an edit call Changed themselves. The constructor does not, so
    /// loading defaults at start-up triggers no check.
    /// </summary>
    void ApplySettings(LinkSettings settings)
    {
        _style = settings.Style;
        _headers = settings.HeadersAndFooters;
        _matchCase = settings.MatchCase;
        _idRule = settings.IdRule;
        _package = settings.Package;
        _pageInLinks = settings.PageInLinks;
        // Folder sources are read again only when the subfolder setting really changes. Among
        // these settings, it is the only one that alters which files a folder holds.
        if (_subfolders != settings.Subfolders)
        {
            _subfolders = settings.Subfolders;
            foreach (var source in Sources.Where(source => source.IsFolder))
                source.Files = Read(source, _subfolders);
            RaiseSources();
        }
        RaiseChoices();
    }

    /// <summary>
    /// Saves only the Settings subset under the key "link", the same key the constructor and
    /// UseMyDefaults load.
    /// </summary>
    public System.Windows.Input.ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save("link", Settings());
        Toast.Show("These are now your defaults for Link.", tone: Tone.Ok);
    });

    public System.Windows.Input.ICommand UseMyDefaults => new Act(() =>
    {
        // With nothing saved under "link", this falls back to Original, the same settings
        // UseOriginalDefaults applies.
        ApplySettings(DefaultSettings.Load<LinkSettings>("link") ?? Original);
        Changed();
        Toast.Show("Back to your defaults.");
    });

    public System.Windows.Input.ICommand UseOriginalDefaults => new Act(() =>
    {
        ApplySettings(Original);
        Changed();
        Toast.Show("Back to how Link came.");
    });

    /// <summary>
    /// Writes the current check to a workbook, one row for each line in _all, so the filter and the
    /// search do not narrow it. Nothing is exported before a check exists or while there is no
    /// document.
    /// </summary>
    public System.Windows.Input.ICommand ExportCheck => new Act(async () =>
    {
        if (_host is null || _check is null || !HasDocument)
            return;
        var name = Path.GetFileNameWithoutExtension(_document);
        var path = await _host.PickSaveAsync("Save the check as", name + " – link check.xlsx", ".xlsx");
        if (path is null)
            return;
        // A name typed without the extension gets ".xlsx" added before the clash test below, so
        // the test compares the name that will really be written.
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            path += ".xlsx";
        // This refusal keeps the export from replacing the document being linked when the user
        // picks its own name.
        if (string.Equals(Path.GetFullPath(path), _document, StringComparison.OrdinalIgnoreCase))
        {
            Toast.Show("That is the document being linked: choose another name.", tone: Tone.Warn);
            return;
        }

        try
        {
            List<IReadOnlyList<object?>> rows = [new object?[] { "Document ID", "Status", "Where the document mentions it", "Places", "File", "Other files" }];
            foreach (var line in _all)
            {
                // Statuses other than the three named, NotInDocument among them, fall to the last
                // arm.
                var status = line.Status switch
                {
                    IdStatus.Ready => "Will link",
                    IdStatus.SeveralFiles => "Several files — none chosen",
                    IdStatus.NoFile => "No file",
                    _ => "File not mentioned in the document",
                };
                // The File column holds the chosen file, else the only file, else nothing; the
                // Other files column lists every remaining candidate. For example, with a.pdf and
                // b.pdf and no choice, File is empty and Other files shows "a.pdf; b.pdf".
                var file = line.Line.Chosen ?? (line.Files.Count == 1 ? line.Files[0] : string.Empty);
                // At most 20 places are joined, followed by "; …" when there are more. The Places
                // column still gives the full count, for example 35.
                rows.Add(new object?[]
                {
                    line.Id, status, string.Join("; ", line.Places.Take(20)) + (line.Places.Count > 20 ? "; …" : string.Empty), line.Places.Count,
                    file, string.Join("; ", line.Files.Where(other => !string.Equals(other, file, StringComparison.OrdinalIgnoreCase))),
                });
            }
            Directory.CreateDirectory(Scratch.Root);
            var temp = Scratch.PathFor("link-check", ".xlsx");
            // The column widths follow the order of the header row. The workbook is written under
            // Scratch first and then moved over the chosen path, so an existing file there is
            // replaced only after the whole workbook has been written.
            SimpleXlsx.Write(temp, [new XlsxSheet("Link check", [18, 26, 40, 8, 60, 40], rows)]);
            File.Move(temp, path, overwrite: true);
            // The toast carries an action that opens the saved file through the host.
            Toast.Show($"Saved the check as {Words.FileName(path)}.", "Open it", async () => await _host.OpenFileAsync(path), Tone.Ok);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Toast.Show($"The check could not be saved: {FileProblems.Describe(error)}", tone: Tone.Err);
        }
    });

    /// <summary>
    /// True for the whole of LinkAsync. While it is set, CanLink is false, and ChooseLog,
    /// AddPathsAsync and Reset return without doing anything.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value, nameof(IsBusy)))
                return;
            Raise(nameof(IsIdle));
            Raise(nameof(CanLink));
        }
    }
    public bool IsIdle => !_isBusy;

    /// <summary>What is being done just now, while busy.</summary>
    public string BusyLine
    {
        get => _busyLine;
        private set => Set(ref _busyLine, value, nameof(BusyLine));
    }

    /// <summary>The report after a run; Back goes to the editor.</summary>
    public bool ShowingResults
    {
        get => _showingResults;
        private set
        {
            if (!Set(ref _showingResults, value, nameof(ShowingResults)))
                return;
            Raise(nameof(ShowingEditor));
            Raise(nameof(CanLink));
        }
    }
    public bool ShowingEditor => !_showingResults;

    /// <summary>Linking needs at least one link ready.</summary>
    public bool CanLink => !_isBusy && !_showingResults && IsReady && LinkCount > 0;

    /// <summary>
    /// Counts links, not IDs. One ID mentioned in several places gives several links, which is why
    /// Subline shows both numbers.
    /// </summary>
    public string LinkLabel => LinkCount == 0 ? "Add links" : "Add " + Words.Plural(LinkCount, "link");

    /// <summary>
    /// With no document it shows the tool's header; with a document but no sources it asks for the
    /// files the document names.
    /// </summary>
    public string JobLine => HasDocument
        ? HasSources ? DocumentName + " · " + SourcesLine : DocumentName + " · add the documents it names"
        : ToolCopy.Header(JobTool.Link);

    public System.Windows.Input.ICommand Link => new Act(LinkAsync);
    public System.Windows.Input.ICommand Back => new Act(() => ShowingResults = false);

    /// <summary>
    /// The steps run in a fixed order: licence gate, a confirmation if some IDs will stay unlinked,
    /// a full recheck from disk, and then CanLink again, because the recheck may leave nothing to
    /// link. The inputs are then copied, the optional bundle copy runs, and Linker.Link writes the
    /// output on a worker thread.
    /// </summary>
    async Task LinkAsync()
    {
        // LicenceGate.Allows is given a callback that starts LinkAsync again. CanLink is tested
        // only after the gate allows the run.
        if (!LicenceGate.Allows(Toast, () => _ = LinkAsync()) || !CanLink)
            return;
        // Asks only when some IDs will go unlinked and a dialog service is attached; without
        // Dialogs the run goes ahead without asking. " and " joins the two counts only when both
        // are above zero, so with 2 no-file IDs and 0 several-files IDs only the no-file part
        // appears.
        if (SeveralCount + NoFileCount > 0 && Dialogs is not null && !await Dialogs.ConfirmAsync("Link what is ready?",
            $"{Words.Plural(SeveralCount + NoFileCount, "ID")} will be left without a link: {(NoFileCount > 0 ? $"{NoFileCount} with no file" : string.Empty)}{(NoFileCount > 0 && SeveralCount > 0 ? " and " : string.Empty)}{(SeveralCount > 0 ? $"{SeveralCount} with several files and none chosen" : string.Empty)}. They are listed afterwards, and you can link again once they are settled."
            , "Add " + Words.Plural(LinkCount, "link")))
            return;

        // Work from the files as they are now: a document changed since the last pass must not link to what it used to hold.
        await RecheckAsync(reread: true);
        // The recheck may have changed the counts, for example when a file was deleted since the
        // last check, so the run stops if nothing is left to link.
        if (!CanLink)
            return;
        var document = _document;
        // When a file already sits at the output path, OutputFiles.Unique is asked for a name in
        // the same folder. renamed is true when that name differs from the chosen one, and the
        // report then says so.
        var output = File.Exists(_outputPath) ? OutputFiles.Unique(Words.ParentOf(_outputPath), Words.FileName(_outputPath)) : _outputPath;
        var renamed = !string.Equals(output, _outputPath, StringComparison.OrdinalIgnoreCase);
        // Applies the same exclusions as the check, against the output actually used, which is the
        // new name if the output was renamed.
        var files = Sources.SelectMany(source => source.Files)
            .Where(file => !string.Equals(file, document, StringComparison.OrdinalIgnoreCase) && !string.Equals(file, output, StringComparison.OrdinalIgnoreCase)).ToList();
        var rule = _idRule;
        var options = Options();
        var entries = _logRead?.Entries ?? [];

        IsBusy = true;
        BusyLine = $"Adding links to {Words.FileName(document)}…";
        // Begin supplies the token that the Stop command cancels. The token is passed only to
        // LinkPackage.Copy, and End is called after the copy step and again in finally.
        var stopping = _stops.Begin();
        try
        {
            var folder = Words.ParentOf(output);
            // A copy saved inside a documents folder would copy into itself, so the documents are linked where they are instead.
            var insideASource = Sources.Any(source => source.IsFolder
                && (folder + Path.DirectorySeparatorChar).StartsWith(source.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (_package && insideASource)
            {
                Toast.Show("The folder you save into is inside the documents folder, so the documents were linked where they are rather than copied into it.", tone: Tone.Warn);
            }
            else if (_package)
            {
                BusyLine = "Copying the documents beside the linked list…";
                // Files the log names outside the sources are copied too.
                var sources = Sources.Select(source => (source.Path, source.IsFolder, (IReadOnlyList<string>)source.Files.Where(files.Contains).ToList())).ToList();
                // Log files that are not already among the targets are added as one extra
                // non-folder source, whose Path is the first of them. This way the documents a log
                // names are copied too.
                var logged = entries.Select(entry => entry.File).Where(file => !files.Contains(file, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (logged.Count > 0) sources.Add((logged[0], false, logged));
                var copies = await Task.Run(() => LinkPackage.Copy(sources, folder, null, stopping));
                _stops.End();
                // Link to the copies: they are what the links will open.
                files = files.Select(file => copies.GetValueOrDefault(file, file)).ToList();
                entries = entries.Select(entry => entry with { File = copies.GetValueOrDefault(entry.File, entry.File) }).ToList();
                options = options with
                {
                    Chosen = options.Chosen.ToDictionary(pair => pair.Key, pair => copies.GetValueOrDefault(pair.Value, pair.Value), StringComparer.OrdinalIgnoreCase),
                };
                BusyLine = $"Adding links to {Words.FileName(document)}…";
            }
            _stops.End();

            // The targets are built again from the possibly remapped files and entries instead of
            // reusing the check's targets, so the copied paths are the ones written.
            var result = await Task.Run(() => Linker.Link(document, output, LinkTargets.From(files, rule, entries), options));
            ShowResults(result, renamed);
        }
        catch (LinkPackage.CopyStoppedException error) when (error.Left.Count > 0)
        {
            // A stop during copying that could not remove every copy names the first leftover and
            // how many more remain. For example, three leftovers give "delete X and 2 more
            // yourself".
            Toast.Show($"Stopped. Nothing was saved, but some of the documents copied so far could not be taken away: delete {Words.Shorten(error.Left[0])}{(error.Left.Count > 1 ? " and " + (error.Left.Count - 1).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty)} yourself. The original was not changed.", tone: Tone.Warn, seconds: 12);
        }
        // Cancellation is what the buttons are for, not a failure box.
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Reached only when the Stop switch requested the cancellation. A cancellation from
            // anywhere else falls through to the general handler below.
            Toast.Show("Stopped. Nothing was saved, and the documents copied so far were taken away again. The original was not changed.", tone: Tone.Warn, seconds: 8);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every other failure except running out of memory ends here as a toast; nothing is
            // rethrown to the caller.
            Toast.Show($"Linking stopped unexpectedly: {FileProblems.Describe(error).TrimEnd('.')}. The original was not changed.", tone: Tone.Err);
        }
        finally
        {
            // Runs on every exit path, so the stop switch is released and the busy state is always
            // cleared.
            _stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>Stop the run in progress.</summary>
    public System.Windows.Input.ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));
    /// <summary>
    /// Both mirror _stops. The constructor forwards the switch's PropertyChanged events as changes
    /// to these two properties.
    /// </summary>
    public bool IsStopping => _stops.IsStopping;
    public bool CanStop => _stops.CanStop;

    public bool Succeeded { get; private set; }
    public bool HasResultRows => ResultRows.Count > 0;

    public string ResultHeadline { get; private set; } = string.Empty;
    public string ResultDetail { get; private set; } = string.Empty;
    public ObservableCollection<LegendLine> CheckLines { get; } = new();
    public ObservableCollection<ResultRow> ResultRows { get; } = new();
    public ObservableCollection<WrittenRow> Written { get; } = new();
    public string WrittenLine { get; private set; } = string.Empty;

    /// <summary>
    /// Does nothing until a run has produced an output path.
    /// </summary>
    public System.Windows.Input.ICommand OpenLinked => new Act(async () =>
    {
        if (_host is not null && _result?.OutputPath is { } output)
            await _host.OpenFileAsync(output);
    });
    /// <summary>
    /// Opens the folder that holds the output, once one exists.
    /// </summary>
    public System.Windows.Input.ICommand OpenFolder => new Act(async () =>
    {
        if (_host is not null && _result?.OutputPath is { } output)
            await _host.OpenFolderAsync(Words.ParentOf(output));
    });

    /// <summary>The report's headline.</summary>
    public static string ResultHeadlineFor(bool valid, string? outputName, int links) => outputName switch
    {
        null => "No linked copy was made.",
        _ when valid && links > 0 => Words.Plural(links, "link") + " added, in " + outputName,
        _ when valid => outputName + " was saved with no links.",
        _ => "The linked copy failed its checks, so don’t rely on it: " + outputName,
    };

    /// <summary>There is something to show or to open.</summary>
    public bool HasCopy => _result?.OutputPath is not null;

    /// <summary>
    /// Fills the report from the result and the latest check: the check and failure lines, one row
    /// for each ID left unlinked, one row for each scan note, and up to 500 written links. _result
    /// is kept for the open commands and for HasCopy.
    /// </summary>
    void ShowResults(LinkResult result, bool renamed)
    {
        _result = result;
        CheckLines.Clear();
        ResultRows.Clear();
        Written.Clear();
        // Success needs both a valid result and at least one link. A valid copy with no links does
        // not count as success.
        Succeeded = result.Valid && result.Links.Count > 0;

        var outputName = result.OutputPath is null ? null : Words.FileName(result.OutputPath);
        var valid = result.Valid;
        ResultHeadline = ResultHeadlineFor(valid, outputName, result.Links.Count);

        // Made of several parts: where the copy was saved ("beside the original" when the folders
        // match), a renaming note, whether the original changed while it was being read, how the
        // link style behaves, and a page note when any target carries "#page=".
        ResultDetail = result.OutputPath is null
            ? "The original was not changed."
            : $"Saved {(string.Equals(Words.ParentOf(result.OutputPath), Words.ParentOf(_document), StringComparison.OrdinalIgnoreCase) ? "beside the original" : "in " + Words.Shorten(Words.ParentOf(result.OutputPath)))}{(renamed ? " under a new name, because a file already had the one chosen" : string.Empty)}. {(result.OriginalUnchanged ? "The original is unchanged." : "The original changed while it was being read — check it."
                )} Links {(_style == LinkStyle.Relative ? "travel with the files, so keep the copy and the documents together." : "point to the documents where they are now, so leave them there.")}{(result.Links.Any(link => link.Target.Contains("#page=", StringComparison.Ordinal)) ? " A number cited from inside a document opens it at that page in most PDF readers; a few open it at the first page." : string.Empty)}";
        foreach (var check in result.Checks)
            CheckLines.Add(new LegendLine("✓  " + check, Palette.Text(Tone.Ok)));
        foreach (var failure in result.Failures)
            CheckLines.Add(new LegendLine("✗  " + failure, Palette.Text(Tone.Err)));

        // These rows come from _all, the lines of the latest check, not from the result itself.
        foreach (var line in _all.Where(line => line.Status is IdStatus.SeveralFiles or IdStatus.NoFile))
        {
            // A no-file row lists at most four places and then "and more". A several-files row
            // lists every candidate by file name.
            var note = line.Status == IdStatus.NoFile
                ? $"No file is named {line.Id}. Mentioned at {Words.JoinWords([.. line.Places.Take(4)])}{(line.Places.Count > 4 ? " and more" : string.Empty)}."
                : $"{line.Files.Count} files are named {line.Id} and none was chosen: {Words.JoinWords([.. line.Files.Select(Words.FileName)])}.";
            ResultRows.Add(new ResultRow(line.Status == IdStatus.NoFile ? "No file" : "Not chosen", line.Status == IdStatus.NoFile ? Tone.Err : Tone.Warn, line.Id, [new ResultLine(note, Palette.Text(Tone.Info))]));
        }
        // The row title is the note's text before its first ':', then cut again before its first "
        // is ". For example, "Sheet2!C4 is merged: …" gives "Sheet2!C4".
        foreach (var kept in Notes)
            ResultRows.Add(new ResultRow("Left as it was", Tone.Info, kept.Split(':', 2)[0].Split(" is ", 2)[0], [new ResultLine(kept, Palette.Text(Tone.Info))]));

        // Every link (the first 500), where it was written and where it points.
        foreach (var link in result.Links.Take(500))
        {
            // file: targets are resolved against "." and unescaped for display, and only they get
            // a page suffix. Any other target is shown unescaped as it is.
            var web = link.Target.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            var where = Uri.UnescapeDataString(web ? LinkPaths.Resolve(link.Target, ".") : link.Target);
            Written.Add(new WrittenRow(link.Id, link.Place, web && LinkPaths.PageIn(link.Target) is { } page ? where + " (page " + page.ToString(CultureInfo.InvariantCulture) + ")" : where));
        }
        // The count covers all links even when only the first 500 are listed, for example "FIRST
        // 500 OF 812".
        WrittenLine = result.Links.Count <= 500 ? "EVERY LINK · " + result.Links.Count : "EVERY LINK · FIRST 500 OF " + result.Links.Count;

        foreach (var name in new[] { nameof(ResultHeadline), nameof(ResultDetail), nameof(Succeeded), nameof(HasResultRows), nameof(WrittenLine), nameof(HasCopy) })
            Raise(name);
        // Set after every row and property is filled, so the view switches to a complete report.
        ShowingResults = true;
        // The folder remembers that it happened.
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, result.Links.Count == 0 ? "No links added" : "Added " + Words.Plural(result.Links.Count, "link"), result.OutputPath is { } output ? Words.ParentOf(output) : string.Empty, result.Valid));
    }

    public JobTool Kind => JobTool.Link;
    /// <summary>The document, so the saved job takes the document's name.</summary>
    public string SuggestedJobName => HasDocument ? "Links in " + Path.GetFileNameWithoutExtension(_document) : "Links";
    /// <summary>
    /// _fileCount is the number of distinct source files, kept up to date by RaiseSources.
    /// </summary>
    public string JobSummary => HasDocument ? DocumentName + " · " + Words.Plural(_fileCount, "file") : Words.Plural(_fileCount, "file");
    /// <summary>
    /// The document counts as one more file when there is one.
    /// </summary>
    public int JobFileCount => (HasDocument ? 1 : 0) + _fileCount;
    /// <summary>
    /// A log alone counts as work, even with no document and no sources.
    /// </summary>
    public bool HasWork => HasDocument || Sources.Count > 0 || HasLog;
    public event Action? WorkChanged;
    /// <summary>Raised once a run has finished.</summary>
    public event Action<JobRun>? RunFinished;

    // ----- Saving, resuming, clearing: the tool owns its own state -----

    public JsonElement CaptureState()
    {
        // The output path is saved only when the user picked it. Otherwise an empty string is
        // saved, and on restore SetDocument derives the default again.
        var document = _document;
        // Each source keeps its path, its kind and its picked files. A folder's contents are not
        // saved; AddSource lists the folder again on restore.
        var sources = Sources.Select(source => new LinkSourceState(source.Path, source.IsFolder, source.Added)).ToList();
        return Job.ToState(new LinkState(document, sources, Settings(), _scope, [.. _chosenSheets], [.. _areas], new Dictionary<string, string>(_chosen, StringComparer.OrdinalIgnoreCase), _outputChosen ? _outputPath : string.Empty, _log));
    }

    /// <summary>
    /// Reset runs first, so a state that deserializes to null leaves an empty job. Settings go in
    /// first, which may reread folders, then the scope, picks and output. The document comes after
    /// them, so SetDocument keeps a restored output and trims the sheets and areas to the
    /// workbook's real sheets. The sources and the log come last.
    /// </summary>
    public Task RestoreStateAsync(JsonElement state)
    {
        // Uses the same JSON options as the rest of the local store.
        var restored = JsonSerializer.Deserialize<LinkState>(state, LocalStore.Json);
        Reset();
        if (restored is null)
            return Task.CompletedTask;

        // Nothing below is work since: a job opened again does not mark itself dirty (Changed holds the save back too).
        _restoring = true;
        try
        {
            // ApplySettings rereads folder sources only when Subfolders changes. At this point
            // Sources is still empty after Reset, so nothing is read here.
            ApplySettings(restored.Settings);
            _scope = restored.Scope;
            // Lists missing from the saved state arrive as null and are treated as empty.
            _chosenSheets.UnionWith(restored.Sheets ?? []);
            _areas.AddRange(restored.Areas ?? []);
            foreach (var (id, file) in restored.Chosen ?? new Dictionary<string, string>())
                _chosen[id] = file;
            // Restoring a picked output sets _outputChosen before SetDocument runs, which stops
            // SetDocument from replacing it with the default.
            if (restored.OutputPath.Length > 0)
            {
                _outputPath = restored.OutputPath;
                _outputChosen = true;
            }
            if (restored.Document.Length > 0)
            {
                SetDocument(restored.Document);
                // A document that has moved since the job was saved keeps its files; the user names it again.
                if (!File.Exists(restored.Document))
                {
                    // Set after SetDocument, so this message replaces any problem SetDocument
                    // itself reported for the missing file.
                    _documentProblem = "The document is no longer where it was.";
                    RaiseDocument();
                }
            }
            // Each saved source goes through AddSource. That skips a folder that is already listed
            // and reads the files with the restored subfolder setting.
            foreach (var source in restored.Sources ?? [])
                AddSource(source.Path, source.IsFolder, source.Files ?? []);
            // The log is taken from where it was and read again.
            if (restored.StampLog is { Length: > 0 } log)
                if (File.Exists(log))
                    _ = SetLogAsync(log, quiet: true);
                else
                    Toast.Show($"Stamp’s log {Words.FileName(log)} is no longer where it was, so it is not used. Add it again from where it is now.", tone: Tone.Warn);
            // Raised once here for the scope, sheets and areas that were set directly above, not
            // through their properties.
            RaiseChoices();
        }
        finally
        {
            _restoring = false;
        }
        // Starts the first check of the restored job through the debounce timer.
        Changed();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing while a run is in progress. Clears the document, output, picks, log, sources
    /// and check, and closes the picker and the report. The style and matching settings are left as
    /// they are.
    /// </summary>
    public void Reset()
    {
        if (_isBusy)
            return;
        _document = string.Empty;
        _documentProblem = string.Empty;
        _sheetNames = [];
        _outputPath = string.Empty;
        _outputChosen = false;
        _chosen.Clear();
        _chosenSheets.Clear();
        _log = string.Empty;
        _logRead = null;
        RaiseLog();
        _areas.Clear();
        _scope = SheetScope.All;
        Sources.Clear();
        _all.Clear();
        Notes.Clear();
        _check = null;
        _scan = null;
        Picker = null;
        ShowingResults = false;
        RaiseDocument();
        RaiseSources();
        RaiseChoices();
        RaiseCheck();
        Show();
        Changed();
    }
}
