/*
 * Drives the spreadsheet-to-PDF screen. Files are added, inspected through an isolated runner into
 * a scratch folder, listed as workbook and sheet rows, arranged by the drawer rules, and then
 * converted into the output folder with a results summary. Every rule change goes through Commit,
 * which clones the current Rules, validates the resulting policy and calls Resolve. Resolve solves
 * each sheet again and rebuilds the tree, issues, options, preview and counts in one pass. Peek
 * works on a separate preview copy that only the selected sheet's sketch reads. Most commands
 * first check the busy flag, the selected sheet and the picked header or footer slot.
 */
using Avalonia;
using Avalonia.Media;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Domain;
using Quabelio.Engines;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace Quabelio.Desktop.Conversion;

/// The Excel tool: spreadsheets are inspected, arranged by the rules in the drawer
/// and converted to PDF.
public sealed class ConversionViewModel : Observable, IJobTool, IToolFiles
{
    // What the drawer is working on. SHOWN while they drag; COMMITTED once.
    private Rules _rules = new();
    /// <summary>
    /// Preview copy of the rules, null when nothing is being previewed. Only ShowSelected reads it,
    /// through Shown. Commit and EndPeek set it back to null.
    /// </summary>
    private Rules? _peek;

    /// <summary>
    /// Sheet row that the per-sheet controls and the preview act on. It is null when the list has
    /// no convertible sheet.
    /// </summary>
    private SheetRow? _selected;
    /// <summary>
    /// Holds one of "all", "adjusted" or "problem". Matches and RebuildTree compare against these
    /// exact strings, and the filter options read it to show which one is selected.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// True when the scope options point at the selected sheet only. It changes which scope option
    /// reads as selected and is not part of the rules.
    /// </summary>
    private bool _scopeOne;
    private bool _drawerOpen = true;
    /// <summary>
    /// _outputFolder is the shortened text for display. _outputFolderPath is the full path the
    /// conversion writes to, and while it is empty CanConvert stays false.
    /// </summary>
    private string _outputFolder = string.Empty;
    private string _outputFolderPath = string.Empty;
    /// <summary>
    /// Header or footer slot that the chips and SlotText write into. While it is null the chips are
    /// disabled and SlotText reads empty.
    /// </summary>
    private SlotRow? _pickedSlot;
    private JobSession? _session;
    /// <summary>
    /// Error row from a run that threw. RebuildIssues lists it first, and the next run clears it.
    /// </summary>
    private IssueRow? _stoppedNote;
    /// <summary>
    /// Issues from inspection, kept per workbook row. RebuildIssues filters them again against the
    /// live rules, and RemoveWorkbook and Clear drop them or restore them together with their rows.
    /// Append adds entries only for books that opened.
    /// </summary>
    private readonly List<(WorkbookRow Book, IReadOnlyList<OperationIssue> Issues)> _engineIssues = [];

    public ConversionViewModel()
    {
        // The stored defaults are loaded before the options are built. Resolve then refreshes
        // every option against those rules; with no workbooks yet it only refreshes the controls.
        _rules = SheetsDefaults.Load();
        BuildOptions();
        Resolve();
    }

    public JobSession? Session
    {
        get => _session;
        set
        {
            var before = _session;
            // The handler moves from the old session to the new one only when Set reports a real
            // change, so the same session is never subscribed twice.
            if (!Set(ref _session, value)) return;
            if (before != null) before.PropertyChanged -= SessionChanged;
            if (value != null) value.PropertyChanged += SessionChanged;
            RefreshOptions();
        }
    }

