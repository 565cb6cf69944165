/*
 * Converts between the bundle form and the engine's BundleOptions, builds the BundlePlan from the
 * section list, assembles what the preview draws, and backs the template picker's card. OwnOptions
 * reads the private fields and the Columns list into a fresh options object, and ApplyOptions
 * writes an options object back into the same fields while _applying is raised, then notifies once
 * at the end. PreviewRequestNow pairs each document row with the plan's placed entries by a
 * running count, so it walks Sections in the same order Plan lists them. The picker properties
 * each look the highlighted template up again in _allTemplates by name, so none of them caches a
 * result.
 */
using System.Globalization;
using Act = Quabelio.Desktop.Conversion.Act;
using Observable = Quabelio.Desktop.Conversion.Observable;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Text.Json;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// Drives the bundle view: turns the form and its document list into the engine's
/// bundle options and plan.
/// </summary>
public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>Everything needed to build a bundle exactly as the form sits.</summary>
    private BundleOptions OwnOptions()
    {
        // Label finds the column by key and trims its label, using the fallback when the column is
        // missing or the label is blank after trimming; for example, a "date" label of "  " yields
        // "DATE".
        string Label(string key, string fallback) => Columns.FirstOrDefault(column => column.Key == key)?.Label.Trim() is { Length: > 0 } value ? value : fallback;
        // A key with no matching column counts as hidden.
        bool Shown(string key) => Columns.FirstOrDefault(column => column.Key == key)?.Show ?? false;

        // Only five keys become flags here; the "title" column is used only for its label, in
        // IndexLabels below.
        var columns = IndexColumns.None;
        if (Shown("tab")) columns |= IndexColumns.Tab;
        if (Shown("id")) columns |= IndexColumns.DocumentId;
        if (Shown("date")) columns |= IndexColumns.Date;
        if (Shown("page")) columns |= IndexColumns.Page;
        if (Shown("range")) columns |= IndexColumns.PageRange;

        // Blank texts fall back to defaults ("Bundle", "INDEX", "(subject to objection)"). Cover
        // line looks are kept only for keys still among the bottom cover lines. A volume limit is
        // parsed only when its switch is on and its text is not flagged bad, otherwise it is 0.
        // Digits accept plain digits only (NumberStyles.None rejects signs and spaces) and are
        // clamped, so "12" becomes 9 and "x" becomes 0. An empty filing becomes null, and a bad
        // start number becomes 1.
        var options = new BundleOptions
        {
            Title = _title.Trim().Length > 0 ? _title.Trim() : "Bundle",
            CoverTop = Lines(_coverTop), CoverBottom = Lines(_coverBottom),
            CoverLineLooks = _coverLooks
                .Where(pair => Lines(_coverBottom).Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value),
            Marking = _marking.Trim(), Cover = _cover, Index = _index,
            LinkIndex = _links,
            SectionDividers = _sectionDividers,
            SectionDividerLabel = _sectionLabel.Trim(),
            TabDividers = _tabDividers,
            NumberPages = _numberPages, NumberFrom = _numberFrom, NumberSeparator = _separator,
            NumberSize = _numberSize, NumberColour = _numberColour,
            TabPrefix = _tabPrefix, FirstTab = FirstTabNumber, TabDividerWording = _tabWording,
            FrontPages = [.. FrontPages.Select(row => row.Path)], FrontPagesAt = _frontAt,
            BackPages = [.. BackPages.Select(row => row.Path)],
            IndexColumns = columns,
            IndexInEveryVolume = _indexEveryVolume, DoubleSided = _doubleSided, SaveSeparately = _separate,
            CustomColumns = [.. Columns.Where(column => column.IsCustom)
                .Select(column => new CustomColumn(column.Key, column.Label.Trim()) { Show = column.Show })],
            IndexLabels = new IndexLabels
            {
                Heading = _indexHeading.Trim().Length > 0 ? _indexHeading.Trim() : "INDEX",
                Subheading = _indexSubheading.Trim().Length > 0 ? _indexSubheading.Trim() : null,
                Tab = Label("tab", "TAB"), DocumentId = Label("id", "DOC ID"),
                Document = Label("title", "DOCUMENT"), Date = Label("date", "DATE"),
                Page = Label("page", "PAGE"), PageRange = Label("range", "PAGES"),
            },
            MaximumPagesPerVolume = _volumes && !VolumePagesBad ? int.Parse(_volumePages, CultureInfo.InvariantCulture) : 0,
            WhiteBehindNumbers = _whiteBox, MakeRoomForNumbers = _makeRoom,
            NumberDigits = int.TryParse(_digits, NumberStyles.None, CultureInfo.InvariantCulture, out var digits) ? Math.Clamp(digits, 0, 9) : 0,
            PageLabels = _pageLabels, RomanFrontPages = _romanFront, RestartEachVolume = _restartVolumes,
            MarginLetters = _marginLetters, MarginLetterSpacing = _marginSpacing,
            Watermark = _watermark.Trim(), SubsectionDividers = _subDividers,
            MaximumMegabytesPerVolume = _bySize && !VolumeMegabytesBad ? double.Parse(_volumeMegabytes, CultureInfo.InvariantCulture) : 0,
            LinkSeparateFiles = _linkFiles, SeparateByDocumentId = _byId, SeparateByFirstPage = _byFirstPage,
            IndexFiles = (_indexExcel ? IndexFiles.Excel : IndexFiles.None) | (_indexWord ? IndexFiles.Word : IndexFiles.None),
            IndexFileStyle = _etrial ? IndexFileStyle.QueenslandETrial : IndexFileStyle.Generic,
            Chronology = _chronology, SpineLabels = _spines,
            TabSheets = _tabSheets,
            CoverStyle = _coverStyle,
            CoverLogo = _coverLogo,
            Filing = _filing.IsEmpty ? null : _filing,
            WatermarkPicture = _watermarkPicture,
            WatermarkStrength = _watermarkStrength,
            OwnIndex = _ownIndex, OwnIndexFrom = _ownIndexFrom,
            MakeSearchable = _searchable, WordMarkup = _wordMarkup, NoteChanges = _noteChanges,
            Paper = _paper,
            LinkOtherVolumes = _linkVolumes, BookmarkTitles = _bookmarkTitles,
            OpenAtActualSize = _openFullSize,
            KeepNumbers = _keepNumbers,
            ObjectionNote = _objectionNote.Trim().Length > 0 ? _objectionNote.Trim() : "(subject to objection)",
            Deponent = _deponent.Trim(), SwornOn = _sworn.Trim(), SwornBefore = _before.Trim(),
            Style = _style, Position = _position,
            NumberPrefix = _prefix, FirstNumber = StartIsBad ? 1 : int.Parse(_start, CultureInfo.InvariantCulture),
        };

        return options;
    }

    /// <summary>
    /// Fills the form from a set of options. The watermark picture, cover logo, own index,
    /// kept numbers, sworn details and front and back pages are only taken when
    /// <c>withExtras</c> is set.
    /// </summary>
    public void ApplyOptions(BundleOptions options, bool withExtras = true)
    {
        // A null argument throws before any field or the _applying flag is touched.
        ArgumentNullException.ThrowIfNull(options);

        // The flag stays raised for the whole load and is lowered in the finally block even when
        // an assignment throws, so it cannot be left on.
        _applying = true;

        try
        {
        Title = options.Title;
        CoverTop = string.Join(Environment.NewLine, options.CoverTop);
        // The looks are copied into a new dictionary with ordinal keys, so edits made in the form
        // do not change the dictionary held by the options passed in.
        _coverLooks = new Dictionary<string, CoverLineKind>(options.CoverLineLooks, StringComparer.Ordinal);
        CoverBottom = string.Join(Environment.NewLine, options.CoverBottom);
        Marking = options.Marking; _cover = options.Cover; _index = options.Index;
        _links = options.LinkIndex;
        _sectionDividers = options.SectionDividers;
        SectionLabel = options.SectionDividerLabel;
        _tabDividers = options.TabDividers;
        _numberPages = options.NumberPages; _numberFrom = options.NumberFrom;
        _numberSize = options.NumberSize; _numberColour = options.NumberColour;
        _whiteBox = options.WhiteBehindNumbers; _makeRoom = options.MakeRoomForNumbers;
        _style = options.Style; _position = options.Position;
        _frontAt = options.FrontPagesAt;
        _indexEveryVolume = options.IndexInEveryVolume; _doubleSided = options.DoubleSided;
        _separate = options.SaveSeparately;
        // The digit count goes back to invariant text, for example 3 becomes "3", which OwnOptions
        // reads back with TryParse.
        Digits = options.NumberDigits.ToString(CultureInfo.InvariantCulture);
        _pageLabels = options.PageLabels; _romanFront = options.RomanFrontPages;
        _restartVolumes = options.RestartEachVolume;
        _marginLetters = options.MarginLetters; _marginSpacing = options.MarginLetterSpacing;
        Watermark = options.Watermark; _subDividers = options.SubsectionDividers;
        // A megabyte limit of 0 switches size splitting off and leaves "30" in the box. Otherwise
        // the limit is shown with at most one decimal place, so 12.5 shows as "12.5" and 30.0 as
        // "30".
        _bySize = options.MaximumMegabytesPerVolume > 0;
        VolumeMegabytes = options.MaximumMegabytesPerVolume > 0
            ? options.MaximumMegabytesPerVolume.ToString("0.#", CultureInfo.InvariantCulture) : "30";
        _linkFiles = options.LinkSeparateFiles;
        _byId = options.SeparateByDocumentId; _byFirstPage = options.SeparateByFirstPage;
        _indexExcel = options.IndexFiles.HasFlag(IndexFiles.Excel);
        _indexWord = options.IndexFiles.HasFlag(IndexFiles.Word);
        _etrial = options.IndexFileStyle == IndexFileStyle.QueenslandETrial;
        _chronology = options.Chronology; _spines = options.SpineLabels;
        _tabSheets = options.TabSheets;
        _coverStyle = options.CoverStyle;
        _filing = options.Filing ?? new FilingDetails();
        _watermarkStrength = options.WatermarkStrength;
        _searchable = options.MakeSearchable; _wordMarkup = options.WordMarkup; _noteChanges = options.NoteChanges;
        _paper = options.Paper;
        _linkVolumes = options.LinkOtherVolumes; _bookmarkTitles = options.BookmarkTitles;
        _openFullSize = options.OpenAtActualSize;
        ObjectionNote = options.ObjectionNote;

        // Without extras these fields keep whatever the form already held.
        if (withExtras)
        {
            _watermarkPicture = options.WatermarkPicture;
            _coverLogo = options.CoverLogo;
            _ownIndex = options.OwnIndex; _ownIndexFrom = options.OwnIndexFrom;
            _keepNumbers = options.KeepNumbers;
            Deponent = options.Deponent; Sworn = options.SwornOn; SwornBefore = options.SwornBefore;
        }

        // The page limit follows the same pattern: 0 switches volumes off and leaves "500" in the
        // box.
        _volumes = options.MaximumPagesPerVolume > 0;
        VolumePages = options.MaximumPagesPerVolume > 0
            ? options.MaximumPagesPerVolume.ToString(CultureInfo.InvariantCulture) : "500";
        Prefix = options.NumberPrefix; Separator = options.NumberSeparator;
        Start = options.FirstNumber.ToString(CultureInfo.InvariantCulture);
        TabPrefix = options.TabPrefix; FirstTab = options.FirstTab.ToString(CultureInfo.InvariantCulture); TabWording = options.TabDividerWording;
        // A null subheading becomes an empty string, which OwnOptions turns back into null.
        IndexHeading = options.IndexLabels.Heading; IndexSubheading = options.IndexLabels.Subheading ?? string.Empty;

        // The columns are rebuilt from the flags, the labels and the custom columns together,
        // after the heading texts above are set.
        ResetColumns(options.IndexColumns, options.IndexLabels, options.CustomColumns);

        if (withExtras)
        {
            // Each list is cleared before it is refilled, so applying twice does not duplicate
            // rows; each row is made with the list it belongs to.
            FrontPages.Clear();
            foreach (var path in options.FrontPages) FrontPages.Add(ExtraRow.For(path, FrontPages, this));
            BackPages.Clear();
            foreach (var path in options.BackPages) BackPages.Add(ExtraRow.For(path, BackPages, this));
        }
        }
        finally
        {
            _applying = false;
        }

        // These calls come after the finally block, so they run once per successful load and are
        // skipped when an assignment throws and the exception propagates.
        RaiseExtras(); ColumnsChanged(); Refresh(); Changed(true);
    }

    /// <summary>
    /// The sections in order, each with its documents. A section without documents is
    /// kept only while a subsection directly under it has some.
    /// </summary>
    public BundlePlan Plan() => new([.. Sections.Where(section => section.Documents.Count > 0
        || Sections.SkipWhile(candidate => !ReferenceEquals(candidate, section)).Skip(1)
              .TakeWhile(candidate => candidate.IsSubsection).Any(candidate => candidate.Documents.Count > 0))
        .Select(section =>
        {
            // A section reaches here if it has documents, or if any subsection in the unbroken run
            // directly after it has some. For example, with A empty, B a subsection with two
            // documents and C empty and not a subsection, A and B are kept and C is dropped. An
            // empty subsection is also kept when a later subsection in the same run has documents.
            var title = section.Title.Trim();

            return new BundleSection(title, [.. section.Documents.Select(row => row.ToItem())])
            {
                IsSubsection = section.IsSubsection,
            };
        })]);

    public BundlePreviewModel Preview { get; }

    /// <summary>What the preview draws now: the documents in bundle order, with the selected one marked.</summary>
    private PreviewRequest PreviewRequestNow()
    {
        var documents = new List<PreviewDocument>();
        // The count is raised before each use, so the first document is 1, the same 1-based
        // numbering SelectOrder undoes with order - 1.
        int at = 0;
        int? mark = null;

        // The list is indexed by the running count, so the loop below must visit rows in the order
        // the plan places them. Empty sections add no rows, so skipping them here does not shift
        // the count.
        var order = Plan().Placed().ToList();

        foreach (var section in Sections.Where(section => section.Documents.Count > 0))
        {
            foreach (var row in section.Documents)
            {
                (string title, string subSection, _) = order[at];

                at++;

                // The mark is set before the exclusion check below, so a selected document that is
                // left out can still be marked even though it has no preview entry.
                if (ReferenceEquals(row, _selected)) mark = at;

                // Every document takes its number, even one the preview leaves out.
                var decision = row.NeedsDecision ? row.ToDecision() : null;
                if (decision is { Kind: DecisionKind.Exclude }) continue;
                // Prepared output is used only once it reports ready. Otherwise the document is
                // drawn from its item as one page.
                var ready = row.Prepared is { IsReady: true } prepared ? prepared : null;
                var fallback = row.ToItem();
                // The item's own placeholder reason wins, and the decision's reason is used only
                // when the decision kind is Placeholder.
                var reason = fallback.Placeholder ?? (decision is { Kind: DecisionKind.Placeholder } ? decision.Reason : null);

                // The PDF path is the prepared one when ready. Otherwise the source file is shown
                // directly only when nothing changes it: no decision, no reason, no page
                // selection, no turn, a .pdf ending in any case, and the file exists. A file
                // ending ".PDF" with a turn of 90 therefore gets no path.
                documents.Add(new PreviewDocument(
                    at,
                    title,
                    fallback,
                    ready?.Pages ?? 1,
                    ready is not null || reason is not null || decision is not null || fallback.Withdrawn is not null)
                {
                    SubSection = subSection,
                    PdfPath = ready?.PdfPath ?? (ready is null && decision is null && reason is null && fallback.Pages.Length == 0
                        && fallback.Turn == 0 && fallback.SourcePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(fallback.SourcePath) ? fallback.SourcePath : null),
                    PlaceholderReason = reason,
                    Bytes = row.Prepared?.Bytes ?? 0, Sha256 = row.Prepared?.Sha256 ?? string.Empty,
                });
            }
        }

        // The mark stays null when the selected row is not in any non-empty section.
        return new PreviewRequest(documents, Options(), mark);
    }

    /// <summary>Selects the document at the bundle number the preview hands back.</summary>
    private void SelectOrder(int order)
    {
        // Bundle numbers are 1-based, so 0 or a negative number maps to an index that
        // ElementAtOrDefault answers with null, and the call does nothing.
        var row = Documents.ElementAtOrDefault(order - 1);

        if (row is not null)
        {
            Select(row);
            Preview.Follow(PreviewTopic.Document);
        }
    }

    /// <summary>Opens a web address for the view.</summary>
    public Func<string, Task>? OpenLink { get; set; }

    /// <summary>
    /// A new command is built on every read. It does nothing when no template is highlighted.
    /// </summary>
    public ICommand UsePicked => new Act(() => { if (Picked is { } template) UseTemplate(template); });
    /// <summary>
    /// The link opens only when a URL is present and a handler has been set; the handler's task is
    /// awaited.
    /// </summary>
    public ICommand OpenPickedSource => new Act(async () => { if (Picked is { } template && template.BasedOnUrl is { Length: > 0 } && OpenLink is not null) await OpenLink(template.BasedOnUrl); });

    /// <summary>The search box above the list.</summary>
    public string TemplateSearch
    {
        get => _templateSearch;
        // Null is stored as an empty string, and the picker is refilled only when Set reports a
        // change.
        set { if (Set(ref _templateSearch, value ?? string.Empty)) FillPicker(); }
    }

    /// <summary>True when the search leaves the list with nothing in it.</summary>
    public bool PickerNothingFound => TemplateGroups.Count == 0;

    /// <summary>The line under an empty list: for a search that found nothing, or for no templates at all.</summary>
    public string PickerNothingFoundText => TemplateSearch.Trim().Length > 0
        ? "No template matches “" + TemplateSearch.Trim() + "”. Try a court, a country or a rule, such as “appeal book” or “PD 32”."
        : "No templates here yet.";

    // The card under the list, computed on each read from the highlighted template.

    private BundleTemplate? Picked
        => _allTemplates.FirstOrDefault(template => string.Equals(template.Name, _pickerSelected, StringComparison.CurrentCultureIgnoreCase));
    /// <summary>
    /// The highlighted template is matched by name, ignoring case in the current culture. With
    /// duplicate names the first one wins, and each property here searches again on every read.
    /// </summary>
    public bool HasPicked => Picked is not null;
    /// <summary>
    /// For a built-in template, PickedWhere below joins court, region and country with dots. It
    /// drops empty and repeated parts, a region already contained in the court name, and the
    /// country "General".
    /// </summary>
    public string PickedName => Picked?.Name ?? string.Empty;

    /// <summary>The line above the title: who keeps it, or its jurisdiction.</summary>
    public string PickedWhere => Picked?.Source == TemplateSource.Firm
        ? "Your firm’s template, from its templates folder"
        : Picked?.Source == TemplateSource.Saved ? "Saved on this computer"
        : string.Join(" · ", new[]
          {
              Picked?.Court ?? string.Empty,
              Picked?.Region is { Length: > 0 } region && !(Picked?.Court.Contains(region) ?? true) ? region : string.Empty,
              Picked?.Country is "General" ? string.Empty : Picked?.Country ?? string.Empty,
          }.Where(part => part.Length > 0).Distinct());
    /// <summary>
    /// PickedKicker below gives "Country · Region" only when the region is non-empty and differs
    /// from the country; otherwise it gives just the country.
    /// </summary>
    public string PickedDescription => Picked?.Description ?? string.Empty;

    /// <summary>Whose template it is, or where it applies.</summary>
    public string PickedKicker => Picked?.Source == TemplateSource.Saved ? "Your template"
        : Picked?.Source == TemplateSource.Firm ? "Your firm’s template"
        : Picked?.Country is "General" ? "For any court"
        : Picked?.Region is { Length: > 0 } region && Picked?.Country != region
            ? Picked?.Country + " · " + region : Picked?.Country ?? string.Empty;

    /// <summary>The court the template is for.</summary>
    public string PickedCourt => Picked?.Court ?? string.Empty;
    public bool PickedHasCourt => PickedCourt.Length > 0;

    /// <summary>How many court templates there are, and for how many countries.</summary>
    public string TemplateCountLine
        => $"{TemplateStore.Builtins.Count(template => template.Country != "General")} court templates for {BuiltinTemplates.Countries.Count - 1} countries, each from the court’s own rules";

    /// <summary>Every rule a template sets, as plain sentences.</summary>
    public IReadOnlyList<string> PickedFacts => Picked is { } template ? TemplateFacts.Describe(template.Options) : [];
    public bool PickedHasDescription => PickedDescription.Length > 0;

    /// <summary>The sections a template starts with, in one quiet line.</summary>
    public string PickedSections => Picked?.Sections is { Count: > 0 } sections
        ? "Starts with sections: " + string.Join(", ", sections) : string.Empty;
    public bool PickedHasSections => PickedSections.Length > 0;
    /// <summary>
    /// The version is added in brackets only when present, so "Rule 5" with version "2" gives "Rule
    /// 5 (2)", and with no version just "Rule 5".
    /// </summary>
    public string PickedSource => Picked?.BasedOn is { Length: > 0 } based
        ? based + (Picked?.BasedOnVersion is { Length: > 0 } version ? " (" + version + ")" : string.Empty) : string.Empty;
    public bool PickedHasSource => PickedSource.Length > 0;
    public bool PickedHasLink => Picked?.BasedOnUrl is { Length: > 0 };
    /// <summary>
    /// The comparison ignores case in the current culture. UsePickedLabel below reads "In use" for
    /// the current template when it is unedited, "Use it again" when it has been edited, and "Use
    /// these settings" for any other template.
    /// </summary>
    public bool PickedIsCurrent => string.Equals(_pickerSelected, _templateName, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>What the button says for the template under the cursor.</summary>
    public string UsePickedLabel => PickedIsCurrent && !_templateEdited
        ? "In use" : PickedIsCurrent ? "Use it again" : "Use these settings";

    /// <summary>Empties the box from the × at its right end.</summary>
    public ICommand ClearTemplateSearch => new Act(() => TemplateSearch = string.Empty);

    // The templates under one heading of the picker: yours, your firm's, or one country's built-in ones.
    private static bool IsYours(BundleTemplate template) => template.Source == TemplateSource.Saved;
    private static bool IsFirms(BundleTemplate template) => template.Source == TemplateSource.Firm;

    /// <summary>
    /// The two named groups are matched first. Any other group string is treated as a country and
    /// matches built-in templates only, so saved and firm templates never appear under a country
    /// heading.
    /// </summary>
    private IEnumerable<BundleTemplate> InGroup(string group) => group switch
    {
        YoursGroup => _allTemplates.Where(IsYours),
        FirmGroup => _allTemplates.Where(IsFirms),
        _ => _allTemplates.Where(template => template.Source == TemplateSource.Builtin && template.Country == group),
    };
}
