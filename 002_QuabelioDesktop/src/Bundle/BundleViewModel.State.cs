/*
 * Holds the bundle view model's state and runs its template picker, document selection and
 * reordering. FillPicker rebuilds the country bar and template groups from _allTemplates,
 * _pickerCountry, _templateSearch and _pickerSelected. Each item's closures feed back into the
 * selection or into UseTemplate, and RaisePicked refreshes the bindings for the picked template.
 * The constructor compares a JSON snapshot of the settings on every property change to decide
 * whether the work changed. Selection keeps the picked rows (IsPicked, with an anchor) apart from
 * the one row shown (_selected). The public move and remove methods do nothing while _isBusy,
 * record an undo through Toast, change Sections and then call Changed(true).
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// The template in use; Item compares it with each template's name, ignoring case under the
    /// current culture, to mark which one is current.
    /// </summary>
    private string _templateName = "Standard bundle";
    private string _templateSnapshot = "";

    public ObservableCollection<object> ListEntries { get; private set; } = [];
    public ObservableCollection<object> TableEntries { get; private set; } = [];

    #region template picker

    private string _search = "";

    /// <summary>
    /// Fills the country bar and the template groups: by heading for a country, flat for your own
    /// groups, and by group for a search, where the first match is selected if nothing is.
    /// </summary>
    private void FillPicker()
    {
        // The groups come from the templates actually here. Your folder's own first,
        // then your firm's, then what ships.
        var groups = new List<string>();
        // The own and firm groups join the bar only when at least one template belongs to them, so
        // the bar never offers an empty group of that kind.
        if (_allTemplates.Any(IsYours)) groups.Add(YoursGroup);
        if (_allTemplates.Any(IsFirms)) groups.Add(FirmGroup);
        groups.AddRange(BuiltinTemplates.Countries);
        // A remembered group that is no longer in the list falls back to Australia, so the picker
        // always stands on a group it can show.
        if (!groups.Contains(_pickerCountry))
            _pickerCountry = "Australia";

        // Trimmed, so a search of spaces alone counts as no search.
        var search = _templateSearch.Trim();
        TemplateCountries.Clear();
        foreach (var chosen in groups)
        {
            // A country button is highlighted only when there is no search. With a search, no
            // group in the bar is marked. Each button's handler captures its own loop value, so it
            // switches to its own group.
            TemplateCountries.Add(new TemplateCountry(chosen, InGroup(chosen).Count(),
                                                      search.Length == 0 && chosen == _pickerCountry,
                                                      () => { SwitchCountry(chosen); RaisePicked(); }));
        }

        TemplateGroups.Clear();

        if (search.Length > 0)
        {
            // Empty pieces are dropped, so "tax  court" gives the two words "tax" and "court", and
            // Matches needs both.
            var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            foreach (var chosen in groups)
            {
                // A search covers every group, not just the one the bar stands on. Groups with no
                // match are left out.
                var matching = InGroup(chosen).Where(template => Matches(template, words)).ToList();
                if (matching.Count > 0)
                    TemplateGroups.Add(new TemplateGroup(chosen, [.. matching.Select(template => Item(template, Subline(template)))]));
            }
        }
        else if (_pickerCountry is YoursGroup or FirmGroup)
        {
            // Own and firm templates show as one untitled group, and each one carries its region
            // and court in its subline.
            TemplateGroups.Add(new TemplateGroup("", [.. InGroup(_pickerCountry).Select(template => Item(template, Subline(template)))]));
        }
        else
        {
            // A country shows one group per heading, in order of first appearance. When any
            // template under a heading has a region, the heading is that region, so each item
            // shows its court. When none has one, the heading is already the court, so the subline
            // is empty.
            foreach (var heading in InGroup(_pickerCountry).Select(Heading).Distinct())
            {
                var inHeading = InGroup(_pickerCountry).Where(template => Heading(template) == heading).ToList();
                var byRegion = inHeading.Any(template => template.Region.Length > 0);
                TemplateGroups.Add(new TemplateGroup(heading, [.. inHeading.Select(template => Item(template, byRegion ? template.Court : ""))]));
            }
        }

        if (search.Length > 0)
        {
            // After a search, the first match is selected when no shown item is selected, so the
            // details panel has something to show. _pickerSelected is updated as well, so the
            // choice survives the next rebuild.
            var matches = TemplateGroups.SelectMany(group => group.Items).ToList();

            if (matches is { Count: > 0 } && !matches.Any(item => item.IsSelected))
            {
                _pickerSelected = matches[0].Name;
                matches[0].IsSelected = true;
            }
        }

        RaisePicked();
    }

    /// <summary>
    /// Templates whose country is "General" go under an empty heading. Others go under their
    /// region, or under their court when they have no region.
    /// </summary>
    private static string Heading(BundleTemplate template)
        => template.Country == "General" ? ""
         : template.Region.Length > 0 ? template.Region
         : template.Court;

    /// <summary>
    /// The three flags compare names ignoring case: the default template, the one in use, and the
    /// one highlighted in the picker.
    /// </summary>
    private TemplateItem Item(BundleTemplate template, string subline)
    {
        // The closure keeps every handler's own template across the picker's rebuilds.
        var ours = string.Equals(template.Name, _defaultTemplate, StringComparison.CurrentCultureIgnoreCase);
        var current = string.Equals(template.Name, _templateName, StringComparison.CurrentCultureIgnoreCase);
        var selected = string.Equals(template.Name, _pickerSelected, StringComparison.CurrentCultureIgnoreCase);
        var chosen = template;
        return new TemplateItem(template, subline, ours, current, selected,
                                select: () =>
        {
            // Chosen, not used: the panel below shows it, and "Use it" is what does.
            _pickerSelected = chosen.Name;
            // Only the chosen item stays selected, across every group shown, not just its own
            // group.
            foreach (var item in TemplateGroups.SelectMany(group => group.Items))
            {
                item.IsSelected = item.Name == chosen.Name;
            }
            RaisePicked();
        },
                                  apply: () => UseTemplate(chosen));
    }

    /// <summary>Stands the picker on another group: a country, or your own or your firm's templates.</summary>
    private void SwitchCountry(string country)
    {
        // The search is not cleared, so while a search is active the bar still shows no
        // highlighted group.
        _pickerCountry = country;
        FillPicker();
    }

    /// <summary>Whether every word of a search is in the template's name, court, region, country or description.</summary>
    private static bool Matches(BundleTemplate template, IReadOnlyList<string> words) =>
        words.All(word => new[] { template.Name, template.Court, template.Region, template.Country, template.Description }
            .Any(part => part.Contains(word, StringComparison.CurrentCultureIgnoreCase)));

    /// <summary>Where a template is from, under its name where the heading does not say it: its region and court.</summary>
    private static string Subline(BundleTemplate template) =>
        string.Join(" · ", new[] { template.Region, template.Court }.Where(part => part.Length > 0));

    /// <summary>
    /// Raises every property that describes the picked template or the empty result, so bindings
    /// re-read them after a pick, a search or a group change.
    /// </summary>
    private void RaisePicked()
    {
        foreach (var property in new[]
        {
            nameof(PickerNothingFound), nameof(PickerNothingFoundText),
            nameof(HasPicked), nameof(PickedName), nameof(PickedWhere), nameof(PickedDescription),
            nameof(PickedHasDescription), nameof(PickedKicker),
            nameof(PickedCourt), nameof(PickedHasCourt),
            nameof(PickedFacts), nameof(PickedSections), nameof(PickedHasSections),
            nameof(PickedSource), nameof(PickedHasSource), nameof(PickedHasLink), nameof(PickedIsCurrent), nameof(UsePickedLabel),
        })
            Raise(property);
    }

    #endregion

    #region output choices

    private string _pickedMarking = "";

    private string _title = "Bundle";
    private string _coverTop = "";
    private string _coverBottom = "";
    private string _marking = "";

    private string _fileName = "";
    private string _prefix = "";
    private string _start = "1";
    private bool _cover = true;
    private bool _index = true;
    private bool _sectionDividers = true;
    private bool _links = true;

    private bool _numberPages = true;

    private string _separator = "";
    private string _tabPrefix = "";
    private string _firstTab = "1";
    private string _tabWording = "";
    private string _volumePages = "500";
    private string _indexHeading = "INDEX";
    private string _indexSubheading = "";
    private bool _makeRoom = true;
    private double _numberSize = 11;
    private string _sectionLabel = "SECTION";
    private bool _indexEveryVolume = true;
    private int _nextColumn = 1;
    private string _digits = "0";
    private bool _pageLabels = true;
    private string _watermark = "";
    private string _volumeMegabytes = "30";
    private bool _linkFiles = true;
    private string _coverLogo = "";
    private FilingDetails _filing = new();

    private string _watermarkPicture = "";
    private double _watermarkStrength = 0.15;
    private string _ownIndex = "";
    private string _ownIndexFrom = "";
    /// <summary>
    /// The keys are compared ordinally, so two keys that differ only in case are separate entries.
    /// </summary>
    private Dictionary<string, CoverLineKind> _coverLooks = new(StringComparer.Ordinal);
    private string _deponent = "";
    private string _sworn = "";
    private string _before = "";
    private string _objectionNote = "(subject to objection)";
    private bool _noteChanges = true;
    private bool _linkVolumes = true;

    public IReadOnlyList<Choice> BookmarkTitleOptions { get; private set; } = [];
    public IReadOnlyList<Choice> MarginOptions { get; private set; } = [];
    public IReadOnlyList<Choice> MarginSpacingOptions { get; private set; } = [];
    public IReadOnlyList<Choice> StrengthChoices { get; private set; } = [];
    public IReadOnlyList<Choice> WordMarkupOptions { get; private set; } = [];
    public IReadOnlyList<Choice> PaperOptions { get; private set; } = [];

    #endregion

    #region state

    /// <summary>
    /// The starting tab and panel. Show switches the tab to "document" when a row is shown.
    /// </summary>
    private string _tab = "book";
    private string _expanded = "cover";
    public IReadOnlyList<Choice> StyleOptions { get; private set; } = [];
    public IReadOnlyList<Choice> PositionSpots { get; private set; } = [];
    public IReadOnlyList<Choice> SizeOptions { get; private set; } = [];
    public IReadOnlyList<Choice> ColourOptions { get; private set; } = [];
    public IReadOnlyList<Choice> NumberFromOptions { get; private set; } = [];
    public IReadOnlyList<Choice> FrontOptions { get; private set; } = [];
    public IReadOnlyList<Choice> SectionLabelOptions { get; private set; } = [];
    public IReadOnlyList<Choice> SeparateSwitches { get; private set; } = [];
    public ObservableCollection<ExtraRow> FrontPages { get; } = new();
    public ObservableCollection<ExtraRow> BackPages { get; } = new();

    public ObservableCollection<IndexColumnRow> Columns { get; } = new();
    #endregion

    #region templates

    /// <summary>Every template the picker could offer: your folder, your firm’s, the ones that ship.</summary>
    private IReadOnlyList<BundleTemplate> _allTemplates = System.Array.Empty<BundleTemplate>();

    /// <summary>
    /// Starts with the same name as _templateName. Item marks the matching template as the default.
    /// </summary>
    private string _defaultTemplate = "Standard bundle";

    /// <summary>Where the picker is: a country from the bar or one of your own groups.</summary>
    private string _pickerCountry = "";
    /// <summary>
    /// The name of the template highlighted in the picker. It can differ from the one in use until
    /// "Use it" applies it.
    /// </summary>
    private string _pickerSelected = "";

    /// <summary>The word the picker filters by; "" is no filter at all.</summary>
    private string _templateSearch = "";


    public ObservableCollection<TemplateCountry> TemplateCountries { get; } = new();
    public ObservableCollection<TemplateGroup> TemplateGroups { get; } = new();

    #endregion

    #region running

    /// <summary>
    /// The running process's path, or "" when it is unknown. Attach replaces it.
    /// </summary>
    private string _hostExecutable = Environment.ProcessPath ?? "";
    public StopSwitch Stops { get; } = new();

    private string _busyLine = "";
    private string _statusLine = "";
    private string _outputFolderPath = "";
    private string _outputFolder = "Choose a folder";
    private readonly List<IssueRow> _importNotes = new();
    private IReadOnlyList<PreflightFinding> _findings = [];

    /// <summary>
    /// The tick handler stops the timer before refreshing, so each start of the timer yields a
    /// single RefreshNow, 250 ms later.
    /// </summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// The last serialized settings. The PropertyChanged handler compares against it to tell real
    /// setting changes from the rest.
    /// </summary>
    private string _settingsSeen = "";


    public ToastModel Toast { get; set; } = new();

    #endregion

    #region model

    public ObservableCollection<SectionRow> Sections { get; } = new();
    public ObservableCollection<BundleIssue> Issues { get; private set; } = new();

    private List<string> _blocking = new();

    public ObservableCollection<string> BlockedLines { get; } = new();
    public string ResultHeadline { get; private set; } = "";
    public string ResultDetail { get; private set; } = "";
    public ObservableCollection<ResultRow> ResultRows { get; } = new();
    public ObservableCollection<LegendLine> CheckLines { get; } = new();
    public IReadOnlyList<string> MadeFiles { get; private set; } = [];
    public string SeparateLine { get; private set; } = "";

    #endregion

    /// <summary>
    /// Order matters here. The choices and the Preview exist before the handlers that use them. The
    /// default template is applied quietly. The settings baseline is taken last, so the applied
    /// template counts as the starting point and not as unsaved work.
    /// </summary>
    public BundleViewModel(Func<(ExcelConversionSettings, ConversionPolicy)>? spreadsheetRules = null, TemplateStore? templates = null)
    {
        // Without rules from the caller, each call returns the "inside another document" preset
        // and a default ConversionPolicy.
        _spreadsheetRules = spreadsheetRules ?? (() => (ConversionPresets.CreateInsideAnotherDocument(), new ConversionPolicy()));
        _templates = templates ?? new TemplateStore((string?)null);
        BuildChoices();
        Preview = new BundlePreviewModel(PreviewRequestNow, SelectOrder);
        _settle.Tick += (_, _) => { _settle.Stop(); RefreshNow(); };
        // This fires only when sections are added, removed or moved. A document moving inside a
        // section does not raise it, so the move methods call Changed(true) themselves.
        Sections.CollectionChanged += (_, _) => StructureChanged();

        // Only a change to the settings marks the work unsaved; selection and the picker's state do not.
        PropertyChanged += (_, _) =>
        {
            // Every property change serializes the settings. An identical string means only
            // selection or picker state changed, and nothing else happens.
            var settings = SettingsNow();
            if (settings == _settingsSeen)
                return;

            _settingsSeen = settings;
            Preview.Invalidate();
            // While a template is being applied, the preview is still invalidated. WorkChanged and
            // RefreshTemplateState are held back.
            if (!_applying)
            {
                WorkChanged?.Invoke();
                RefreshTemplateState(false);
            }
        };

        ApplyTemplate(_templates.Default, quietly: true);
        RefreshTemplates();
        _settingsSeen = SettingsNow();
    }

    /// <summary>The settings that mark the work changed: the options, the output folder and the file name.</summary>
    private string SettingsNow()
        => JsonSerializer.Serialize(new { Opts = OwnOptions(), Out = _outputFolderPath, File = _fileName }, LocalStore.Json);

    #region JobSide

    public IDialogs? Dialogs { get; set; }

    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }


    /// <summary>
    /// Replaces the host and the executable path that the field defaulted to.
    /// </summary>
    public void Attach(IBundleHost host, string hostExecutable)
    {
        _host = host;
        _hostExecutable = hostExecutable;
    }

    #endregion


    /// <summary>
    /// The preview opens and follows the index only when the value actually changes to true.
    /// Closing the table leaves the preview as it is.
    /// </summary>
    public bool IndexTableOpen { get => _indexTable; set { if (Set(ref _indexTable, value) && value) { Preview.IsOpen = true; Preview.Follow(PreviewTopic.Index); } } }

    /// <summary>
    /// Each read of these properties builds a new Act.
    /// </summary>
    public ICommand OpenIndexTable => new Act(() => IndexTableOpen = true);
    public ICommand CloseIndexTable => new Act(() => IndexTableOpen = false);

    #region selection

    /// <summary>Every document in the bundle, in section order.</summary>
    public IEnumerable<DocumentRow> Documents => Sections.SelectMany(section => section.Documents);

    /// <summary>
    /// Walks every section on each read.
    /// </summary>
    public bool HasDocuments => Documents.Any();
    public bool IsEmpty => !HasDocuments;

    public DocumentRow? Selected => _selected;
    public bool HasSelection => _selected is not null;
    public bool NoSelection => _selected is null;
    /// <summary>
    /// False when nothing is selected.
    /// </summary>
    public bool SelectedNeedsDecision => _selected?.NeedsDecision is true;

    /// <summary>Picks the document and shows it.</summary>
    public void Select(DocumentRow row)
        => Select(row, showIt: true);

    /// <summary>Picks the document alone unless it is already picked, and shows it in the preview.</summary>
    public void Select(DocumentRow row, bool showIt)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (!row.IsPicked)
        {
            Unpick();
            row.IsPicked = true;
            _anchor = row;
            RaisePicks();
        }

        Show(row, showIt);
        Revealing?.Invoke(row);
    }

    /// <summary>
    /// The previous row's IsSelected is cleared first, so at most one row carries the flag.
    /// </summary>
    private void Show(DocumentRow? row, bool showIt)
    {
        if (_selected is not null)
            _selected.IsSelected = false;
        _selected = row;
        if (row is not null)
            row.IsSelected = true;
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Raise(nameof(NoSelection));
        Raise(nameof(SelectedNeedsDecision));

        // The tab switches only when asked and the index table is not open, so an open table stays
        // in view.
        if (showIt && !IndexTableOpen)
            Tab = "document";

        Preview.Invalidate();
    }

    /// <summary>
    /// Like Show(null), but it neither changes the tab nor invalidates the preview.
    /// </summary>
    private void Deselect()
    {
        if (_selected is not null)
            _selected.IsSelected = false;
        _selected = null;
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Raise(nameof(NoSelection));
        Raise(nameof(SelectedNeedsDecision));
    }

    #endregion

    #region order

    /// <summary>The order of the sections and their documents, and a way back to it.</summary>
    private Action OrderSnapshot()
    {
        // Keeps the section objects and copies of their document lists, not the rows' contents.
        // Restoring clears and refills the same objects, so sections added since are dropped and
        // sections removed since come back.
        var sections = Sections.Select(section => (section, documents: section.Documents.ToList()))
                               .ToList();

        return () =>
        {
            Sections.Clear();
            foreach (var (section, documents) in sections)
            {
                section.Documents.Clear();
                foreach (var row in documents)
                    section.Documents.Add(row);
                Sections.Add(section);
            }
            Changed(true);
        };
    }

    /// <summary>Up or down: within this section, or to the head of the next or the end of the previous.</summary>
    public void MoveDocument(DocumentRow row, int direction)
    {
        // A row that is in no section is ignored.
        if (_isBusy || Sections.FirstOrDefault(section => section.Documents.Contains(row)) is null)
            return;

        if (!CanStep(row, direction))
            return;

        // The snapshot is taken before the step, so its undo returns the order from before the
        // move.
        Toast.Remember($"Moved “{row.Title}”", OrderSnapshot());
        Step(row, direction);
        Changed(true);
    }

    /// <summary>Whether the row has anywhere to go.</summary>
    private bool CanStep(DocumentRow row, int direction)
    {
        var section = Sections.FirstOrDefault(section => section.Documents.Contains(row));
        if (section is null)
            return false;

        // Row 2 of a three-row section moving down gives 3, which is past the end. It can still
        // move if a later section exists, and lands at that section's head.
        var within = section.Documents.IndexOf(row) + direction;
        var sectionAt = Sections.IndexOf(section);

        if (within >= 0 && within < section.Documents.Count)
            return true;

        return direction < 0
            ? sectionAt > 0
            : direction > 0 && sectionAt < Sections.Count - 1;
    }

    /// <summary>
    /// One move, including across a section boundary: the last of a section moves to the head of
    /// the next, the way an ordered list over everything reads.
    /// </summary>
    private void Step(DocumentRow row, int direction)
    {
        var section = Sections.FirstOrDefault(candidate => candidate.Documents.Contains(row));
        if (section is null)
            return;

        var within = section.Documents.IndexOf(row);
        var sectionAt = Sections.IndexOf(section);

        // A step goes at most one section across. If the neighbouring section is empty, the row
        // lands there. Moving up from the first row appends the row to the previous section, and
        // moving down from the last row puts it at the head of the next.
        var to = within + direction;
        if (to >= 0 && to < section.Documents.Count)
        {
            section.Documents.Move(within, to);
        }
        else if (direction < 0 && sectionAt > 0)
        {
            section.Documents.RemoveAt(within);
            Sections[sectionAt - 1].Documents.Add(row);
        }
        else if (direction > 0 && sectionAt < Sections.Count - 1)
        {
            section.Documents.RemoveAt(within);
            Sections[sectionAt + 1].Documents.Insert(0, row);
        }
    }

    /// <summary>The documents dragged, wherever they are, placed near one or into an empty section.</summary>
    public void MoveDocumentsNear(IReadOnlyList<DocumentRow> rows, SectionRow? section, DocumentRow? anchor, bool after)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // In document order: dragging a selection in list order would scramble it.
        var all = Documents.ToList();
        // Rows no longer in the bundle are dropped. The rest are sorted by document order, so
        // picks made as C then A move as A, C.
        var moving = rows.Where(all.Contains).OrderBy(row => all.IndexOf(row)).ToList();
        // Dropping the rows next to one of themselves does nothing.
        if (_isBusy || moving.Count == 0 || (anchor is not null && moving.Contains(anchor)))
            return;

        // Next to a document means its own section.
        var target = anchor is not null
            ? Sections.FirstOrDefault(candidate => candidate.Documents.Contains(anchor))
            : section;
        // The anchor decides the target section. Without an anchor, the section passed in is used
        // only if it is still in the list.
        if (target is null || !Sections.Contains(target))
            return;

        Toast.Remember(moving.Count == 1 ? $"Moved “{moving[0].Title}”" : $"Moved {Quabelio.Desktop.Tools.Words.Plural(moving.Count, "document")}", OrderSnapshot());

        foreach (var row in moving)
            Sections.FirstOrDefault(candidate => candidate.Documents.Contains(row))?.Documents.Remove(row);

        // The index is taken after the rows are removed, so it fits the shortened list. Take [A,
        // B, X, C] with B and C moving before X: removal leaves [A, X], the index is 1, and the
        // result is [A, B, C, X]. Without an anchor, the rows go to the head of the section.
        var index = anchor is null ? 0 : target.Documents.IndexOf(anchor) + (after ? 1 : 0);
        foreach (var row in moving)
            target.Documents.Insert(Math.Clamp(index++, 0, target.Documents.Count), row);

        Changed(true);
    }

    /// <summary>A section dropped at another place in the list.</summary>
    public void MoveSectionTo(SectionRow section, int index)
    {
        if (!_isBusy && Sections.Contains(section))
        {
            Toast.Remember($"Moved the section “{section.Title}”", OrderSnapshot());
            ListMoves.MoveTo(Sections, section, index);
            Changed(true);
        }
    }

    /// <summary>The document leaves the bundle's list; its file is untouched.</summary>
    public void RemoveDocument(DocumentRow row)
    {
        if (_isBusy || Sections.FirstOrDefault(section => section.Documents.Contains(row)) is not { } section)
            return;

        // The position is kept both for the undo and for choosing which row to select next.
        var position = section.Documents.IndexOf(row);
        section.Documents.Remove(row);
        row.IsPicked = false;
        RaisePicks();

        if (ReferenceEquals(row, _selected))
        {
            Deselect();
            // The place it left, so whoever was moving it sees where it went.
            if ((section.Documents.ElementAtOrDefault(Math.Min(position, section.Documents.Count - 1))
                ?? Documents.FirstOrDefault()) is { } next)
                Select(next, showIt: false);
        }

        Changed(true);
        // This undo comes from the toast's own action, not from an order snapshot, so it only puts
        // this one row back.
        Toast.Show($"Took “{row.Title}” out of the bundle. The file itself is untouched.", "Undo",
                   () =>
                   {
                       // The section is appended again if it has left the list since. The insert
                       // position is capped so a shorter section still takes the row.
                       if (!Sections.Contains(section))
                           Sections.Add(section);
                       section.Documents.Insert(Math.Min(position, section.Documents.Count), row);
                       Select(row, showIt: false);
                       Changed(true);
                   }, Tone.Info, 6);
    }

    /// <summary>A whole section up or down; its documents keep their order.</summary>
    public void MoveSection(SectionRow section, int direction)
    {
        var from = Sections.IndexOf(section);
        var to = from + direction;
        // Only a target inside the list moves the section. Its documents move with it unchanged.
        if (!_isBusy && to >= 0 && to < Sections.Count)
        {
            Toast.Remember($"Moved the section “{section.Title}”", OrderSnapshot());
            Sections.Move(from, to);
            Changed(true);
        }
    }

    #endregion
}
