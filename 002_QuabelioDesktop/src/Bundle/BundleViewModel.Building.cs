namespace Quabelio.Desktop.Bundle;

using System.Globalization;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Workspace;

/// <summary>
/// Assembles a bundle: the documents in sequence, checked before anything is written, with an
/// index file and a record of the checks saved beside it.
/// </summary>
public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>Whether work is running.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // IsIdle is raised only when IsBusy actually changes.
        private set { if (Set(ref _isBusy, value)) Raise(nameof(IsIdle)); }
    }

    /// <summary>True when no work is running.</summary>
    public bool IsIdle => !_isBusy;

    /// <summary>What is running next to Stop, in the words the owner waits on.</summary>
    public string BusyLine { get => _busyLine; private set => Set(ref _busyLine, Stops.Line(value)); }

    /// <summary>Whether there is a built bundle to look at instead of the editor.</summary>
    public bool ShowingResults { get => _showingResults; private set { if (Set(ref _showingResults, value)) Raise(nameof(ShowingEditor)); } }

    /// <summary>Its opposite, so the area shown on success is bound without an inverter.</summary>
    public bool ShowingEditor => !_showingResults;

    /// <summary>Checks the documents without building the bundle.</summary>
    public System.Windows.Input.ICommand Check => new Act(async () => await CheckAsync());

    /// <summary>Assemble and check the bundle.</summary>
    public System.Windows.Input.ICommand Build => new Act(async () => await BuildAsync(true));

    /// <summary>The way out once the owner decides not to finish: cancels the work in hand.</summary>
    public System.Windows.Input.ICommand Stop => new Act(() => Stops.Stop(line => BusyLine = line));

    /// <summary>Goes back to the editor to change something and build again.</summary>
    public System.Windows.Input.ICommand Back => new Act(() => ShowingResults = false);

    /// <summary>Opens the folder the bundle was written into.</summary>
    public System.Windows.Input.ICommand OpenFolder => new Act(async () =>
    {
        // An empty path means no folder was chosen, so nothing is opened.
        if (_host is { } host && _outputFolderPath.Length > 0)
            await host.OpenFolderAsync(_outputFolderPath);
    });

    /// <summary>Opens the bundle, to look at what was put together.</summary>
    public System.Windows.Input.ICommand OpenBundle => new Act(async () =>
    {
        if (_host is { } host && _lastOutput is { } output)
            await host.OpenFileAsync(output);
    });

    /// <summary>Opens the folder the separate source PDFs were written into.</summary>
    public System.Windows.Input.ICommand OpenSeparate => new Act(async () =>
    {
        if (_host is { } host && _lastSeparate is { } separate)
            await host.OpenFolderAsync(separate);
    });

    /// <summary>Runs the example on the documents.</summary>
    public System.Windows.Input.ICommand TryExample => new Act(async () => await TryExampleAsync());

    /// <summary>
    /// What building would do right now, without building: the assembly, the placeholders, the
    /// page total and the checks. The same assessment and
    /// preflight as a build, so the count never disagrees with what the build then does.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        if (_isBusy || !HasDocuments)
            return false;

        RefreshNow();
        var plan = Plan();
        var options = Options();
        var rows = Documents.ToList();
        IsBusy = true;
        var stopping = Stops.Begin();
        var done = 0;
        BusyLine = "Checking 1 of " + rows.Count.ToString(CultureInfo.InvariantCulture);
        var progress = new Progress<string>(message =>
        {
            // Capped at the row count because a second preparation pass reports once per document
            // again. Without the cap the line could read "Checking 7 of 4".
            done = Math.Min(rows.Count, done + 1);
            // Each progress message is expected to start with the ten-character "Preparing "
            // prefix, which is cut off here. A shorter message would throw inside the progress
            // callback.
            BusyLine = $"Checking {done.ToString(CultureInfo.InvariantCulture)} of {rows.Count.ToString(CultureInfo.InvariantCulture)} · {message["Preparing ".Length..]}";
        });
        try
        {
            using var runner = _hostExecutable.Length > 0 && OperatingSystem.IsWindows()
                ? new IsolatedExcelRunner(_hostExecutable, true)
                : null;
            // The earlier preparation is kept to hand to the builder for reuse. The field is
            // cleared first so a check that throws leaves no stale preparation behind.
            var before = _prepared;
            _prepared = null;
            var ocr = options.MakeSearchable && OperatingSystem.IsWindows()
                ? WindowsOcrEngine.FindHelper() is { } helper ? new WindowsOcrEngine(helper) : null
                : null;
            var builder = new BundleBuilder(runner) { Ocr = ocr, Cache = ConvertedBefore };
            _prepared = await builder.PrepareAsync(plan, options, progress, stopping, before);
            // Rows and prepared items are matched by position, so Items must come back in the same
            // order and count as the rows the plan was made from.
            for (var index = 0; index < rows.Count; index++)
                rows[index].Prepared = _prepared.Items[index];

            // Listing known attachments can add rows, so the plan and rows are rebuilt and
            // prepared again. The first preparation is passed back so documents already converted
            // are reused rather than redone.
            if (!stopping.IsCancellationRequested && ListKnownAttachments())
            {
                RefreshNow();
                plan = Plan();
                rows = Documents.ToList();
                _prepared = await builder.PrepareAsync(plan, options, progress, stopping, _prepared);
                for (var index = 0; index < rows.Count; index++)
                    rows[index].Prepared = _prepared.Items[index];
            }

            // Preflight runs on the final preparation with decisions read from the same row list.
            // Keys then line up with the positions the builder used.
            var result = BundleBuilder.Preflight(
                _prepared,
                Decisions(rows),
                options);
            _findings = result.Findings;
            // Only findings of Error severity or worse go into the list BuildAsync shows when the
            // check fails. Warnings stay among the findings.
            _blocking = [.. result.Findings.Where(finding => finding.Severity >= Quabelio.Domain.IssueSeverity.Error).Select(finding => finding.Text)];
            StatusLine = result.CanBuild
                ? $"Checked: {Words.Plural(result.Included, "document")} ready, {result.DocumentPages.ToString(CultureInfo.InvariantCulture)} pages of documents."
                : Words.Plural(UndecidedCount, "document")
                    + " cannot go in as " + (UndecidedCount == 1 ? "it is" : "they are")
                    + ". Each needs a decision before the bundle is built.";

            return result.CanBuild;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusLine = "Checking stopped unexpectedly: " + FileProblems.Describe(exception);
            _blocking = ["Checking the documents stopped unexpectedly: " + FileProblems.Describe(exception)];
            return false;
        }
        finally
        {
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
            RefreshNow();
            Changed(true);
            // This runs after a failure as well, so the drawer opens on the first undecided
            // document however the check ended.
            if (UndecidedCount > 0)
            {
                DrawerOpen = true;
                var unresolved = Documents.FirstOrDefault(row => row.NeedsDecision && !row.IsDecided);
                if (unresolved is not null)
                    Select(unresolved);
            }
        }
    }

    /// <summary>
    /// Checks the documents, then assembles the bundle in the chosen folder and shows the result.
    /// Anything that stops the build is listed in the blocked popup instead.
    /// </summary>
    public async Task BuildAsync(bool gate = true)
    {
        // When the gate holds the build back, it is given a callback that starts the build again.
        // That restart still passes through the gate.
        if (gate && !LicenceGate.Allows(Toast, () => Failures.Forget(BuildAsync(true), null)))
            return;
        if (_isBusy || !HasDocuments)
            return;

        // Settings problems are all gathered and shown together before any check runs. Nothing is
        // prepared while the folder or a number is unusable.
        var problems = new List<string>();
        if (_outputFolderPath.Length == 0)
            problems.Add("No folder is chosen for the bundle. Choose one under Export.");
        if (StartIsBad)
            problems.Add("“" + _start + "” is not a page number to start from. Type a whole number, such as 1.");
        if (FirstTabIsBad)
            problems.Add("“" + _firstTab + "” is not a tab number to start from. Type a whole number, such as 1.");
        if (_volumes && VolumePagesBad)
            problems.Add("“" + _volumePages + "” is not a page limit for volumes. Type a whole number of at least 20, or turn volumes off.");
        if (problems.Count > 0)
        {
            ShowBlockedPopup(problems);
            return;
        }

        // The full check runs again right before building, so the preparation and decisions used
        // below reflect the documents as they are now, not an earlier check.
        if (!await CheckAsync())
        {
            ShowBlockedPopup(_blocking.Count > 0
                ? _blocking
                : ["The documents could not all be checked. See Worth checking first."]);
            return;
        }

        var rows = Documents.ToList();
        var decisions = Decisions(rows);
        var options = Options();
        // Captured on the UI thread before the work moves to the background. A later check
        // replacing the field cannot change what is assembled.
        var prepared = _prepared;
        // A blank or all-space name falls back to "Bundle".
        var name = FileName.Trim().Length > 0 ? FileName.Trim() : "Bundle";
        IsBusy = true;
        BusyLine = "Putting the bundle together and checking it";
        var token = Stops.Begin();
        try
        {
            // The documents are already prepared, so assembly is given no office runner. The token
            // is passed both to the task and to Assemble so Stop can cancel either.
            ShowResults(await Task.Run(
                () => new BundleBuilder((IOfficeRunner?)null).Assemble(prepared, decisions, options, _outputFolderPath, name, token),
                token));
        }
        catch (OperationCanceledException)
        {
            StatusLine = "Stopped. Nothing was saved: the half-made bundle was removed.";
            Toast.Show(StatusLine, null, null, Tone.Warn, 6);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusLine = "The bundle could not be built: " + FileProblems.Describe(exception);
            ShowBlockedPopup(
            [
                "The bundle could not be built: " + FileProblems.Describe(exception),
                "Nothing was given a final name. Anything half-written was removed or marked as failed."
            ]);
        }
        finally
        {
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>Whether the popup listing what blocks the build is open.</summary>
    public bool ShowBlocked { get => _showBlocked; private set => Set(ref _showBlocked, value); }

    /// <summary>The heading of the blocked popup, with the number of things that need the owner.</summary>
    public string BlockedTitle => BlockedLines.Count == 1
        ? "The bundle cannot be built yet"
        : $"The bundle cannot be built yet: {BlockedLines.Count} things need you";

    /// <summary>Whether a document still waits on a decision, so the popup can go to it.</summary>
    public bool BlockedHasDocument => Documents.Any(row => row.NeedsDecision && !row.IsDecided);

    /// <summary>Closes the blocked popup.</summary>
    public System.Windows.Input.ICommand CloseBlocked => new Act(() => ShowBlocked = false);

    /// <summary>Closes the blocked popup and selects the first document that waits on a decision.</summary>
    public System.Windows.Input.ICommand ShowFirstBlocked => new Act(() =>
    {
        ShowBlocked = false;
        var unresolved = Documents.FirstOrDefault(row => row.NeedsDecision && !row.IsDecided);
        if (unresolved is not null)
            Select(unresolved);
    });

    private void ShowBlockedPopup(IEnumerable<string> lines)
    {
        BlockedLines.Clear();
        // At most 12 lines are shown, so a long list of problems cannot outgrow the popup. The
        // title still counts only the lines kept.
        foreach (var line in lines.Take(12))
            BlockedLines.Add(line);
        // The title and the go-to-document flag are computed properties, so they must be raised
        // after the lines change.
        Raise(nameof(BlockedTitle));
        Raise(nameof(BlockedHasDocument));
        ShowBlocked = true;
    }

    /// <summary>The owner's decisions on the documents, keyed by their position counted from one.</summary>
    private static Dictionary<int, ItemDecision> Decisions(IReadOnlyList<DocumentRow> rows)
    {
        var decisions = new Dictionary<int, ItemDecision>();
        for (var index = 0; index < rows.Count; index++)
        {
            var decision = rows[index].ToDecision();
            if (decision is not null)
                decisions[index + 1] = decision;
        }

        return decisions;
    }

    /// <summary>
    /// Whether there is anything to show, as opposed to a green bar over an empty list.
    /// </summary>
    public bool HasResultRows => ResultRows.Count > 0;

    /// <summary>Whether the bundle was written. The heading and the colour of the bar follow this.</summary>
    public bool Succeeded { get; private set; }

    /// <summary>Whether any source documents were copied out beside the bundle.</summary>
    public bool HasSeparate => _lastSeparate is not null;

    /// <summary>
    /// Presents the last build: the result screen, what was done and what could not be.
    /// </summary>
    public void ShowResults(BundleResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        ResultRows.Clear();
        CheckLines.Clear();
        _lastOutput = result.OutputPath;
        // Made files are listed only for a valid bundle. A bundle that failed its checks offers no
        // files to open.
        MadeFiles = result.Valid ? result.OutputPaths : [];
        Raise(nameof(MadeFiles));
        _lastSeparate = result.SeparateFolder;
        Succeeded = result.Valid;
        var included = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Included);
        var placeholders = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Placeholder);
        var omitted = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Excluded);
        var withdrawn = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Withdrawn);
        ResultHeadline = !result.Valid
            ? "The bundle was written but failed its own checks, so it was not given its final name."
            : result.OutputPaths.Count <= 1
                ? $"{Words.FileName(result.OutputPath)} is built: {Words.Plural(result.Pages, "page")}, and it passed every check."
                : $"The bundle is built in {result.OutputPaths.Count.ToString(CultureInfo.InvariantCulture)} volumes: {Words.Plural(result.Pages, "page")}, and every volume passed every check.";
        ResultDetail = $"All {Words.Plural(result.Entries.Count, "document")} are accounted for: {included.ToString(CultureInfo.InvariantCulture)} in the bundle"
            + (placeholders > 0 ? ", " + placeholders.ToString(CultureInfo.InvariantCulture) + " as placeholder pages" : string.Empty)
            + (omitted > 0 ? ", " + omitted.ToString(CultureInfo.InvariantCulture) + " left out by you" : string.Empty)
            + (withdrawn > 0 ? ", " + withdrawn.ToString(CultureInfo.InvariantCulture) + " withdrawn" : string.Empty)
            + ". The index file and a record of the checks are saved beside it."
            + (result.OutputPaths.Count > 1
                ? " Volumes: " + string.Join(", ", result.OutputPaths.Select(Words.FileName)) + "."
                : " SHA-256 " + result.Sha256[..16] + "…");

        var separate = result.SeparateFolder;
        SeparateLine = separate is null
            ? string.Empty
            : Words.Plural(result.SeparateFiles, "separate PDF") + " in “" + Words.FileName(separate) + "”"
                + (result.SeparateProblems.Count > 0
                    ? "; " + Words.Plural(result.SeparateProblems.Count, "problem") + ", listed below."
                    : ".")
                + (_linkFiles
                    ? " Open them in Adobe Acrobat Reader to follow the links from the index: Microsoft Edge and web browsers don’t follow links from one PDF to another."
                    : string.Empty);
        foreach (var check in result.Checks)
            CheckLines.Add(new LegendLine("✓  " + check, Palette.Text(Tone.Ok)));
        foreach (var warning in result.Warnings)
            CheckLines.Add(new LegendLine("!  " + warning, Palette.Text(Tone.Warn)));
        foreach (var also in result.IndexFilePaths.Concat(result.ExtraPaths))
            CheckLines.Add(new LegendLine("+  Also written: " + Words.FileName(also), Palette.Text(Tone.Info)));
        foreach (var failure in result.Failures.Concat(result.SeparateProblems))
            CheckLines.Add(new LegendLine("✗  " + failure, Palette.Text(Tone.Err)));

        // Only documents that did not go in plainly get a row. An included document appears only
        // if its source changed during the build.
        foreach (var entry in result.Entries.Where(entry => entry.Disposition != EntryDisposition.Included || !entry.SourceUnchanged))
        {
            var lines = new List<ResultLine>();
            if (entry.Disposition == EntryDisposition.Placeholder)
                lines.Add(new ResultLine("A placeholder page at " + entry.FirstLabel + " says why it is not there: " + entry.Reason, Palette.Text(Tone.Warn)));
            else if (entry.Disposition == EntryDisposition.Excluded)
                lines.Add(new ResultLine("Left out: " + entry.Reason, Secondary));
            if (!entry.SourceUnchanged)
                lines.Add(new ResultLine("The original changed while the bundle was being built.", Palette.Text(Tone.Err)));
            ResultRows.Add(new ResultRow(
                entry.Disposition switch
                {
                    EntryDisposition.Placeholder => "Placeholder",
                    EntryDisposition.Excluded => "Left out",
                    _ => "Changed"
                },
                entry.Disposition == EntryDisposition.Excluded ? Tone.Warn : Tone.Info,
                entry.Tab is null ? entry.Title : "Tab " + entry.Tab + ": " + entry.Title,
                lines));
        }

        // These properties have no setter that raises, so each is raised here once all of them are
        // set.
        foreach (var property in new[] { nameof(ResultHeadline), nameof(ResultDetail), nameof(HasResultRows), nameof(Succeeded), nameof(HasSeparate), nameof(SeparateLine) })
            Raise(property);
        // Shown even when the bundle failed its checks, so the failures can be read.
        ShowingResults = true;
        // The listener is optional. The summary records success only when the bundle passed its
        // checks.
        RunFinished?.Invoke(new(DateTimeOffset.Now, result.Valid
            ? "Built, " + Words.Plural(result.Pages, "page") + (result.OutputPaths.Count > 1 ? $" in {result.OutputPaths.Count} volumes" : string.Empty)
            : "Built, but failed its checks", _outputFolderPath, result.Valid));
    }

    private static readonly IBrush Secondary = new SolidColorBrush(Color.Parse("#667085")).ToImmutable();

    private string CustomKey(params string[] names) =>
        Columns.FirstOrDefault(column => column.IsCustom
            && names.Any(name => string.Equals(column.Label.Trim(), name, StringComparison.OrdinalIgnoreCase)))?.Key!;

    private string Wording(string key, string fallback)
    {
        var label = Columns.FirstOrDefault(column => column.Key == key)?.Label.Trim();
        return label is { Length: > 0 } ? label : fallback;
    }

    private bool Included(string key) => Columns.FirstOrDefault(column => column.Key == key)?.Show ?? false;

    /// <summary>Whether a cover token is among the bottom cover lines.</summary>
    private bool MarksValue(KeyValuePair<string, CoverLineKind> pair) => Lines(_coverBottom).Contains(pair.Key);

    /// <summary>True for the one on show.</summary>
    private bool IsSelected(BundleTemplate template) => template.Name == _pickerSelected;

    /// <summary>The template's item for its own court.</summary>
    private TemplateItem WhenCourt(BundleTemplate template) => Item(template, template.Court);

    /// <summary>The template's item with no court.</summary>
    private TemplateItem WithoutCourt(BundleTemplate template) => Item(template, string.Empty);
}