    private void SessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name stands for every property having changed, so it is treated like a
        // matter-name change. Refreshing the options then re-evaluates the matter-name chip.
        if (e.PropertyName is null or "MatterName") RefreshOptions();
    }

    private string MatterName => _session?.MatterName ?? string.Empty;

    public bool HasOwnDefaults => DefaultSettings.Exists("excel");

    public ICommand SaveDefaults => new Act(() =>
    {
        // Stores the whole current rule set as the saved defaults, then raises HasOwnDefaults so
        // that the choice of using them can appear.
        DefaultSettings.Save("excel", ExcelSettingsRecord.From(_rules));
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These rules are now your defaults for Sheets.", null, null, Tone.Ok, 6);
    });

    private void PutSettings(ExcelSettingsRecord settings, string what)
    {
        // The current rules are snapshotted as a settings record before the new settings are
        // committed, so the toast's Undo commits the snapshot back. Both steps go through Commit,
        // so a record whose policy fails validation changes nothing.
        var before = ExcelSettingsRecord.From(_rules);
        Commit(settings.ApplyTo);
        Toast.Show("Rules put back to " + what + ". Sheets you set by hand keep their settings.",
            "Undo", () => Commit(before.ApplyTo), Tone.Info, 6);
    }

    public ICommand UseMyDefaults => new Act(() =>
        PutSettings(DefaultSettings.Load<ExcelSettingsRecord>("excel") ?? new ExcelSettingsRecord(), "your defaults"));

    public ICommand UseOriginalDefaults => new Act(() =>
        PutSettings(new ExcelSettingsRecord(), "how the program came"));

    // ── job ──

    public JobTool Kind => JobTool.Excel;

    /// <summary>
    /// Example: with Q1.xlsx, Q2.xlsx and Q3.xlsx listed, the name is "Q1 and " followed by
    /// Words.Plural(2, "other spreadsheet").
    /// </summary>
    public string SuggestedJobName => Workbooks.Count switch
    {
        0 => "Spreadsheets",
        1 => Path.GetFileNameWithoutExtension(Workbooks[0].Name),
        _ => Path.GetFileNameWithoutExtension(Workbooks[0].Name) + " and " + Words.Plural(Workbooks.Count - 1, "other spreadsheet")
    };

    /// <summary>
    /// The counts come from included sheets only, so unticked and unconvertible sheets add no
    /// sheets and no pages.
    /// </summary>
    public string JobSummary => $"{Words.Plural(Workbooks.Count, "spreadsheet")} · {Words.Plural(SheetCount, "sheet")} · {Words.Plural(PageCount, "page")}";

    public int JobFileCount => Workbooks.Count;

    public bool HasWork => Workbooks.Count > 0;

    public event Action? WorkChanged;

    /// <summary>
    /// ShowResults raises this with a one-line outcome, the output folder, and whether the run had
    /// no failures and no stops.
    /// </summary>
    public event Action<JobRun>? RunFinished;

    /// The alert layer.
    public ToastModel Toast { get; set; } = new();

    public IDialogs? Dialogs { get; set; }

    public List<WorkbookRow> Workbooks { get; } = [];
    public ObservableCollection<object> Tree { get; } = [];
    public ObservableCollection<IssueRow> Issues { get; } = [];
    /// <summary>
    /// Both brushes start at the Ok tone. RebuildIssues recolours them from the worst issue listed.
    /// </summary>
    public IBrush IssueCountForeground { get; private set; } = Palette.Text(Tone.Ok);
    public IBrush IssueCountBackground { get; private set; } = Palette.Surface(Tone.Ok);

    // ── inspection ──

    private void RebuildIssues()
    {
        // The list is rebuilt from scratch each time, in this order: the stopped note, issues
        // worked out from the live rules for each included sheet, engine issues that the live
        // rules do not cover, hidden sheets, and workbooks that failed to open.
        Issues.Clear();
        if (_stoppedNote is not null) Issues.Add(_stoppedNote);
        foreach (var sheet in Included)
        {
            var where = $"{sheet.Workbook.Name} · {sheet.Name}";
            // Only included sheets whose solution fell below the floor are reported here. The
            // floor is worded by its current kind, for example a percent floor of 60 reads "60%"
            // and a point floor of 6.5 reads "6.5 point".
            if (sheet.Standing == Standing.BelowFloor && sheet.Solved is { } solved)
            {
                var belowFloor = _rules.FloorKind == FloorKind.Percent
                    ? $"{_rules.FloorPercent.ToString("0", Culture)}%"
                    : $"{_rules.FloorPoint.ToString("0.#", Culture)} point";
                Issues.Add(new IssueRow(
                    new Flag(Glyph.Warn, Tone.Err, "Too small to read"),
                    $"{where} — only reaches {Pct(solved.Prediction.EffectiveScale)}, smaller than your smallest size of {belowFloor}.",
                    _rules.WhenItCannotFit == ShortfallFallback.ConvertAndFlag
                        ? "It will be converted anyway and flagged."
                        : "It will be left out and listed."));
            }
            // A single sheet of sixty or more pages is flagged as a warning only. Nothing is left
            // out because of it.
            if (sheet.Pages >= 60)
                Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Long"),
                    $"{where} runs to {sheet.Pages.ToString(Culture)} pages on its own.", "Check you meant the whole sheet."));
            // Hidden rows and columns are flagged only while the matching show switch is off.
            if (sheet.Sheet.HiddenRowCount > 0 && !_rules.ShowHiddenRows)
                Issues.Add(new IssueRow(new Flag(Glyph.Hidden, Tone.Warn, "Hidden rows"),
                    $"{where} has {sheet.Sheet.HiddenRowCount.ToString(Culture)} hidden rows.",
                    "Turn on “Show hidden rows” if they should be in the PDF."));
            if (sheet.Sheet.HiddenColumnCount > 0 && !_rules.ShowHiddenColumns)
                Issues.Add(new IssueRow(new Flag(Glyph.Hidden, Tone.Warn, "Hidden columns"),
                    $"{where} has {sheet.Sheet.HiddenColumnCount.ToString(Culture)} hidden columns.",
                    "Turn on “Show hidden columns” if they should be in the PDF."));
        }
        // Information issues are skipped, and so is any rule id starting with a RecomputedLive
        // prefix, because the first loop already reports those from the current rules.
        foreach (var (book, notes) in _engineIssues)
        foreach (var issue in notes)
        {
            if (issue.Severity == IssueSeverity.Information) continue;
            // These are worked out again from the live rules above.
            if (RecomputedLive.Any(prefix => issue.RuleId.StartsWith(prefix, StringComparison.Ordinal))) continue;
            // The external-links rule gets its own link flag at info tone. Every other issue shows
            // its rule id, red from Error upward and amber below that.
            var flag = issue.RuleId == "XL-EXTERNAL-LINKS-NOT-REFRESHED"
                ? new Flag(Glyph.Link, Tone.Info, "Links to other files")
                : new Flag(Glyph.Warn, issue.Severity >= IssueSeverity.Error ? Tone.Err : Tone.Warn, issue.RuleId);
            Issues.Add(new IssueRow(flag, $"{book.Name} · {issue.Explanation}", issue.Remediation ?? string.Empty));
        }
        foreach (var book in Workbooks)
        {
            // Only sheets that are hidden in the workbook and not empty are counted. Empty hidden
            // sheets are not mentioned.
            var hidden = book.Sheets.Count(sheet => !sheet.Sheet.IsVisible && !sheet.Sheet.IsEmpty);
            if (hidden == 0) continue;
            Issues.Add(new IssueRow(
                new Flag(Glyph.Hidden, Tone.Warn, "Hidden sheets"),
                $"{book.Name} has {Words.Plural(hidden, "hidden sheet")}. They are left out unless you tick them.",
                "Tick a hidden sheet in the list to convert it too. The workbook itself stays as it is."));
        }
        foreach (var book in Workbooks.Where(book => book.IsFailed))
            Issues.Add(new IssueRow(new Flag(Glyph.Lock, Tone.Err, "Cannot be opened"),
                $"{book.Name} — {book.Failure}", book.FailureFix ?? "It is listed in the job as not converted."));
        // Example: two amber issues and one red give Err, amber issues alone give Warn, and an
        // empty list gives Ok.
        var worst = Issues.Any(issue => issue.Flag.Tone == Tone.Err) ? Tone.Err : Issues.Count > 0 ? Tone.Warn : Tone.Ok;
        IssueCountForeground = Palette.Text(worst);
        IssueCountBackground = Palette.Surface(worst);
        Raise(nameof(IssueCount));
        Raise(nameof(IssueCountForeground));
        Raise(nameof(IssueCountBackground));
        Raise(nameof(NothingToFlag));
    }

    // ── the drawer ──

    private Option Make(string label, Action<Rules> apply, Func<Rules, bool> selected, string tip = "")
        => new() { Label = label, Apply = apply, SelectedWhen = selected, Owner = this, Tip = tip };

    /// <summary>
    /// A switch is an option whose Apply flips the value its getter reads, and which reads as
    /// selected while that value is true.
    /// </summary>
    private Option Switch(string label, Func<Rules, bool> get, Action<Rules, bool> set)
        => Make(label, rules => set(rules, !get(rules)), get);

    /// <summary>
    /// Each option object is created once. Its Apply runs only through Commit or Peek on a cloned
    /// Rules, and RefreshOptions sets its selected state later.
    /// </summary>
    private void BuildOptions()
    {
        // Filter and scope options change nothing in the rules: their Apply is empty, and their
        // selected state reads this class's own fields, which the ShowAll through ScopeToSheet
        // commands set.
        FilterOptions.Add(new Option { Label = "All", Apply = _ => { }, Owner = this, SelectedWhen = _ => _filter == "all" });
        FilterOptions.Add(new Option { Label = "Adjusted", Apply = _ => { }, Owner = this, SelectedWhen = _ => _filter == "adjusted" });
        FilterOptions.Add(new Option { Label = "Problems", Apply = _ => { }, Owner = this, SelectedWhen = _ => _filter == "problem" });
        ScopeOptions.Add(new Option { Label = "All sheets", Apply = _ => { }, Owner = this, SelectedWhen = _ => !_scopeOne });
        ScopeOptions.Add(new Option { Label = "Only the sheet I’m looking at", Apply = _ => { }, Owner = this, SelectedWhen = _ => _scopeOne });

        FloorModeOptions.Add(Make("% of normal size", rules => rules.FloorKind = FloorKind.Percent, rules => rules.FloorKind == FloorKind.Percent));
        FloorModeOptions.Add(Make("pt type size", rules => rules.FloorKind = FloorKind.PointSize, rules => rules.FloorKind == FloorKind.PointSize));

        // ── Page ──
        (string Label, OrientationChoice Value)[] orientations =
            [("Portrait", OrientationChoice.Portrait), ("Landscape", OrientationChoice.Landscape), ("Whichever fits", OrientationChoice.Auto)];
        // Each lambda captures the foreach variable, which is a fresh variable on every iteration,
        // so every option keeps its own value.
        foreach (var (label, value) in orientations)
            OrientationOptions.Add(Make(label, rules => rules.Orientation = value, rules => rules.Orientation == value));

        foreach (var paper in new[] { PaperChoice.A5, PaperChoice.A4, PaperChoice.A3 })
            PaperOptions.Add(Make(PaperName(paper), rules => rules.Paper = paper, rules => rules.Paper == paper));

        foreach (var margins in new[] { MarginPreset.Narrow, MarginPreset.Normal, MarginPreset.Wide })
            MarginOptions.Add(Make(margins.ToString(), rules => rules.Margins = margins, rules => rules.Margins == margins));

        GridlinesSwitch = Switch("Grid lines", rules => rules.Gridlines, (rules, on) => rules.Gridlines = on);
        HeadingsSwitch = Switch("Row numbers and column letters", rules => rules.RowAndColumnHeadings, (rules, on) => rules.RowAndColumnHeadings = on);
        MonoSwitch = Switch("Black and white", rules => rules.BlackAndWhite, (rules, on) => rules.BlackAndWhite = on);

        (string Label, RepeatHeadings Value)[] repeats =
            [("Find it", RepeatHeadings.Auto), ("No", RepeatHeadings.None), ("As saved", RepeatHeadings.Source)];
        foreach (var (label, value) in repeats)
            RepeatOptions.Add(Make(label, rules => rules.RepeatRows = value, rules => rules.RepeatRows == value));

        // ── across ──
        AcrossLess = Make("−", rules => rules.MaximumPagesAcross = Math.Max(2, rules.MaximumPagesAcross - 1), _ => false);
        // Pages across stay between 2 and 10. Example: from 2, AcrossLess stays at 2, and from 10,
        // AcrossMore stays at 10. Neither option ever reads as selected.
        AcrossMore = Make("+", rules => rules.MaximumPagesAcross = Math.Min(10, rules.MaximumPagesAcross + 1), _ => false);

        // ── order ──
        OrderOptions.Add(Make("Down, then across", rules => rules.PageOrder = PageOrderChoice.DownThenOver, rules => rules.PageOrder == PageOrderChoice.DownThenOver));
        OrderOptions.Add(Make("Across, then down", rules => rules.PageOrder = PageOrderChoice.OverThenDown, rules => rules.PageOrder == PageOrderChoice.OverThenDown));

        StuckOptions.Add(Make("Convert and flag", rules => rules.WhenItCannotFit = ShortfallFallback.ConvertAndFlag, rules => rules.WhenItCannotFit == ShortfallFallback.ConvertAndFlag));
        StuckOptions.Add(Make("Leave it out", rules => rules.WhenItCannotFit = ShortfallFallback.SkipAndReport, rules => rules.WhenItCannotFit == ShortfallFallback.SkipAndReport));

        // ── columns ──
        (string Label, ColumnWidthPolicy Value)[] widths =
            [("Fit to contents", ColumnWidthPolicy.WidenToFit), ("Fix #### only", ColumnWidthPolicy.WidenOverflowingNumbers), ("As saved", ColumnWidthPolicy.LeaveAlone)];
        foreach (var (label, value) in widths)
            ColumnWidthOptions.Add(Make(label, rules => rules.ColumnWidths = value, rules => rules.ColumnWidths == value));

        // The fit-rows switch reads as on whenever wrapping is on, and turning wrap on also turns
        // fit-rows on in the rules.
        FitRowsSwitch = Switch("Fit row heights to their contents", rules => rules.FitRows || rules.WrapAllText, (rules, on) => rules.FitRows = on);
        WrapSwitch = Switch("Wrap all text", rules => rules.WrapAllText, (rules, on) =>
        {
            rules.WrapAllText = on;
            if (on) rules.FitRows = true;
        });
        HiddenRowsSwitch = Switch("Show hidden rows", rules => rules.ShowHiddenRows, (rules, on) => rules.ShowHiddenRows = on);
        HiddenColumnsSwitch = Switch("Show hidden columns", rules => rules.ShowHiddenColumns, (rules, on) => rules.ShowHiddenColumns = on);

        (string Label, OutputShape Value)[] shapes =
            [("One PDF per file", OutputShape.Combined), ("One per sheet", OutputShape.PerSheet), ("Both", OutputShape.CombinedAndPerSheet)];
        foreach (var (label, value) in shapes)
            OutputOptions.Add(Make(label, rules => rules.Output = value, rules => rules.Output == value));

        // Creates three header slots and three footer slots, with index 0 to 2. When empty they
        // show as Left, Middle and Right.
        for (var index = 0; index < 3; index++)
        {
            var box = index;
            // The slot variable is declared before the object is created, so that the Pick action
            // refers to the same instance it is stored in.
            SlotRow? headerSlot = null;
            headerSlot = new SlotRow { IsHeader = true, Index = box, Pick = new Act(() => PickSlot(headerSlot!)) };
            HeaderSlots.Add(headerSlot);
            SlotRow? footerSlot = null;
            footerSlot = new SlotRow { IsHeader = false, Index = box, Pick = new Act(() => PickSlot(footerSlot!)) };
            FooterSlots.Add(footerSlot);
        }

        (string Label, string Code)[] codes =
            [("Sheet name", "&A"), ("File name", "&F"), ("Page 1 of 10", "Page &P of &N"), ("Today's date", "&D")];
        // A chip appends its code to the picked slot's text with a space between, or fills the
        // slot if it is empty. Example: a footer slot holding "&F" becomes "&F Page &P of &N"
        // after the page chip.
        foreach (var (label, code) in codes)
            Chips.Add(new Option
            {
                Label = label,
                Owner = this,
                Apply = rules => { if (_pickedSlot is { } slot) { var bits = Band(rules, slot); bits[slot.Index] = string.IsNullOrEmpty(bits[slot.Index]) ? code : $"{bits[slot.Index]} {code}"; } },
                EnabledWhen = _ => _pickedSlot is not null
            });

        Chips.Add(new Option
        {
            Label = "Matter name",
            Owner = this,
            Apply = rules =>
            {
                // Does nothing without a picked slot or a matter name. Each & in the name is
                // doubled so that Sample turns it back into a single & instead of reading it as
                // the start of a code.
                if (_pickedSlot is not { } slot || MatterName.Length == 0) return;
                var bits = Band(rules, slot);
                var cue = MatterName.Replace("&", "&&", StringComparison.Ordinal);
                bits[slot.Index] = string.IsNullOrEmpty(bits[slot.Index]) ? cue : $"{bits[slot.Index]} {cue}";
            },
            EnabledWhen = _ => _pickedSlot is not null,
            ShownWhen = () => MatterName.Length > 0,
            Tip = "The name of the matter this job is filed under."
        });

        // With no selected sheet the switch reads as on and its Apply does nothing. Otherwise it
        // moves the selected row into or out of LeftOut.
        IncludeSwitch = Switch("Include this sheet in the job", rules => _selected is null || !rules.LeftOut.Contains(_selected), (rules, on) =>
        {
            if (_selected is null) return;
            if (on) rules.LeftOut.Remove(_selected); else rules.LeftOut.Add(_selected);
        });

        // By-hand options edit the selected sheet's override arrangement through record
        // with-expressions and leave the other rules untouched.
        ByHandOrientation.Add(ByHand("Portrait", arrangement => arrangement with { Landscape = false }, arrangement => !arrangement.Landscape));
        ByHandOrientation.Add(ByHand("Landscape", arrangement => arrangement with { Landscape = true }, arrangement => arrangement.Landscape));

        foreach (var paper in new[] { PaperChoice.A5, PaperChoice.A4, PaperChoice.A3 })
            ByHandPaper.Add(ByHand(PaperName(paper), arrangement => arrangement with { Paper = paper }, arrangement => arrangement.Paper == paper));

        foreach (var margins in new[] { MarginPreset.Narrow, MarginPreset.Normal, MarginPreset.Wide })
            ByHandMargins.Add(ByHand(margins.ToString(), arrangement => arrangement with { Margins = margins }, arrangement => arrangement.Margins == margins));

        // By hand, pages across stay between 1 and 10.
        ByHandLess = ByHand("−", arrangement => arrangement with { PagesAcross = Math.Max(1, arrangement.PagesAcross - 1) }, _ => false);
        ByHandMore = ByHand("+", arrangement => arrangement with { PagesAcross = Math.Min(10, arrangement.PagesAcross + 1) }, _ => false);
    }

    public ICommand ShowAll => new Act(() => SetFilter("all"));
    public ICommand ShowAdjusted => new Act(() => SetFilter("adjusted"));
    public ICommand ShowProblems => new Act(() => SetFilter("problem"));
    public ICommand ScopeToAll => new Act(() => SetScope(false));
    public ICommand ScopeToSheet => new Act(() => SetScope(true));

    public string ScopeAllLabel => "All " + Words.Plural(SheetCount, "sheet");

    /// <summary>
    /// The change starts from the sheet's existing override, or from the arrangement the solver
    /// chose when there is none. The result is stored as the override with Cost 0 and Preference
    /// int.MaxValue. Nothing happens while the selected sheet has no solution, and the option is
    /// selected when the same arrangement satisfies its test.
    /// </summary>
    private Option ByHand(string label, Func<Arrangement, Arrangement> change, Func<Arrangement, bool> selected)
        => new()
        {
            Label = label,
            Owner = this,
            Apply = rules =>
            {
                if (_selected?.Solved is not { } baseline) return;
                var current = rules.Overrides.TryGetValue(_selected, out var existing) ? existing : baseline.Arrangement;
                rules.Overrides[_selected] = change(current) with { Cost = 0, Preference = int.MaxValue };
            },
            SelectedWhen = rules => _selected?.Solved is { } baseline
                && selected(rules.Overrides.TryGetValue(_selected, out var current) ? current : baseline.Arrangement)
        };

    /// <summary>
    /// Rebuilds one row per ladder rung, in ladder order and numbered from 1, then refreshes each
    /// row's three options against the committed rules.
    /// </summary>
    private void RebuildRungs()
    {
        Rungs.Clear();
        for (var index = 0; index < _rules.Ladder.Count; index++)
        {
            // The loop index is copied because a for loop shares one variable across all
            // iterations. Lambdas that captured index directly would all see the final count.
            var at = index;
            var rung = _rules.Ladder[index];
            // Any kind other than the two named ones gets the bigger-sheet label.
            var (label, note) = rung.Kind switch
            {
                LadderRung.TrimMargins => ("Trim the margins one step", "Wide → Normal → Narrow"),
                LadderRung.SpreadAcross => ($"Spread over pages side by side (up to {_rules.MaximumPagesAcross.ToString(Culture)})", "Cuts the sheet into columns of pages"),
                _ => ("Use a bigger sheet", "A5 → A4 → A3")
            };
            // Switch replaces the rung with a copy whose IsOn is flipped. Earlier and Later swap
            // the rung with its neighbour and are disabled at the top and bottom of the ladder.
            Rungs.Add(new RungRow
            {
                Number = index + 1,
                Label = label,
                Note = note,
                IsOn = rung.IsOn,
                IsFirst = index == 0,
                Switch = Make(label, rules => rules.Ladder[at] = rules.Ladder[at] with { IsOn = !rules.Ladder[at].IsOn }, rules => rules.Ladder[at].IsOn),
                Earlier = new Option { Label = "▲", Owner = this, Apply = rules => Swap(rules.Ladder, at, at - 1), EnabledWhen = _ => at > 0 },
                Later = new Option { Label = "▼", Owner = this, Apply = rules => Swap(rules.Ladder, at, at + 1), EnabledWhen = rules => at < rules.Ladder.Count - 1 }
            });
        }
        foreach (var row in Rungs) { row.Switch.Refresh(_rules); row.Earlier.Refresh(_rules); row.Later.Refresh(_rules); }
    }

    /// <summary>
    /// A target outside the list is ignored, so moving the first rung up or the last rung down
    /// leaves the ladder unchanged.
    /// </summary>
    private static void Swap(List<Rung> ladder, int from, int to)
    {
        if (to < 0 || to >= ladder.Count) return;
        (ladder[from], ladder[to]) = (ladder[to], ladder[from]);
    }

    /// <summary>
    /// Every option is refreshed against the committed rules, never the preview, so a preview does
    /// not move the controls.
    /// </summary>
    private void RefreshOptions()
    {
        foreach (var option in FilterOptions.Concat(ScopeOptions).Concat(FloorModeOptions)
            .Concat(OrientationOptions).Concat(PaperOptions).Concat(MarginOptions).Concat(RepeatOptions)
            .Concat(OrderOptions).Concat(StuckOptions).Concat(OutputOptions).Concat(ColumnWidthOptions).Concat(Chips)
            .Concat(ByHandOrientation).Concat(ByHandPaper).Concat(ByHandMargins)
            .Concat([GridlinesSwitch, HeadingsSwitch, MonoSwitch, FitRowsSwitch, WrapSwitch,
                     HiddenRowsSwitch, HiddenColumnsSwitch, AcrossLess, AcrossMore, IncludeSwitch,
                     ByHandLess, ByHandMore]))
            option.Refresh(_rules);
        Raise(nameof(ScopeAllLabel));
        Raise(nameof(HasPickedSlot));
        Raise(nameof(SlotHint));
        Raise(nameof(SlotText));
    }

    /// <summary>
    /// Each filled slot shows its text rendered for the selected sheet as page 1 of that sheet's
    /// page count. An empty slot, or any slot when no sheet is selected, shows its position name
    /// instead.
    /// </summary>
    private void RefreshSlots()
    {
        var sample = _selected;
        foreach (var slot in HeaderSlots.Concat(FooterSlots))
        {
            var band = Band(_rules, slot);
            var text = band[slot.Index];
            slot.IsFilled = !string.IsNullOrEmpty(text);
            slot.IsPicked = ReferenceEquals(slot, _pickedSlot);
            slot.Display = slot.IsFilled && sample is not null
                ? Sample(text, sample, 1, sample.Pages)
                : slot.Index switch { 0 => "Left", 1 => "Middle", _ => "Right" };
        }
        Raise(nameof(HeaderFooterLine));
    }

    /// <summary>
    /// Returns the rules' own array, so writing to an element changes those rules in place. The
    /// chips and SlotText rely on this to edit the cloned Rules inside Commit.
    /// </summary>
    private static string[] Band(Rules rules, SlotRow slot) => slot.IsHeader ? rules.Header : rules.Footer;

    // ── host ──

    private IConversionHost? _host;
    /// <summary>
    /// Defaults to the running program's path. An empty path stops AddPathsAsync and ConvertAsync
    /// from starting anything.
    /// </summary>
    private string _hostExecutable = Environment.ProcessPath ?? string.Empty;
    private bool _isBusy;
    private bool _showingResults;
    private string _busyLine = string.Empty;
    public StopSwitch Stops { get; } = new();

    /// <summary>
    /// The host supplies the file and folder pickers, and the executable path is what the isolated
    /// runner starts. Without a host, adding files and choosing a folder do nothing.
    /// </summary>
    public void Attach(IConversionHost host, string hostExecutable)
    {
        _host = host;
        _hostExecutable = hostExecutable;
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Busy blocks adding, removing, clearing, resetting and converting, so IsIdle and
        // CanConvert are raised whenever it changes.
        private set { if (Set(ref _isBusy, value)) { Raise(nameof(IsIdle)); Raise(nameof(CanConvert)); } }
    }

    public bool IsIdle => !_isBusy;

    public string BusyLine { get => _busyLine; private set => Set(ref _busyLine, Stops.Line(value)); }

    public bool ShowingResults
    {
        get => _showingResults;
        // While results are showing, CanConvert stays false until Back returns to the editor.
        private set { if (Set(ref _showingResults, value)) { Raise(nameof(ShowingEditor)); Raise(nameof(CanConvert)); } }
    }

    public bool ShowingEditor => !_showingResults;

    public ICommand AddFiles => new Act(async () => await AddFilesAsync());

    public ICommand Convert => new Act(async () => await ConvertAsync());

    public ICommand Stop => new Act(() => Stops.Stop(line => BusyLine = line));

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is null) return;
        // An empty or null answer from the picker leaves the output folder unchanged.
        var folder = await _host.PickFolderAsync();
        if (!string.IsNullOrEmpty(folder)) SetOutputFolder(folder);
    });

    public ICommand OpenFolder => new Act(async () => { if (_host is not null && _outputFolderPath.Length > 0) await _host.OpenFolderAsync(_outputFolderPath); });

    public ICommand Back => new Act(() => ShowingResults = false);

    // ── add ──

    public async Task AddFilesAsync()
    {
        // Does nothing while busy or without a host. The picked paths then go through the same
        // route as dropped ones.
        if (_host is null || _isBusy) return;
        var paths = await _host.PickFilesAsync();
        await AddPathsAsync(paths);
    }

    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // An empty list, or an empty runner path, returns without any message.
        if (paths.Count == 0 || _hostExecutable.Length == 0) return;
        if (_isBusy)
        {
            // Dropping the selection would be silent: the user asked for these
            // files and nothing happened.
            Toast.Show("Sheets is busy. Add the spreadsheets again when it has finished.", null, null, Tone.Warn, 6);
            return;
        }

        // A folder adds the spreadsheets you would pick from it one by one.
        var candidates = new List<string>();
        var left = new List<string>();
        // A folder expands to every file inside it, recursively. Each file then goes to candidates
        // or to left according to its extension.
        foreach (var item in paths)
        {
            var files = Directory.Exists(item) ? FilesIn(item) : [item];
            foreach (var file in files)
                (DocumentTypes.Is(DocumentTypes.ExcelExtensions, file) ? candidates : left).Add(file);
        }
        if (left.Count > 0)
        {
            // Example: with five rejected files and dialogs available, the toast names the first
            // three and adds " and 2 more", and See all opens a list of all five.
            var names = string.Join(", ", left.Take(3).Select(FileName));
            // A toast is wide enough for a sentence, not for a list of names; say
            // how many, and let the action show which.
            if (left.Count > 1 && Dialogs is { } dialogs)
                Toast.Show($"Left out {left.Count.ToString(Culture)} files Sheets cannot open: {names}{(left.Count > 3 ? " and " + (left.Count - 3).ToString(Culture) + " more" : string.Empty)}.",
                    "See all", () => Failures.Forget(dialogs.ShowAsync(new OutcomesDialog(left.Count.ToString(Culture) + " files left out",
                        "Sheets takes Excel workbooks and CSV files. These were not added; nothing was changed.",
                        [.. left.Select(file => new OutcomeRow(FileName(file), "Not added: not a workbook or CSV file.", true))], null)), null),
                    Tone.Warn, 6);
            else
                Toast.Show($"Left out 1 file Sheets cannot open: {names}. Sheets takes Excel workbooks and CSV files.", null, null, Tone.Warn, 6);
        }
        // Drops paths that are already listed and duplicates within this batch, both compared
        // without regard to case, so one workbook never gets two rows.
        var fresh = candidates
            .Where(path => !Workbooks.Any(book => book.SourcePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (fresh.Count == 0) return;

        // Inspection writes only into a scratch folder. The sources are only read.
        var scratch = Scratch.PathFor("inspect");
        // The finally block deletes the scratch folder whether the inspection finishes, fails or
        // is stopped. Append runs only when the inspection finishes.
        await RunAsync(fresh.Count, "Reading", async (runner, progress, token) =>
        {
            try
            {
                var report = await new ExcelConversionJob(runner).RunAsync(fresh, scratch, ConversionPresets.CreateCourtBook(),
                    inspectOnly: true, progress, token);
                Append(report);
            }
            finally { Scratch.TryDelete(scratch); }
        });
    }

    /// <summary>
    /// Lists every file under the folder, skips names starting with "~$", and sorts the rest
    /// without regard to case. An IO or access error gives an empty list instead of failing the
    /// whole add.
    /// </summary>
    private static List<string> FilesIn(string folder)
    {
        try
        {
            return [.. Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(file => !Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal))
                .Order(StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // ── convert ──

    public async Task ConvertAsync()
    {
        // Returns without acting unless CanConvert holds, which needs an idle editor, an output
        // folder and at least one convertible workbook.
        if (!CanConvert || _hostExecutable.Length == 0) return;
        var (inputs, leftOut) = BuildJob();
        // The rules are cloned before the run so that ShowResults reads the output shape that was
        // in force at the start, even if the drawer changes while the run is going.
        var rulesUsed = _rules.Clone();

        await RunAsync(inputs.Count, "Converting", async (runner, progress, token) =>
        {
            var report = await new ExcelConversionJob(runner).RunAsync(inputs, _outputFolderPath, false, progress, token);
            ShowResults(report, leftOut, rulesUsed);
        });
    }

    /// One job per WORKBOOK, because the policy applies to the whole source and a
    /// workbook's own sheet selection is the cheapest way to leave a sheet out:
    /// the others are not rendered, not counted and cannot fail.
    public (IReadOnlyList<JobInput> Inputs, IReadOnlyList<WorkbookRow> LeftOut) BuildJob()
    {
        // Builds one input per workbook. A failed workbook is still sent, with the plain settings,
        // so the job lists it. A workbook with no sheet to convert is kept out of the job and
        // returned in leftOut instead.
        var inputs = new List<JobInput>();
        var leftOut = new List<WorkbookRow>();
        var policy = _rules.ToPolicy();
        var settings = _rules.ToSettings();
        foreach (var book in Workbooks)
        {
            if (book.IsFailed) { inputs.Add(new JobInput(book.SourcePath, settings, policy)); continue; }
            var converted = book.Sheets.Where(sheet => sheet.CanConvert && !_rules.LeftOut.Contains(sheet)).ToList();
            if (converted.Count == 0) { leftOut.Add(book); continue; }
            // Overrides are keyed by sheet name, without regard to case, for the policy. Example:
            // a Summary sheet set by hand becomes ByHand["Summary"].
            var byHand = converted.Where(sheet => _rules.Overrides.ContainsKey(sheet))
                .ToDictionary(sheet => sheet.Name, sheet => _rules.Overrides[sheet], StringComparer.OrdinalIgnoreCase);
            // NamedSheets limits the run to the sheets that are ticked and convertible.
            inputs.Add(new JobInput(book.SourcePath,
                settings with { SheetScope = SheetScope.NamedSheets, SheetNames = [.. converted.Select(sheet => sheet.Name)] },
                policy with { ByHand = byHand }));
        }
        return (inputs, leftOut);
    }

    // ── run ──

    private async Task RunAsync(int total, string verb, Func<IsolatedExcelRunner, IProgress<string>, CancellationToken, Task> work)
    {
        // If the gate refuses, nothing starts. The callback handed to the gate runs this same work
        // again with the same total and verb.
        if (!LicenceGate.Allows(Toast, () => Failures.Forget(RunAsync(total, verb, work), null))) return;
        IsBusy = true;
        // Begin hands out the token that the work observes, and End in the finally block matches
        // it on every path.
        var token = Stops.Begin();
        _stoppedNote = null;
        var done = 0;
        BusyLine = $"{verb} 1 of {total.ToString(Culture)}";
        // Progress<T> runs this handler on the context captured at construction, which here is the
        // caller's. Each message counts one more item done, capped at total, and only the text
        // after the first space is shown. Example: with "Reading" and a total of 4, a second
        // message "x Book.xlsx" shows "Reading 2 of 4 · Book.xlsx".
        var progress = new Progress<string>(message =>
        {
            done = Math.Min(total, done + 1);
            var bare = message.Contains(' ', StringComparison.Ordinal) ? message[(message.IndexOf(' ', StringComparison.Ordinal) + 1)..] : message;
            BusyLine = $"{verb} {done.ToString(Culture)} of {total.ToString(Culture)} · {bare}";
        });
        try
        {
            // The runner is disposed when the work ends, whether it finishes or throws.
            using var runner = new IsolatedExcelRunner(_hostExecutable, true)
            {
                Starting = new Progress<string>(line => BusyLine = line)
            };
            await work(runner, progress, token);
        }
        catch (Exception exception)
        {
            // Any failure becomes a red Stopped row at the top of the issues, and the drawer opens
            // so the row is in view.
            _stoppedNote = new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Stopped"),
                $"The job stopped unexpectedly: {FileProblems.Describe(exception)}",
                "Nothing already written was changed. Try again, or report this if it keeps happening.");
            RebuildIssues();
            DrawerOpen = true;
        }
        finally
        {
            // Runs on every path, so the busy state and busy line never outlast the run.
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
        }
    }

    // ── results ──

    public string ResultHeadline { get; private set; } = string.Empty;
    public string ResultDetail { get; private set; } = string.Empty;
    public ObservableCollection<ResultRow> ResultRows { get; } = [];
    public string FineLine { get; private set; } = string.Empty;
    public IReadOnlyList<string> MadeFiles { get; private set; } = [];

    public bool HasResultRows => ResultRows.Count > 0;
    public bool HasFine { get; private set; }
    public bool HasOneMade => MadeFiles.Count == 1;
    public Func<string, Task>? OpenFile { get; set; }

    public ICommand OpenMade => new Act(async () =>
    {
        if (MadeFiles.Count == 1 && OpenFile is { } open) await open(MadeFiles[0]);
    });

    private void ShowResults(JobReport report, IReadOnlyList<WorkbookRow> leftOut, Rules rulesUsed)
    {
        // Each report item is produced, cancelled or failed, and failed is whatever remains. Books
        // the user emptied are added as Left out rows, so the total covers every listed file.
        ResultRows.Clear();
        var items = report.Items;
        var converted = items.Count(item => item.Disposition == InputDisposition.Produced);
        var stopped = items.Count(item => item.Disposition == InputDisposition.Cancelled);
        var failed = items.Count - converted - stopped;
        var total = items.Count + leftOut.Count;

        var pages = 0;
        var sheets = 0;
        var adjusted = 0;
        var belowFloor = 0;
        var fine = 0;
        foreach (var item in items)
        {
            var name = FileName(item.SourcePath);
            var detail = new List<ResultLine>();
            if (item.Disposition == InputDisposition.Produced)
            {
                // The page count is read from the written PDFs. A read failure counts as zero
                // pages instead of stopping the summary.
                var count = CountPages(item.OutputPaths, rulesUsed.Output);
                pages += count;
                var all = item.Inspection?.Sheets.Select(sheet => sheet.Solution).OfType<SolvedSheet>().ToList() ?? [];
                sheets += all.Count;
                // A sheet counts as adjusted only when it cleared the floor and the solver changed
                // something. Sheets below the floor are counted and listed separately.
                adjusted += all.Count(sheet => sheet.ClearsFloor && sheet.Changes.Count > 0);
                detail.Add(new ResultLine($"Saved as {string.Join(", ", item.OutputPaths.Select(FileName))} · {Words.Plural(count, "page")}", Secondary));
                foreach (var sheet in all.Where(sheet => !sheet.ClearsFloor))
                {
                    belowFloor++;
                    detail.Add(new ResultLine($"{sheet.SheetName} came out at {Pct(sheet.Prediction.EffectiveScale)}, smaller than your smallest size.", Palette.Text(Tone.Warn)));
                }
                // The below-floor rule is skipped here because the loop above already wrote one
                // line per sheet for it.
                foreach (var issue in item.Issues.Where(issue => issue.Severity >= IssueSeverity.Warning && issue.RuleId != "XL-POLICY-BELOW-FLOOR"))
                    detail.Add(new ResultLine(issue.Explanation, Secondary));
                if (!item.SourceVerifiedUnchanged)
                    detail.Add(new ResultLine("The original could not be confirmed unchanged afterwards. Check it before relying on it.", Palette.Text(Tone.Err)));
                // A produced item whose only line is "Saved as" counts as fine and gets no row.
                // Any other produced item is shown as Flagged.
                if (detail.Count == 1) fine++;
                else ResultRows.Add(new ResultRow("Flagged", Tone.Warn, name, detail));
            }
            else if (item.Disposition == InputDisposition.Cancelled)
            {
                detail.Add(new ResultLine("Not converted, because the job was stopped before it got there.", Secondary));
                ResultRows.Add(new ResultRow("Stopped", Tone.Info, name, detail));
            }
            else
            {
                // The first issue at Error or above explains the failure, and its remediation is
                // added as a second line when it has one.
                var cause = item.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error);
                detail.Add(new ResultLine(cause?.Explanation ?? "It could not be converted.", Palette.Text(Tone.Err)));
                if (cause?.Remediation is { Length: > 0 } remediation) detail.Add(new ResultLine(remediation, Secondary));
                ResultRows.Add(new ResultRow("Could not", Tone.Err, name, detail));
            }
        }

        foreach (var book in leftOut)
            ResultRows.Add(new ResultRow("Left out", Tone.Info, book.Name,
                [new ResultLine("You unticked every sheet in it, so nothing was converted.", Secondary)]));

        // Example: 3 converted, 1 failed and 1 left out give "3 converted, 1 could not be and 1
        // left out by you" after JoinWords.
        var tally = new List<string> { $"{converted.ToString(Culture)} converted", $"{failed.ToString(Culture)} could not be" };
        if (stopped > 0) tally.Add($"{stopped.ToString(Culture)} not reached");
        if (leftOut.Count > 0) tally.Add($"{leftOut.Count.ToString(Culture)} left out by you");
        ResultHeadline = $"All {Words.Plural(total, "file")} are accounted for: {JoinWords(tally)}. Nothing was skipped quietly.";

        // Verification counts what was OPENED, not the whole list: a workbook that
        // could not be opened has nothing to verify.
        var opened = items.Count(item => item.Inspection is not null);
        var verified = items.Count(item => item.Inspection is not null && item.SourceVerifiedUnchanged);
        // Example: with 4 opened and 3 verified, the detail reads Words.Plural(1, "original")
        // followed by the could-not-be-confirmed sentence.
        var check = opened == 0 ? string.Empty
            : verified == opened
                ? " Every original that was opened was read again afterwards, and none of them changed."
                : $" {Words.Plural(opened - verified, "original")} could not be confirmed unchanged afterwards; they are marked below.";
        ResultDetail = $"{Words.Plural(pages, "page")} from {Words.Plural(sheets, "sheet")}. {Words.Plural(adjusted, "sheet")} {(adjusted == 1 ? "was" : "were")} adjusted to keep their text readable, {belowFloor.ToString(Culture)} could not get there.{check}";
        HasFine = fine > 0;
        FineLine = Words.Plural(fine, "other file") + " converted without incident";
        // With CombinedAndPerSheet only the first output path of each item is kept; with the other
        // shapes every path is kept. OpenMade acts only when exactly one file results.
        MadeFiles = [.. items.Where(item => item.Disposition == InputDisposition.Produced)
            .SelectMany(item => rulesUsed.Output == OutputShape.CombinedAndPerSheet ? item.OutputPaths.Take(1) : item.OutputPaths)];
        // The run counts as clean only when nothing failed and nothing was stopped.
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, $"{converted} of {total} converted, {Words.Plural(pages, "page")}", _outputFolderPath, failed == 0 && stopped == 0));
        foreach (var key in new[] { nameof(ResultHeadline), nameof(ResultDetail), nameof(HasResultRows), nameof(FineLine), nameof(HasFine), nameof(MadeFiles), nameof(HasOneMade) })
            Raise(key);
        ShowingResults = true;
    }

    // ── files ──

    public static string[] Patterns { get; } = DocumentTypes.ExcelExtensions.Select(extension => "*" + extension).ToArray();

    /// <summary>
    /// PerSheet adds up the pages of every file, while the other shapes count only the first
    /// output. Any read or format error gives 0 instead of an exception.
    /// </summary>
    private static int CountPages(IReadOnlyList<string> outputs, OutputShape shape)
    {
        try
        {
            if (outputs.Count == 0) return 0;
            return shape == OutputShape.PerSheet
                ? outputs.Sum(PdfFacts.CountPages)
                : PdfFacts.CountPages(outputs[0]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Example: ["a", "b", "c"] becomes "a, b and c". A single part stands alone, and no parts give
    /// an empty string.
    /// </summary>
    private static string JoinWords(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => string.Empty,
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
    };

    // ── capture / restore ──

    public JsonElement CaptureState()
    {
        // Saves the listed paths, the rules as a settings record, the output folder, and a choice
        // for each sheet that is left out, set by hand, or hidden and not empty. Hidden sheets are
        // saved even when ticked, because Append leaves them out again on restore and only the
        // saved choice brings them back in.
        var files = new List<string>();
        files.AddRange(Workbooks.Select(book => book.SourcePath));
        var settings = ExcelSettingsRecord.From(_rules);
        var sheets = new List<SheetChoice>();
        sheets.AddRange(from sheet in AllSheets
                        where _rules.LeftOut.Contains(sheet) || _rules.Overrides.ContainsKey(sheet)
                            || (!sheet.Sheet.IsVisible && !sheet.Sheet.IsEmpty)
                        select new SheetChoice(sheet.Workbook.SourcePath, sheet.Name, _rules.Overrides.GetValueOrDefault(sheet), _rules.LeftOut.Contains(sheet)));
        return Job.ToState(new ExcelState(files, settings, sheets, _outputFolderPath));
    }

    public async Task RestoreStateAsync(JsonElement state)
    {
        // Reset runs before the null check, so even an empty record clears the list.
        var saved = JsonSerializer.Deserialize<ExcelState>(state, LocalStore.Json);
        Reset();
        if (saved is null) return;
        // Settings and folder are applied before the files, so the inspection's rows resolve under
        // the restored rules and Append keeps the restored folder instead of setting one beside
        // the files.
        Commit(saved.Settings.ApplyTo);
        if (saved.OutputFolder.Length > 0) SetOutputFolder(saved.OutputFolder);
        await AddPathsAsync(saved.Files);
        // After the inspection, so the sheets named here resolve to real rows. One
        // that no longer exists is simply not there: a record never restores a file
        // or a sheet the engine was not asked about.
        Commit(rules =>
        {
            foreach (var choice in saved.Sheets)
            {
                // A sheet matches when its workbook path is equal ignoring case and its sheet name
                // is exactly equal.
                var sheet = AllSheets.FirstOrDefault(row => string.Equals(row.Workbook.SourcePath, choice.File, StringComparison.OrdinalIgnoreCase)
                    && row.Name == choice.Sheet);
                if (sheet is null) continue;
                if (choice.LeftOut) rules.LeftOut.Add(sheet);
                else rules.LeftOut.Remove(sheet);
                if (choice.ByHand is { } arrangement) rules.Overrides[sheet] = arrangement;
            }
        });
    }

    public void Reset()
    {
        // Does nothing while busy. It clears the list, the per-sheet choices and the output
        // folder, and keeps every other rule as it is.
        if (_isBusy) return;
        Workbooks.Clear();
        _engineIssues.Clear();
        _stoppedNote = null;
        _selected = null;
        _rules.LeftOut.Clear();
        _rules.Overrides.Clear();
        _outputFolderPath = string.Empty;
        OutputFolder = string.Empty;
        ShowingResults = false;
        MadeFiles = [];
        Raise(nameof(MadeFiles));
        Raise(nameof(HasOneMade));
        Resolve();
        RaiseList();
    }

    private void RaiseList()
    {
        Raise(nameof(HasWorkbooks));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasSelection));
        Raise(nameof(ListLine));
    }

    public string ListLine => Words.Plural(Workbooks.Count, "spreadsheet");

    public void RemoveWorkbook(WorkbookRow book)
    {
        var position = Workbooks.IndexOf(book);
        // Rows that are not on the list are ignored.
        if (_isBusy || position < 0) return;
        // What the row remembered would otherwise answer still, under a
        // list that no longer holds the row behind it.
        var issues = _engineIssues.Where(pair => ReferenceEquals(pair.Book, book)).ToList();
        // These snapshots are taken before the removal and are what Undo puts back.
        var leftOut = _rules.LeftOut.Where(sheet => ReferenceEquals(sheet.Workbook, book)).ToList();
        var byHand = _rules.Overrides.Where(pair => ReferenceEquals(pair.Key.Workbook, book)).ToList();

        Workbooks.RemoveAt(position);
        _engineIssues.RemoveAll(pair => ReferenceEquals(pair.Book, book));
        foreach (var sheet in book.Sheets)
        {
            _rules.LeftOut.Remove(sheet);
            _rules.Overrides.Remove(sheet);
        }
        if (ReferenceEquals(_selected?.Workbook, book))
        {
            // Carry on the way a freshly added list does, on its first sheet,
            // rather than leaving the rules controls wired to a row that is no
            // longer on the list.
            _selected!.IsSelected = false;
            _selected = null;
            if (AllSheets.FirstOrDefault(sheet => sheet.CanConvert) is { } first)
                Select(first);
        }
        Resolve();
        RaiseList();
        Toast.Show($"Removed {book.Name} from the list.", "Undo", () =>
        {
            // Undo puts the book back at its old position, or at the end if the list has since
            // become shorter than that.
            Workbooks.Insert(Math.Min(position, Workbooks.Count), book);
            _engineIssues.AddRange(issues);
            foreach (var sheet in leftOut) _rules.LeftOut.Add(sheet);
            foreach (var (sheet, arrangement) in byHand) _rules.Overrides[sheet] = arrangement;
            Resolve();
            RaiseList();
        }, Tone.Info, 6);
    }

    public ICommand Clear => new Act(() =>
    {
        // The list, engine issues, left-out set, overrides and selection are all snapshotted, so
        // Undo restores every one of them and selects the old sheet again.
        if (_isBusy || Workbooks.Count == 0) return;
        var removed = Workbooks.ToList();
        var issues = _engineIssues.ToList();
        var leftOut = _rules.LeftOut.ToList();
        var byHand = _rules.Overrides.ToList();
        var selected = _selected;
        Workbooks.Clear();
        _engineIssues.Clear();
        _rules.LeftOut.Clear();
        _rules.Overrides.Clear();
        _selected = null;
        Resolve();
        RaiseList();
        Toast.Show($"Cleared {Words.Plural(removed.Count, "spreadsheet")} from the list. Nothing on disk was touched.", "Undo", () =>
        {
            Workbooks.AddRange(removed);
            _engineIssues.AddRange(issues);
            foreach (var sheet in leftOut) _rules.LeftOut.Add(sheet);
            foreach (var (sheet, arrangement) in byHand) _rules.Overrides[sheet] = arrangement;
            if (selected is not null) Select(selected);
            Resolve();
            RaiseList();
        }, Tone.Info, 6);
    });

    /// <summary>
    /// The rules the preview draws from: the peek copy while a preview is live, otherwise the
    /// committed rules.
    /// </summary>
    private Rules Shown => _peek ?? _rules;

    private IEnumerable<SheetRow> AllSheets => Workbooks.SelectMany(book => book.Sheets);

    /// <summary>
    /// The sheets that will actually be converted, meaning convertible and not left out.
    /// </summary>
    private IEnumerable<SheetRow> Included => AllSheets.Where(sheet => sheet.CanConvert && !_rules.LeftOut.Contains(sheet));

    public int SpreadsheetCount => Workbooks.Count;
    /// <summary>
    /// A workbook counts when it opened and still has at least one included sheet.
    /// </summary>
    public int ConvertibleCount => Workbooks.Count(book => !book.IsFailed && book.Sheets.Any(sheet => sheet.CanConvert && !_rules.LeftOut.Contains(sheet)));
    public int SheetCount => Included.Count();
    public int StraightCount => Included.Count(sheet => sheet.Standing == Standing.StraightThrough);
    public int AdjustedCount => Included.Count(sheet => sheet.Standing is Standing.Adjusted or Standing.ByHand);
    public int BelowCount => Included.Count(sheet => sheet.Standing == Standing.BelowFloor);
    public int PageCount => Included.Sum(sheet => sheet.Pages);

    public string JobLine => SpreadsheetCount == 0
        ? ToolCopy.Header(JobTool.Excel)
        : $"{Words.Plural(SpreadsheetCount, "spreadsheet")} · {Words.Plural(SheetCount, "sheet")} · {Words.Plural(PageCount, "page")}";

    public string ConvertLabel => ConvertibleCount == 0 ? "Convert" : "Convert " + Words.Plural(ConvertibleCount, "spreadsheet");
    public bool CanConvert => !_isBusy && !_showingResults && _outputFolderPath.Length > 0 && ConvertibleCount > 0;
    public string PagesLabel => Words.Plural(PageCount, "page");
    public double StraightBand => Band(StraightCount);
    public double AdjustedBand => Band(AdjustedCount);
    public double BelowBand => Band(BelowCount);

    /// <summary>
    /// Each band's length is its share of 240. Example: 3 adjusted sheets out of 12 included give
    /// 60, and no included sheets give 0 instead of a division by zero.
    /// </summary>
    private double Band(int count) => SheetCount == 0 ? 0 : 240d * count / SheetCount;

    public PageSketch? Sketch { get; private set; }
    public bool IsPreviewing => _peek is not null;

    public double MeterWidth { get; private set; }

    public Thickness FloorMark { get; private set; }

    public bool ScopeAll => !_scopeOne;
    public bool ScopeOne => _scopeOne;

    public string FloorText
    {
        // Shows whichever floor is active, the percent or the point size.
        get => (_rules.FloorKind == FloorKind.Percent ? _rules.FloorPercent : _rules.FloorPoint).ToString("0.#", Culture);
        set
        {
            // Parses with the current culture and ignores text that does not parse. A percent is
            // rounded and kept between 10 and 100, a point size between 4 and 14. Example: "250"
            // in percent mode becomes 100.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, Culture, out var number)) return;
            Commit(rules =>
            {
                if (rules.FloorKind == FloorKind.Percent) rules.FloorPercent = Math.Clamp(Math.Round(number), 10, 100);
                else rules.FloorPoint = Math.Clamp(number, 4, 14);
            });
        }
    }

    public string MaximumAcross => _rules.MaximumPagesAcross.ToString(Culture);

    public string FloorNote { get; private set; } = string.Empty;
    public string FloorStraight { get; private set; } = string.Empty;
    public string FloorAdjusted { get; private set; } = string.Empty;
    public string FloorShort { get; private set; } = string.Empty;

    public ObservableCollection<Option> FilterOptions { get; } = [];
    public ObservableCollection<Option> ScopeOptions { get; } = [];
    public ObservableCollection<Option> FloorModeOptions { get; } = [];

    public ObservableCollection<Option> OrientationOptions { get; } = [];
    public ObservableCollection<Option> PaperOptions { get; } = [];
    public ObservableCollection<Option> MarginOptions { get; } = [];
    public ObservableCollection<Option> RepeatOptions { get; } = [];
    public ObservableCollection<RungRow> Rungs { get; } = [];
    public ObservableCollection<Option> OrderOptions { get; } = [];
    public ObservableCollection<Option> StuckOptions { get; } = [];
    public ObservableCollection<Option> ColumnWidthOptions { get; } = [];
    public ObservableCollection<SlotRow> HeaderSlots { get; } = [];
    public ObservableCollection<SlotRow> FooterSlots { get; } = [];
    public ObservableCollection<Option> Chips { get; } = [];
    public ObservableCollection<Option> OutputOptions { get; } = [];
    public ObservableCollection<Option> ByHandOrientation { get; } = [];
    public ObservableCollection<Option> ByHandPaper { get; } = [];
    public ObservableCollection<Option> ByHandMargins { get; } = [];

    public string PaperLine { get; private set; } = string.Empty;
    public string PageOrderLabel { get; private set; } = string.Empty;
    public int PageMapColumns { get; private set; } = 1;
    public IReadOnlyList<PageCell> PageMap { get; private set; } = [];
    public string Percent { get; private set; } = string.Empty;
    public IBrush PercentBrush { get; private set; } = Palette.Text(Tone.Ok);
    public IBrush MeterBrush { get; private set; } = Palette.Fill(Tone.Ok);
    public string FloorLegend { get; private set; } = string.Empty;
    public string SmallestText { get; private set; } = string.Empty;
    public string PagesText { get; private set; } = string.Empty;
    public string Said { get; private set; } = string.Empty;

    public Option GridlinesSwitch { get; private set; } = null!;
    public Option HeadingsSwitch { get; private set; } = null!;
    public Option MonoSwitch { get; private set; } = null!;

    public Option AcrossLess { get; private set; } = null!;
    public Option AcrossMore { get; private set; } = null!;

    public Option FitRowsSwitch { get; private set; } = null!;
    public Option WrapSwitch { get; private set; } = null!;
    public Option HiddenRowsSwitch { get; private set; } = null!;
    public Option HiddenColumnsSwitch { get; private set; } = null!;

    public bool HasPickedSlot => _pickedSlot is not null;
    public string HeaderFooterLine
    {
        get
        {
            static string Band(IEnumerable<SlotRow> slots) => string.Join("  ·  ", slots.Where(slot => slot.IsFilled).Select(slot => slot.Display));
            var top = Band(HeaderSlots);
            var bottom = Band(FooterSlots);
            return top.Length == 0 && bottom.Length == 0
                ? "Nothing at the top or bottom of the pages."
                : (top.Length > 0 ? "Top: " + top : "Nothing at the top") + ". " + (bottom.Length > 0 ? "Bottom: " + bottom : "Nothing at the bottom") + ".";
        }
    }

    public string SlotHint => _pickedSlot is null ? "Pick a box above first" : "Type what goes here";
    public string SlotText
    {
        // Reads and writes the picked slot's entry in the committed rules. Without a picked slot
        // it reads empty and ignores writes, and writing null stores an empty string.
        get => _pickedSlot is null ? string.Empty : Band(_rules, _pickedSlot)[_pickedSlot.Index];
        set { if (_pickedSlot is { } slot) Commit(rules => Band(rules, slot)[slot.Index] = value ?? string.Empty); }
    }

    public string OutputFolder { get => _outputFolder; private set => Set(ref _outputFolder, value); }
    public string OutputFolderPath => _outputFolderPath;

    /// The settings and the policy the current rules make.
    public (ExcelConversionSettings Settings, ConversionPolicy Policy) SpreadsheetRules() => (_rules.ToSettings(), _rules.ToPolicy());

    public void SetOutputFolder(string path)
    {
        // Keeps the full path for the run and a shortened form for display, then raises
        // WorkChanged.
        _outputFolderPath = path;
        OutputFolder = Shorten(path);
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
        Raise(nameof(CanConvert));
        WorkChanged?.Invoke();
    }

    public string OnlyTitle => _selected is null ? string.Empty : (_selected.Name + " only").ToUpper(Culture);
    /// <summary>
    /// Shows the solver's pages across for the selected sheet, or "1" when there is none.
    /// </summary>
    public string ByHandAcross => _selected?.Solved?.Arrangement.PagesAcross.ToString(Culture) ?? "1";

    public Option ByHandLess { get; private set; } = null!;
    public Option ByHandMore { get; private set; } = null!;
    public Option IncludeSwitch { get; private set; } = null!;
    public bool SelectedIsByHand => _selected is not null && _rules.Overrides.ContainsKey(_selected);

    public ICommand PutBack => new Act(() =>
    {
        // Removing the override hands the sheet back to the solver when Commit calls Resolve.
        if (_selected is { } sheet) Commit(rules => rules.Overrides.Remove(sheet));
    });

    public bool DrawerOpen { get => _drawerOpen; set => Set(ref _drawerOpen, value); }
    public ICommand ToggleDrawer => new Act(() => DrawerOpen = !DrawerOpen);

    public string IssueCount => Issues.Count.ToString(Culture);
    /// <summary>
    /// True only when there are sheets to convert and no issue of any kind is listed.
    /// </summary>
    public bool NothingToFlag => Issues.Count == 0 && SheetCount > 0;

    /// What to reopen: the file the last job's report was kept in.
    public string? LoadReportFile(string path)
    {
        // Returns null on success. Otherwise it returns a short reason: either that the file holds
        // no report, or the message of an IO, access or JSON error.
        try
        {
            if (ConversionJson.Deserialise<JobReport>(File.ReadAllText(path)) is { } report)
            {
                Load(report);
                return null;
            }
            return "the file holds no report";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return exception.Message;
        }
    }

    /// Reopen a job that has already been done: the rows are what the run found,
    /// and the output folder is the one it wrote to.
    public void Load(JobReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Clears the list and the selection before appending, then sets the output folder to the
        // parent of the first output path that has one.
        Workbooks.Clear();
        _engineIssues.Clear();
        _selected = null;
        Append(report);

        var folder = report.Items.SelectMany(item => item.OutputPaths).Select(ParentOf).FirstOrDefault(path => path.Length > 0);
        if (folder is not null) SetOutputFolder(folder);
    }

    /// Add the workbooks an inspection found to the list. Workbooks already
    /// listed keep their rows.
    public void Append(JobReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        WorkbookRow? firstAdded = null;
        foreach (var item in report.Items)
        {
            // A path that is already listed, compared ignoring case, keeps its row and is skipped.
            if (Workbooks.Any(book => book.SourcePath.Equals(item.SourcePath, StringComparison.OrdinalIgnoreCase))) continue;
            var solved = item.Inspection is not null;
            // For a workbook that did not open, the first issue at Error or above supplies the
            // failure text and the fix.
            var issue = item.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error);
            WorkbookRow? book = null;
            // The book variable is declared first so that Toggle and Remove refer to the row they
            // belong to. The sheet rows below use the same pattern.
            book = new WorkbookRow
            {
                Name = FileName(item.SourcePath),
                SourcePath = item.SourcePath,
                Failure = solved ? null : issue?.Explanation ?? "It could not be opened.",
                FailureFix = solved ? null : issue?.Remediation,
                HasExternalLinks = item.Inspection?.HasExternalLinks ?? false,
                Toggle = new Act(() => ToggleBook(book!)),
                Remove = new Act(() => RemoveWorkbook(book!)),
            };
            if (item.Inspection is { } inspection)
                foreach (var sheet in inspection.Sheets)
                {
                    // One brick, one meaning: a selection answers choose, the
                    // tick beside it answers include.
                    SheetRow? row = null;
                    row = new SheetRow
                    {
                        Workbook = book,
                        Sheet = sheet,
                        Choose = new Act(() => { if (row!.CanConvert) Select(row); }),
                        ToggleIncluded = new Act(() => { if (row!.CanConvert) Commit(rules => { if (!rules.LeftOut.Remove(row!)) rules.LeftOut.Add(row!); }); }),
                    };
                    book.Sheets.Add(row);
                    // Sheets that are hidden in the workbook and not empty start out left out, so
                    // they must be ticked before they are converted.
                    if (!sheet.IsVisible && !sheet.IsEmpty) _rules.LeftOut.Add(row);
                }
            Workbooks.Add(book);
            firstAdded ??= book;
            // Issues are kept only for books that opened. A failed book is reported through its
            // Failure text instead.
            if (solved) _engineIssues.Add((book, item.Issues));
        }

        // The output folder follows the files the first time only: once set, moving
        // the sources must not move the copies a second time.
        if (_outputFolderPath.Length == 0 && firstAdded is not null)
            SetOutputFolder(JoinPath(ParentOf(firstAdded.SourcePath), "Converted"));
        // Only when nothing is selected, the first convertible sheet is selected directly and its
        // workbook is opened. Resolve below then refreshes the controls and the preview for that
        // sheet.
        if (_selected is null && AllSheets.FirstOrDefault(sheet => sheet.CanConvert) is { } first)
        {
            first.Workbook.IsOpen = true;
            _selected = first;
            first.IsSelected = true;
        }
        Resolve();
        RaiseList();
    }

    // ── state ──

    public bool HasWorkbooks => Workbooks.Count > 0;
    public bool IsEmpty => Workbooks.Count == 0;
    public bool HasSelection => _selected is not null;

    /// The shared list commit: validate, keep, otherwise hold still.
    public void Commit(Action<Rules> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Works on a clone, so a change whose policy fails validation is dropped without touching
        // the current rules. On success the preview is discarded and every sheet is solved again.
        var next = _rules.Clone();
        change(next);
        if (next.ToPolicy().Validate().Count > 0) return;
        _rules = next;
        _peek = null;
        Resolve();
    }

    /// Show the result without keeping it: the designer's preview.
    public void Peek(Action<Rules> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Uses the same validation as Commit, but only the preview is redrawn; the sheet rows,
        // counts and options keep the committed rules.
        var next = _rules.Clone();
        change(next);
        if (next.ToPolicy().Validate().Count > 0) return;
        _peek = next;
        ShowSelected();
    }

    public void EndPeek()
    {
        // Does nothing when no preview is live, so calling it again is harmless.
        if (_peek is null) return;
        _peek = null;
        ShowSelected();
    }

    private void Select(SheetRow row)
    {
        // Picking another sheet drops the picked slot, then refreshes the options, slots and
        // preview for the new row.
        if (_selected is not null) _selected.IsSelected = false;
        _selected = row;
        row.IsSelected = true;
        _pickedSlot = null;
        RefreshOptions();
        RefreshSlots();
        ShowSelected();
        Raise(nameof(OnlyTitle));
        Raise(nameof(SelectedIsByHand));
        Raise(nameof(ByHandAcross));
        Raise(nameof(HasSelection));
    }

    private void ToggleBook(WorkbookRow book)
    {
        book.IsOpen = !book.IsOpen;
        RebuildTree();
    }

    private void SetFilter(string filter)
    {
        _filter = filter;
        RefreshOptions();
        RebuildTree();
    }

    private void SetScope(bool one)
    {
        _scopeOne = one;
        RefreshOptions();
        Raise(nameof(ScopeAll));
        Raise(nameof(ScopeOne));
    }

    private void PickSlot(SlotRow slot)
    {
        // Picking the slot that is already picked unpicks it.
        _pickedSlot = ReferenceEquals(_pickedSlot, slot) ? null : slot;
        RefreshSlots();
        RefreshOptions();
    }

    // ── solving ──

    private SolvedSheet SolveFor(SheetRow row, Rules rules)
    {
        var policy = rules.ToPolicy();
        var settings = rules.ToSettings();
        // A sheet set by hand is only evaluated with its fixed arrangement. Every other sheet is
        // solved by the policy.
        return rules.Overrides.TryGetValue(row, out var arrangement)
            ? PolicySolver.Evaluate(row.Sheet, arrangement, policy, settings)
            : PolicySolver.Solve(row.Sheet, policy, settings);
    }

    /// What the solver left standing, and what the sheet will do when it runs.
    public void Resolve()
    {
        foreach (var sheet in AllSheets)
        {
            // Sheets that cannot be converted are reset to no solution, no pages and no flags. For
            // the others, pages are pages across times pages down; for example, 2 across and 3
            // down give 6.
            if (!sheet.CanConvert) { sheet.Solved = null; sheet.Pages = 0; sheet.IsIncluded = false; sheet.Meta = sheet.NotConvertedMeta; sheet.Flags = []; continue; }
            var solved = SolveFor(sheet, _rules);
            var pagesDown = Down(sheet.Sheet, solved);
            sheet.Solved = solved;
            sheet.PagesDown = pagesDown;
            sheet.Pages = solved.Arrangement.PagesAcross * pagesDown;
            sheet.Standing = StandingOf(sheet, solved, _rules);
            sheet.IsIncluded = !_rules.LeftOut.Contains(sheet);
            // Meta joins an optional hidden marker with either the row summary or the reason the
            // sheet is not included.
            sheet.Meta = (sheet.IsHidden ? "hidden in the workbook · " : string.Empty)
                + (sheet.IsIncluded
                    ? RowMeta(solved, sheet.Pages)
                    : sheet.IsHidden ? "tick to include" : "left out");
            sheet.Flags = FlagsFor(sheet);
        }
        foreach (var book in Workbooks)
        {
            // A book's page total counts only included sheets, while its sheet count covers every
            // convertible sheet.
            var pages = book.Sheets.Where(sheet => sheet.IsIncluded).Sum(sheet => sheet.Pages);
            var converted = book.Sheets.Count(sheet => sheet.CanConvert);
            book.Meta = book.IsFailed ? "cannot be opened" : $"{Words.Plural(pages, "page")} · {Words.Plural(converted, "sheet")}";
        }

        // These run in this order only after every row has its new standing, so the tree, issues
        // and tallies all read fresh values.
        RebuildTree();
        RebuildIssues();
        RebuildRungs();
        RefreshOptions();
        RefreshSlots();
        ShowSelected();
        RefreshTally();
        Raise(nameof(FloorText));
        Raise(nameof(OnlyTitle));
        Raise(nameof(MaximumAcross));
        Raise(nameof(ByHandAcross));
        Raise(nameof(SelectedIsByHand));
        Raise(nameof(SlotText));
        WorkChanged?.Invoke();
    }

    private static Standing StandingOf(SheetRow row, SolvedSheet solved, Rules rules)
    {
        // Being set by hand wins over any solver result, and falling below the floor comes next.
        // Otherwise a sheet is straight through only when the solver changed nothing.
        if (rules.Overrides.ContainsKey(row)) return Standing.ByHand;
        if (!solved.ClearsFloor) return Standing.BelowFloor;
        return solved.Changes.Count == 0 ? Standing.StraightThrough : Standing.Adjusted;
    }

    private static string RowMeta(SolvedSheet solved, int pages)
    {
        // Example: a scale of 0.83 over 4 pages after the change "turned it landscape" gives "83%
        // · 4p · landscape".
        var head = $"{Pct(solved.Prediction.EffectiveScale)} · {pages.ToString(Culture)}p";
        var did = Did(solved);
        return did.Count == 0 ? head : head + " · " + string.Join(", ", did);
    }

    private static List<string> Did(SolvedSheet solved)
    {
        // Turns each change sentence into a short tag based on its opening words. A trim ending in
        // "twice" becomes "narrowest margins" and a spread becomes the number of pages across.
        // Sentences with any other opening are left out.
        var parts = new List<string>();
        foreach (var change in solved.Changes)
        {
            if (change.StartsWith("turned it ", StringComparison.Ordinal)) parts.Add(change["turned it ".Length..]);
            else if (change.StartsWith("trimmed", StringComparison.Ordinal)) parts.Add(change.EndsWith("twice", StringComparison.Ordinal) ? "narrowest margins" : "trimmed margins");
            else if (change.StartsWith("spread", StringComparison.Ordinal)) parts.Add(solved.Arrangement.PagesAcross.ToString(Culture) + " across");
            else if (change.StartsWith("moved it up to ", StringComparison.Ordinal)) parts.Add(change["moved it up to ".Length..]);
        }
        return parts;
    }

    private List<Flag> FlagsFor(SheetRow row)
    {
        var flags = new List<Flag>();
        // Sheets that are not included or not solved carry no flags.
        if (!row.IsIncluded || row.Solved is not { } solved) return flags;
        switch (row.Standing)
        {
            case Standing.ByHand: flags.Add(new Flag(Glyph.Hand, Tone.Info, "Set by hand")); break;
            case Standing.BelowFloor: flags.Add(new Flag(Glyph.Warn, Tone.Err, "Too small to read")); break;
            case Standing.Adjusted: flags.Add(new Flag(Glyph.Wand, Tone.Warn, "Adjusted: " + string.Join(", ", Did(solved)))); break;
        }
        if (row.Sheet.HiddenRowCount > 0 || row.Sheet.HiddenColumnCount > 0)
            flags.Add(new Flag(Glyph.Hidden, Tone.Warn, "Has hidden rows or columns"));
        if (row.Workbook.HasExternalLinks)
            flags.Add(new Flag(Glyph.Link, Tone.Info, "Pulls figures from other files"));
        return flags;
    }

    private static int Down(SheetInspection sheet, SolvedSheet solved)
    {
        var (paper, margins) = PageOf(solved.Arrangement);
        var height = PageGeometry.PrintableHeight(paper, margins);
        // Pages down is the used height at the solved scale divided by the printable height,
        // rounded up, and at least 1. A missing height also gives 1. Example: 2000 points at scale
        // 0.5 on 700 printable points gives ceil(1000 / 700) = 2.
        if (height <= 0 || sheet.UsedHeightPoints <= 0) return 1;
        return Math.Max(1, (int)Math.Ceiling(sheet.UsedHeightPoints * solved.Prediction.EffectiveScale / height));
    }

    private static (PaperSize Paper, PageMargins Margins) PageOf(Arrangement arrangement)
    {
        // Unknown paper falls back to A4, and landscape rotates it. Any margin preset other than
        // narrow or wide uses the normal margins.
        var paper = PageGeometry.FromChoice(arrangement.Paper, PageGeometry.A4);
        if (arrangement.Landscape) paper = paper.Rotated();
        var margins = arrangement.Margins switch
        {
            MarginPreset.Narrow => PageGeometry.NarrowMargins,
            MarginPreset.Wide => PageGeometry.WideMargins,
            _ => PageGeometry.NormalMargins
        };
        return (paper, margins);
    }

    // ── preview ──

    private void ShowSelected()
    {
        // With no selected sheet the sketch is cleared, and the stage properties are still raised
        // so that the view empties.
        if (_selected is not { } row) { Sketch = null; RaiseStage(); return; }
        var shown = Shown;
        // The stored solution is reused only while nothing is being previewed. During a preview
        // the sheet is solved again under the peek rules.
        var solved = _peek is null && row.Solved is { } current ? current : SolveFor(row, shown);
        var pagesDown = Down(row.Sheet, solved);
        var across = solved.Arrangement.PagesAcross;
        var pages = across * pagesDown;
        var (paper, margins) = PageOf(solved.Arrangement);
        var scale = solved.Prediction.EffectiveScale;
        var standing = StandingOf(row, solved, shown);
        var tone = Palette.ToneOf(standing);

        // The headers and footers come from the SHOWN rules too, so a preview
        // shows the whole page as it would print.
        Sketch = new PageSketch
        {
            PaperWidth = paper.WidthPoints,
            PaperHeight = paper.HeightPoints,
            Margins = margins,
            Scale = scale,
            ContentWidth = row.Sheet.UsedWidthPoints,
            Columns = Math.Max(1, row.Sheet.ColumnCount),
            Rows = Math.Max(1, row.Sheet.RowCount),
            RowHeight = row.Sheet.RowCount > 0 ? row.Sheet.UsedHeightPoints / row.Sheet.RowCount : 15,
            Gridlines = shown.Gridlines,
            Headings = shown.RowAndColumnHeadings,
            BlackAndWhite = shown.BlackAndWhite,
            RepeatHeader = shown.RepeatRows == RepeatHeadings.Auto,
            Header = [.. shown.Header.Select(code => Sample(code, row, 1, pages))],
            Footer = [.. shown.Footer.Select(code => Sample(code, row, 1, pages))]
        };

        PaperLine = $"{PaperName(solved.Arrangement.Paper)} · {(solved.Arrangement.Landscape ? "landscape" : "portrait")} · {solved.Arrangement.Margins.ToString().ToLowerInvariant()} margins";
        PageOrderLabel = $"{across.ToString(Culture)} × {pagesDown.ToString(Culture)}";
        PageMapColumns = Math.Min(across, 4);
        PageMap = BuildPageMap(across, pagesDown, shown.PageOrder);
        // The floor as a fraction of full size. In point mode it is the floor point size divided
        // by the sheet's smallest font, at most 1; for example, a 6 point floor with 10 point text
        // gives 0.6.
        var floor = shown.FloorKind == FloorKind.Percent ? shown.FloorPercent / 100 : Math.Min(1, shown.FloorPoint / Math.Max(1, row.Sheet.SmallestFontPoints));
        Percent = Pct(scale);
        PercentBrush = Palette.Text(tone);
        MeterBrush = Palette.Fill(tone);
        // The meter is 172 wide at full size and never thinner than 2 percent of that. The floor
        // mark stops at 99 percent of the width.
        MeterWidth = 172 * Math.Clamp(scale, 0.02, 1);
        FloorMark = new Thickness(172 * Math.Min(0.99, floor), 0, 0, 0);
        FloorLegend = shown.FloorKind == FloorKind.Percent
            ? "smallest " + Pct(floor)
            : "smallest " + shown.FloorPoint.ToString("0.#", Culture) + " pt";
        SmallestText = Math.Round(solved.Prediction.EffectivePointSize).ToString(Culture) + " point";
        PagesText = pages.ToString(Culture);
        Said = SaidFor(solved, standing, shown, floor);
        RaiseStage();
    }

    private void RaiseStage()
    {
        foreach (var key in new[] { nameof(Sketch), nameof(PaperLine), nameof(IsPreviewing), nameof(PageOrderLabel),
            nameof(PageMapColumns), nameof(PageMap), nameof(Percent), nameof(PercentBrush), nameof(MeterBrush),
            nameof(MeterWidth), nameof(FloorMark), nameof(FloorLegend), nameof(SmallestText), nameof(PagesText), nameof(Said) })
            Raise(key);
    }

    private static string SaidFor(SolvedSheet solved, Standing standing, Rules rules, double floor)
    {
        // Explains the standing in one sentence. A scale of 0.999 or more is described as full
        // size, and anything smaller that needed no change is described as readable.
        if (standing == Standing.ByHand) return "You set this sheet by hand, so the rules no longer apply to it.";
        if (standing == Standing.BelowFloor)
        {
            var belowFloor = rules.FloorKind == FloorKind.Percent
                ? Pct(floor)
                : rules.FloorPoint.ToString("0.#", Culture) + " point";
            return $"Even after everything the rules allow, this only reaches {Pct(solved.Prediction.EffectiveScale)} — smaller than your smallest size of {belowFloor}.";
        }
        if (solved.Changes.Count > 0) return "To keep the text readable, Quabelio " + Join(solved.Changes) + ".";
        return solved.Prediction.EffectiveScale >= 0.999
            ? "Fits as it is. Nothing is shrunk."
            : "Readable as it is: nothing needs changing.";
    }

    /// The miniature pages, in the order they print, capped at what fits a card.
    private static List<PageCell> BuildPageMap(int across, int down, PageOrderChoice order)
    {
        // Shows at most 4 columns and 5 rows. Numbering follows print order: across-then-down
        // counts along rows, and down-then-across counts down columns. Example: with 3 across and
        // 6 down, printing down first, the cell at row 0, column 1 is page 7.
        var columns = Math.Min(across, 4);
        var rows = Math.Min(down, 5);
        // Numbers appear only when the whole sheet has 24 pages or fewer.
        var numbered = across * down <= 24;
        var map = new List<PageCell>(columns * rows);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                var page = order == PageOrderChoice.OverThenDown ? r * across + c + 1 : c * down + r + 1;
                map.Add(new PageCell(numbered ? page.ToString(Culture) : string.Empty, page == 1, false));
            }
        // When pages continue below the 5 rows shown, one row of dot cells marks the rest.
        if (down > rows)
            for (var c = 0; c < columns; c++)
                map.Add(new PageCell("·", false, true));
        return map;
    }

    /// <summary>
    /// Renders header and footer codes for the preview. Doubled ampersands are first replaced by a
    /// placeholder character so the code replacements cannot read them, then turned back into a
    /// single &amp;. Example: "R&amp;&amp;D &amp;A" on sheet Costs gives "R&amp;D Costs". The date
    /// is today's, in the current culture.
    /// </summary>
    private static string Sample(string? code, SheetRow row, int page, int pages)
        => (code ?? string.Empty)
            .Replace("&&", "\u0001", StringComparison.Ordinal)
            .Replace("&A", row.Name, StringComparison.Ordinal)
            .Replace("&F", Path.GetFileNameWithoutExtension(row.Workbook.Name), StringComparison.Ordinal)
            .Replace("&P", page.ToString(Culture), StringComparison.Ordinal)
            .Replace("&N", pages.ToString(Culture), StringComparison.Ordinal)
            .Replace("&D", DateTime.Today.ToString("d MMM yyyy", Culture), StringComparison.Ordinal)
            .Replace("\u0001", "&", StringComparison.Ordinal);

    private void RefreshTally()
    {
        // Copies the counts into the floor tally texts, raises every count-based property, and
        // then refreshes the scope options.
        FloorStraight = StraightCount.ToString(Culture);
        FloorAdjusted = AdjustedCount.ToString(Culture);
        FloorShort = BelowCount.ToString(Culture);
        foreach (var key in new[] { nameof(SpreadsheetCount), nameof(ConvertibleCount), nameof(SheetCount), nameof(StraightCount), nameof(AdjustedCount), nameof(BelowCount),
            nameof(PageCount), nameof(JobLine), nameof(ConvertLabel), nameof(CanConvert), nameof(PagesLabel), nameof(StraightBand), nameof(AdjustedBand), nameof(BelowBand),
            nameof(FloorStraight), nameof(FloorAdjusted), nameof(FloorShort) })
            Raise(key);
        foreach (var option in ScopeOptions) option.Refresh(_rules);
    }

    // ── rows ──

    private bool Matches(SheetRow row) => row.IsIncluded
        ? _filter switch
        {
            "adjusted" => row.Standing is Standing.Adjusted or Standing.ByHand,
            "problem" => row.Standing == Standing.BelowFloor || row.Sheet.HiddenRowCount > 0 || row.Sheet.HiddenColumnCount > 0,
            _ => true
        }
        : _filter == "all";

    /// <summary>
    /// Under "all" every book is shown, and an open book lists all its sheets. Under the other
    /// filters a book appears only with a matching sheet, or under "problem" when it failed to
    /// open, and its matching sheets show whether the book is open or not. Left-out sheets match
    /// only "all".
    /// </summary>
    private void RebuildTree()
    {
        Tree.Clear();
        foreach (var book in Workbooks)
        {
            var shown = book.Sheets.Where(Matches).ToList();
            if (_filter != "all" && shown.Count == 0 && !(book.IsFailed && _filter == "problem")) continue;
            Tree.Add(book);
            if (!book.IsOpen && _filter == "all") continue;
            foreach (var sheet in _filter == "all" ? book.Sheets : shown) Tree.Add(sheet);
            // A book that failed to open gets its failure text as a line of its own.
            if (book.Failure is not null) Tree.Add(new FailureLine(book.Failure));
        }
    }

    // ── words and paths ──

    private static string Pct(double scale) => Math.Round(scale * 100).ToString(Culture) + "%";

    /// <summary>
    /// Example: ["turned it landscape", "trimmed the margins"] gives "turned it landscape and
    /// trimmed the margins", and an empty list gives "changed nothing".
    /// </summary>
    private static string Join(IReadOnlyList<string> changes) => changes.Count switch
    {
        0 => "changed nothing",
        1 => changes[0],
        _ => string.Join(", ", changes.Take(changes.Count - 1)) + " and " + changes[^1]
    };

    /// <summary>
    /// Any choice not listed here reads as A4.
    /// </summary>
    private static string PaperName(PaperChoice paper) => paper switch
    {
        PaperChoice.A5 => "A5",
        PaperChoice.A3 => "A3",
        PaperChoice.Letter => "US Letter",
        PaperChoice.Legal => "US Legal",
        _ => "A4"
    };

    /// <summary>
    /// Uses "/" only when the parent has forward slashes and no backslash. Example: "/data/in"
    /// gives "/data/in/Converted", and an empty parent gives just the child.
    /// </summary>
    private static string JoinPath(string parent, string child)
        => parent.Length == 0
            ? child
            : parent + (parent.Contains('/', StringComparison.Ordinal) && !parent.Contains('\\', StringComparison.Ordinal) ? "/" : "\\") + child;

    /// <summary>
    /// No separator, or a separator only at the start, gives an empty string. Example: "/a.xlsx"
    /// and "a.xlsx" both give "".
    /// </summary>
    private static string ParentOf(string path)
    {
        var index = path.LastIndexOfAny(['\\', '/']);
        return index <= 0 ? string.Empty : path[..index];
    }

    /// <summary>
    /// Returns the last non-empty segment, so a trailing separator is ignored.
    /// </summary>
    private static string FileName(string path)
        => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;

    /// <summary>
    /// Example: "D:\Work\Client\Out" keeps its last two parts as "…\Client\Out". A path of two
    /// parts or fewer is shown as it is.
    /// </summary>
    private static string Shorten(string folder)
    {
        var parts = folder.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 2 ? "…\\" + string.Join('\\', parts[^2..]) : folder;
    }

    /// <summary>
    /// Captured once when the type loads, so all formatting here uses the culture that was current
    /// at that moment.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Matched as prefixes with ordinal comparison. RebuildIssues skips any engine issue whose rule
    /// id starts with one of these.
    /// </summary>
    private static readonly string[] RecomputedLive =
        ["XL-POLICY-", "XL-ALL-SHEETS-BELOW-FLOOR", "XL-CANNOT-FIT", "XL-SMALL-PRINT", "XL-HIDDEN-ROWS-", "XL-HIDDEN-COLUMNS-", "XL-COMBINED-PAGE-COUNT"];

    private static readonly IBrush Secondary = new SolidColorBrush(Color.Parse("#667085"), 1).ToImmutable();
}
