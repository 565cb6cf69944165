using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// Builds a numbered bundle of documents: a cover, PDFs before and after, an index, section and tab
/// dividers, page numbers and volumes, with a preview that follows the part being set up.
/// </summary>
public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>Drops the index given by hand, so the bundle's own generated index is used again.</summary>
    public ICommand UseGeneratedIndex => new Act(() => { _ownIndex = _ownIndexFrom = string.Empty; Refresh(); });

    public Choice SearchableSwitch { get; private set; }
    public Choice NoteChangesSwitch { get; private set; }

    /// <summary>The conversions the bundle keeps, which it reads back rather than converting again. It allows two gigabytes.</summary>
    static ConversionCache ConvertedBefore => _convertedBefore ??= new ConversionCache(Quabelio.Engines.Workspace.LocalStore.Folder("Converted documents"), 2L * 1024 * 1024 * 1024);

    /// <summary>How much is kept, where it is, and what keeping it costs, shown under Export.</summary>
    public string CacheLine
    {
        get
        {
            int count = ConvertedBefore.Count;
            // Size is shown in whole mebibytes. For example, 3,670,016 bytes / 1,048,576 gives "4"
            // after rounding 3.5.
            return count == 0
                ? "None kept yet. Word, Excel, PowerPoint and email files are kept here once converted, so checking again is quick."
                : Words.Plural(count, "conversion") + " kept on this computer, " + (ConvertedBefore.Size / 1_048_576.0).ToString("0", CultureInfo.InvariantCulture) + " MB. A file is converted again only when it or these settings change.";
        }
    }

    /// <summary>Clears the kept conversions, which are put back when the documents are next checked.</summary>
    public ICommand ClearConverted => new Act(() =>
    {
        ConvertedBefore.Clear();
        // The cache line only raises itself when the Export tab opens, so it is raised here too,
        // after a clear.
        Raise(nameof(CacheLine));
        Toast.Show("The kept conversions are cleared. Documents are converted afresh when next checked.", null, null, Tone.Info, 6);
    });

    /// <summary>One line on what a break between volumes does.</summary>
    public string VolumeHint =>
        "Always between documents. " + (_cover ? "Each volume opens with its own cover" : "Each volume starts with its first document")
        + (_index && _indexEveryVolume ? " and the index" : string.Empty) + (_restartVolumes ? "; each volume starts again at the first number, and the index says which volume each page is in." : "; numbering runs on from one volume to the next.")
        + (_links ? _linkVolumes ? " Index lines link across volumes." : " Index lines link only within their own volume." : string.Empty);

    /// <summary>Whether volumes are broken by size.</summary>
    public bool SizeOn => _bySize;

    /// <summary>Whether the index is also written as an Excel or Word file.</summary>
    public bool IndexFilesOn => _indexExcel || _indexWord;

    /// <summary>Whether the documents are written as separate files.</summary>
    public bool SeparateDocumentsOn => _separate.HasFlag(SeparateParts.Documents);
    /// <summary>Whether both the documents and the index are written as separate files.</summary>
    public bool SeparateIndexAndDocumentsOn => _separate.HasFlag(SeparateParts.Documents) && _separate.HasFlag(SeparateParts.Index);

    /// <summary>Whether any section is a subsection.</summary>
    public bool HasSubsections => Sections.Any(section => section.IsSubsection);

    public string Digits { get => _digits; set { if (Set(ref _digits, value ?? string.Empty)) Refresh(); } }

    public string Watermark { get => _watermark; set { if (Set(ref _watermark, value ?? string.Empty)) Refresh(); } }

    /// <summary>The size a volume aims for, typed in megabytes.</summary>
    public string VolumeMegabytes { get => _volumeMegabytes; set { if (Set(ref _volumeMegabytes, value ?? string.Empty)) { Raise(nameof(VolumeMegabytesBad)); Refresh(); } } }
    /// <summary>Whether the figure given cannot be used: not a number, or under one megabyte.</summary>
    public bool VolumeMegabytesBad => !double.TryParse(_volumeMegabytes, NumberStyles.Float, CultureInfo.InvariantCulture, out double megabytes) || !double.IsFinite(megabytes) || megabytes < 1;

    public string ObjectionNote { get => _objectionNote; set { if (Set(ref _objectionNote, value ?? string.Empty)) Refresh(); } }

    /// <summary>The details a swearing or affirming is set down with, which the divider wording can use.</summary>
    public string Deponent { get => _deponent; set { if (Set(ref _deponent, value ?? string.Empty)) Refresh(); } }
    public string Sworn { get => _sworn; set { if (Set(ref _sworn, value ?? string.Empty)) Refresh(); } }
    public string SwornBefore { get => _before; set { if (Set(ref _before, value ?? string.Empty)) Refresh(); } }

    /// <summary>Whether the wording asks for the swearing to be set down.</summary>
    public bool WordingHasCertificate => _tabWording.Contains("{deponent}", StringComparison.OrdinalIgnoreCase) || _tabWording.Contains("{sworn}", StringComparison.OrdinalIgnoreCase) || _tabWording.Contains("{before}", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sets the dividers to the wording a witness statement's annexures are introduced with, and saying who they belong to.</summary>
    public ICommand UseAnnexureWording => new Act(() =>
    {
        _tabDividers = true;
        // Initials come from words starting with a letter and not ending in a full stop, so a
        // title such as "Mr." is skipped. For "Jane Q. Smith" this gives "JS", since "Q." ends
        // with a full stop.
        string initials = string.Concat(_deponent.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(word => char.IsLetter(word[0]) && !word.EndsWith('.')).Select(word => char.ToUpperInvariant(word[0])));
        // A prefix already typed is kept. Initials are used only when there are at least two, so a
        // single name does not set a one-letter prefix.
        if (_tabPrefix.Trim().Length == 0 && initials.Length >= 2) TabPrefix = initials + "-";
        // The {deponent}, {sworn} and {before} fields make WordingHasCertificate true, which asks
        // for the swearing details.
        TabWording = "This is the annexure marked “{tab}” now produced and shown to {deponent} at the time of swearing or affirming their affidavit on {sworn}.\n\nBefore me:\n\n{before}";
        Refresh();
    });

    /// <summary>The numbers kept from the book being added to, so new pages and documents continue it rather than starting numbering afresh.</summary>
    public bool KeepingNumbers => _keepNumbers is not null;
    /// <summary>Whether nothing is being continued, so the numbering starts from the first page.</summary>
    public bool NotKeepingNumbers => _keepNumbers is null;
    /// <summary>What happens to the numbers, in a line: either which book is being carried on, or that numbering starts afresh.</summary>
    public string KeepNumbersLine => _keepNumbers is { } kept
        ? "Keeping the numbers of the edition of " + kept.Edition + ": new pages are lettered, such as 45A, and new documents 12A."
        : "Numbered afresh. To add documents to a book already filed without renumbering it, keep its numbers.";

    /// <summary>The book being carried on: a PDF read for its numbers.</summary>
    public ICommand KeepNumbers => new Act(async () =>
    {
        // _isBusy stops a second pick or read from starting while one is still running. The
        // finally block always resets it, even on failure.
        if (_host is null || _isBusy) return;
        if (await _host.PickNumberingAsync() is not { } path) return;

        _isBusy = true;
        Toast.Show("Reading those numbers… " + Words.FileName(path), tone: Tone.Info);
        try
        {
            // The numbers are read on a worker thread so the window stays responsive.
            FrozenNumbering? numbering = await Task.Run(() => FrozenNumbering.Load(path));
            // A null result is stored as it is, which leaves numbering afresh. The spreadsheet
            // route instead returns early on null.
            _keepNumbers = numbering;
            Raise(nameof(KeepingNumbers));
            Raise(nameof(NotKeepingNumbers));
            Raise(nameof(KeepNumbersLine));
            // The argument-less Changed is used here, while NumberAfresh passes false. The two
            // calls differ in what they clear.
            Changed();
            Refresh();
        }
        catch (Exception error)
        {
            Toast.Show("Those numbers could not be kept: " + error.Message, tone: Tone.Err, seconds: 12);
        }
        finally { _isBusy = false; }
    });

    /// <summary>The book being added to given as an index spreadsheet instead, from which its numbering is worked out.</summary>
    public ICommand KeepNumbersFromIndex => new Act(async () =>
    {
        if (_host is null || _isBusy) return;
        if (await _host.PickIndexAsync() is not { } path) return;

        _isBusy = true;
        try
        {
            var options = Options();
            FrozenNumbering? numbering = (await Task.Run(() => NumberingRecovery.FromIndexFile(path, options))).Numbering;
            // A null result means the spreadsheet's book starts at the beginning. The numbers kept
            // before are left as they were.
            if (numbering is null)
            {
                Toast.Show("That spreadsheet needs no continuing: it only starts where its book starts. Add the book by its PDF, numbers and all, instead.", tone: Tone.Info, seconds: 12);
                return;
            }
            _keepNumbers = numbering;
            Raise(nameof(KeepingNumbers));
            Raise(nameof(NotKeepingNumbers));
            Raise(nameof(KeepNumbersLine));
            Changed();
            Refresh();
        }
        catch (Exception error)
        {
            Toast.Show("That spreadsheet could not be kept: " + error.Message, tone: Tone.Err, seconds: 12);
        }
        finally { _isBusy = false; }
    });

    /// <summary>Lets go of the continued book, so the numbering starts from the first page again.</summary>
    public ICommand NumberAfresh => new Act(() =>
    {
        _keepNumbers = null;
        Raise(nameof(KeepingNumbers));
        Raise(nameof(NotKeepingNumbers));
        Raise(nameof(KeepNumbersLine));
        Changed(false);
        Refresh();
    });

    /// <summary>A word with its first letter kept and the rest in lower case.</summary>
    static string Capital(string word) => word.Length == 0 ? word : word[0] + word[1..].ToLowerInvariant();

    static string PositionName(NumberPosition position) => position switch
    {
        NumberPosition.BottomCentre => "Bottom centre",
        NumberPosition.BottomLeft => "Bottom left",
        NumberPosition.TopRight => "Top right",
        NumberPosition.TopCentre => "Top centre",
        NumberPosition.TopLeft => "Top left",
        _ => "Bottom right",
    };

    /// <summary>Switches one part of the separate output on or off.</summary>
    void ToggleSeparate(SeparateParts part) { _separate ^= part; Refresh(); }

    public string Tab
    {
        get => _tab;
        set
        {
            if (!Set(ref _tab, value)) return;
            // Every tab flag is raised, because setting one tab also clears whichever was shown
            // before.
            foreach (string property in new[] { nameof(IsDocumentTab), nameof(IsIndexTab), nameof(IsBookTab), nameof(IsNumbersTab), nameof(IsExportTab) }) Raise(property);
            // The kept count and size can change after conversions, so they are read again each
            // time Export is shown.
            if (value == "export") Raise(nameof(CacheLine));
            // Numbers belong to documents, so that tab keeps the pages shown rather than changing them.
            Preview.Follow(value switch { "document" => PreviewTopic.Document, "index" => PreviewTopic.Index, "numbers" => PreviewTopic.Document, "export" => PreviewTopic.Book, _ => TopicOf(_expanded) });
        }
    }
    public bool IsDocumentTab => _tab == "document";
    public bool IsIndexTab => _tab == "index";
    public bool IsBookTab => _tab == "book";
    public bool IsNumbersTab => _tab == "numbers";
    public bool IsExportTab => _tab == "export";
    public ICommand ShowDocumentTab => new Act(() => Tab = "document");
    public ICommand ShowIndexTab => new Act(() => Tab = "index");
    public ICommand ShowBookTab => new Act(() => Tab = "book");
    public ICommand ShowNumbersTab => new Act(() => Tab = "numbers");
    public ICommand ShowExportTab => new Act(() => Tab = "export");

    public string Expanded
    {
        get => _expanded;
        set
        {
            if (!Set(ref _expanded, value)) return;
            foreach (string property in new[] { nameof(CoverOpen), nameof(FrontOpen), nameof(IndexOpen), nameof(SectionsOpen), nameof(TabsOpen), nameof(BackOpen), nameof(DocumentsOpen) })
                Raise(property);
            Preview.Follow(TopicOf(value));
        }
    }

    /// <summary>Which part of the bundle a section of work belongs to, so the preview can keep up with it.</summary>
    static PreviewTopic TopicOf(string part) => part switch
    {
        "cover" or "front" => PreviewTopic.Cover,
        "index" => PreviewTopic.Index,
        "sections" or "tabs" => PreviewTopic.Dividers,
        "documents" => PreviewTopic.Document,
        _ => PreviewTopic.Book,
    };
    public bool CoverOpen => _expanded == "cover";
    public bool FrontOpen => _expanded == "front";
    public bool IndexOpen => _expanded == "index";
    public bool SectionsOpen => _expanded == "sections";
    public bool TabsOpen => _expanded == "tabs";
    public bool DocumentsOpen => _expanded == "documents";
    public bool BackOpen => _expanded == "back";
    /// <summary>
    /// Opening the part that is already open closes it, leaving none open.
    /// </summary>
    public ICommand OpenPart => new ActOf<string>(part => Expanded = Expanded == part ? string.Empty : part);

    public Choice CoverSwitch { get; private set; }
    public Choice IndexSwitch { get; private set; }
    public Choice LinksSwitch { get; private set; }
    public Choice SectionDividerSwitch { get; private set; }
    public Choice TabDividerSwitch { get; private set; }
    public Choice NumberSwitch { get; private set; }
    public Choice WhiteBoxSwitch { get; private set; }
    public Choice MakeRoomSwitch { get; private set; }
    public Choice EveryVolumeSwitch { get; private set; }
    public Choice DoubleSidedSwitch { get; private set; }
    public Choice VolumeSwitch { get; private set; }
    /// <summary>Whether the bundle is broken into volumes.</summary>
    public bool VolumesOn => _volumes;
    public bool TabDividersOn => _tabDividers;
    public bool IndexOn => _index;
    public bool CoverOn => _cover;
    public bool SectionDividersOn => _sectionDividers;

    /// <summary>Whether the pages are numbered.</summary>
    public bool NumbersOn => _numberPages;
    public bool DoubleSidedOn => _doubleSided;
    public bool SeparateOn => _separate != SeparateParts.None;

    /// <summary>
    /// The extra-line count adds together the top and bottom cover lines, not counting the title.
    /// </summary>
    public string CoverSummary => !_cover ? "Off: no cover page"
        : (_title.Trim().Length > 0 ? $"“{_title.Trim()}”" : "Untitled") + (Lines(_coverTop).Count + Lines(_coverBottom).Count > 0 ? " · " + Words.Plural(Lines(_coverTop).Count + Lines(_coverBottom).Count, "more line") : string.Empty);

    public string FrontSummary => FrontPages.Count == 0 ? "None added"
        : Words.Plural(FrontPages.Count, "PDF") + " · " + FrontOptions.FirstOrDefault(option => option.IsSelected)?.Label.ToLowerInvariant();
    /// <summary>
    /// An index given by hand shows ahead of whether the generated index is on. Its name comes from
    /// _ownIndexFrom when that is set, and from _ownIndex otherwise.
    /// </summary>
    public string IndexSummary => _ownIndex.Length > 0 ? "Your own · " + Path.GetFileName(_ownIndexFrom.Length > 0 ? _ownIndexFrom : _ownIndex) + (_links ? " · linked" : string.Empty)
        : !_index ? "Off: no index" : Words.Plural(Columns.Count(column => column.Show), "column") + (_links ? " · linked" : string.Empty);
    public string SectionsSummary => !_sectionDividers ? "Off" : $"Before each of the {Words.Plural(SectionCount, "section")} · “{SectionHeadingExample}”";
    public string TabsSummary => !_tabDividers ? "Off" : _tabWording.Trim().Length > 0 ? "Before each document, with your wording" : "Before each document, with its tab and title";
    /// <summary>
    /// The count always names at least one section, even when SectionCount is zero.
    /// </summary>
    public string DocumentsSummary => Words.Plural(DocumentCount, "document") + " in " + Words.Plural(Math.Max(1, SectionCount), "section");
    public string BackSummary => BackPages.Count == 0 ? "None added" : Words.Plural(BackPages.Count, "PDF") + " after the last document";

    /// <summary>How the section dividers will read the first section's heading.</summary>
    public string SectionHeadingExample => $"{(SectionLabel.Trim().Length > 0 ? SectionLabel.Trim().ToUpperInvariant() + " A" : "A")}";

    public string Separator { get => _separator; set { if (Set(ref _separator, value ?? string.Empty)) RaiseNumbers(); } }
    /// <summary>What goes before the figure on a tab, or nothing at all.</summary>
    public string TabPrefix { get => _tabPrefix; set { if (Set(ref _tabPrefix, value ?? string.Empty)) { Raise(nameof(TabExample)); Changed(true); } } }
    /// <summary>Where the first tab's figure is taken from, a whole number, which an appendix or an annexure packet wants higher than one.</summary>
    public string FirstTab { get => _firstTab; set { if (Set(ref _firstTab, value ?? string.Empty)) { Raise(nameof(TabExample)); Raise(nameof(FirstTabIsBad)); Changed(true); } } }
    /// <summary>Whether the figure given cannot be used: not a whole number.</summary>
    public bool FirstTabIsBad => !int.TryParse(_firstTab, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 0;
    /// <summary>
    /// A bad figure falls back to 1, so the example and the tabs still have a number to show.
    /// </summary>
    int FirstTabNumber => FirstTabIsBad ? 1 : int.Parse(_firstTab, CultureInfo.InvariantCulture);
    /// <summary>What the tabs will read, taken from the settings already given, so it cannot show what they would not produce.</summary>
    public string TabExample => $"{_tabPrefix}{FirstTabNumber}, {_tabPrefix}{FirstTabNumber + 1}, {_tabPrefix}{FirstTabNumber + 2} …";
    /// <summary>What a divider prints if given, with fields in braces filled from each document.</summary>
    public string TabWording { get => _tabWording; set { if (Set(ref _tabWording, value ?? string.Empty)) { Raise(nameof(TabsSummary)); Raise(nameof(WordingHasCertificate)); } } }

    /// <summary>Fields a divider's wording can take, which go in braces, each adding itself to the end of the wording.</summary>
    public IEnumerable<Choice> WordingTokens => new[] { ("{tab}", "Tab"), ("{title}", "Description"), ("{date}", "Date"), ("{id}", "Document ID"), ("{deponent}", "Deponent"), ("{sworn}", "Date sworn"), ("{before}", "Sworn before") }
        .Concat(Columns.Where(column => column.IsCustom && column.Label.Trim().Length > 0).Select(column => ("{" + column.Label.Trim() + "}", column.Label.Trim())))
        .Select(pair => new Choice(pair.Item2, () => TabWording = (_tabWording.Length > 0 && !_tabWording.EndsWith(' ') ? _tabWording + " " : _tabWording) + pair.Item1) { Tip = pair.Item1 });

    /// <summary>The word a section's heading begins with, marked among the options.</summary>
    public string SectionLabel { get => _sectionLabel; set { if (Set(ref _sectionLabel, value ?? string.Empty)) { foreach (Choice choice in SectionLabelOptions) choice.IsSelected = string.Equals(choice.Label, value, StringComparison.OrdinalIgnoreCase); Raise(nameof(SectionHeadingExample)); Raise(nameof(SectionsSummary)); } } }

    /// <summary>Where the next volume may begin, in pages: as soon as it reaches this, the rest of the bundle goes in the next volume.</summary>
    public string VolumePages { get => _volumePages; set { if (Set(ref _volumePages, value ?? string.Empty)) Raise(nameof(VolumePagesBad)); } }
    /// <summary>Whether the figure given cannot be used: not a whole number, or under twenty.</summary>
    public bool VolumePagesBad => !int.TryParse(_volumePages, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 20;

    public string IndexHeading { get => _indexHeading; set => Set(ref _indexHeading, value ?? string.Empty); }
    public string IndexSubheading { get => _indexSubheading; set => Set(ref _indexSubheading, value ?? string.Empty); }
    public string SubheadingHint => $"Optional. Left empty, it reads “{(_title.Trim().Length > 0 ? _title.Trim() : "Bundle")}”";

    public bool HasFrontPages => FrontPages.Count > 0;
    public bool HasBackPages => BackPages.Count > 0;
    public ICommand AddFrontPages => new Act(async () => await AddExtrasAsync(FrontPages));
    public ICommand AddBackPages => new Act(async () => await AddExtrasAsync(BackPages));

    async Task AddExtrasAsync(ObservableCollection<ExtraRow> list)
    {
        if (_host is null || _isBusy) return;
        // Every path picked is added, and the same file can be added more than once.
        foreach (string path in await _host.PickPdfsAsync())
            list.Add(ExtraRow.For(path, list, this));
        RaiseExtras();
    }

    /// <summary>Brings the summaries up to date after the PDFs before or after the bundle change, either by adding a file or by moving or removing one, which only the row knows.</summary>
    public void RaiseExtras()
    {
        Raise(nameof(HasFrontPages));
        Raise(nameof(HasBackPages));
        Raise(nameof(FrontSummary));
        Raise(nameof(BackSummary));
        Preview.Invalidate();
        WorkChanged?.Invoke();
    }

    /// <summary>
    /// Other values built from the title, such as the file name and the separate-output tree, are
    /// raised with it.
    /// </summary>
    public string Title { get => _title; set { if (Set(ref _title, value ?? string.Empty)) { Raise(nameof(FileName)); Raise(nameof(CoverSummary)); Raise(nameof(HasTitle)); Raise(nameof(SubheadingHint)); Raise(nameof(SeparateTree)); } } }
    public string CoverTop
    {
        get => _coverTop;
        set
        {
            if (Set(ref _coverTop, value ?? string.Empty))
            {
                Raise(nameof(CoverSummary)); Raise(nameof(CoverTopCount)); Raise(nameof(HasCoverTop)); Raise(nameof(CoverTopLines));
            }
        }
    }
    public string CoverBottom
    {
        get => _coverBottom;
        set
        {
            if (Set(ref _coverBottom, value ?? string.Empty))
            {
                Raise(nameof(CoverSummary));
                Raise(nameof(CoverBottomCount));
                Raise(nameof(HasCoverBottom));
                Raise(nameof(CoverBottomLines));
                Raise(nameof(CoverLookRows));
            }
        }
    }

    /// <summary>The lines of the cover's lower half, each with a control for how it should look.</summary>
    public IReadOnlyList<CoverLookRow> CoverLookRows
    {
        get
        {
            IReadOnlyList<string> lines = Lines(_coverBottom);
            IReadOnlyList<CoverLineKind> kinds = CoverText.Classify(lines, _coverLooks);
            List<CoverLookRow> rows = [];
            // Each row is flagged as chosen by hand only when its exact text is a key in
            // _coverLooks, so two identical lines share one choice.
            rows.AddRange(lines.Select((line, index) => new CoverLookRow(line, kinds[index], _coverLooks.ContainsKey(line), ChooseCoverLook)));
            return rows;
        }
    }

    /// <summary>Fixes a line to a look, or puts it back to choosing for itself if that is what it already was.</summary>
    void ChooseCoverLook(string line, CoverLineKind kind)
    {
        List<string> lines = Lines(_coverBottom).ToList();
        // The line's own reading is worked out without the chosen looks, so a choice equal to it
        // can be recognised and dropped. If the line is not found, IndexOf gives -1 and Math.Max
        // falls back to the first line's reading.
        CoverLineKind reading = CoverText.Classify(lines)[Math.Max(0, lines.IndexOf(line))];
        // Picking the look a line already reads as removes the override, so the line goes back to
        // choosing for itself. Picking any other look stores it, keyed by the line's exact text.
        if (kind == reading) _coverLooks.Remove(line); else _coverLooks[line] = kind;
        Raise(nameof(CoverBottomLines));
        Raise(nameof(CoverLookRows));
    }

    /// <summary>Clears every looks choice at once, kept so it can be taken back straight away.</summary>
    public ICommand ResetCoverLooks => new Act(() =>
    {
        if (_coverLooks.Count == 0) return;
        // The looks are copied before clearing, so Undo puts back the earlier choices and not the
        // now-empty dictionary.
        Dictionary<string, CoverLineKind> kept = new(_coverLooks, StringComparer.Ordinal);
        _coverLooks.Clear();
        Raise(nameof(CoverBottomLines));
        Raise(nameof(CoverLookRows));
        Toast.Show("Put the cover's lines back to their usual look.", "Undo", () =>
        {
            // Undo swaps in the copy made before the clear; any look chosen between the reset and
            // the Undo is lost.
            _coverLooks = kept;
            Raise(nameof(CoverBottomLines));
            Raise(nameof(CoverLookRows));
        }, Tone.Info, 6);
    });

    /// <summary>A marking line on the cover.</summary>
    public string Marking { get => _marking; set { if (Set(ref _marking, value ?? string.Empty)) Raise(nameof(HasMarking)); } }

    public string CoverTopCount => Words.Plural(Lines(_coverTop).Count, "line");
    public string CoverBottomCount => Words.Plural(Lines(_coverBottom).Count, "line");
    public bool HasCoverTop => _coverTop.Trim().Length > 0;
    public bool HasCoverBottom => _coverBottom.Trim().Length > 0;
    public bool HasMarking => _marking.Trim().Length > 0;
    public IReadOnlyList<CoverLine> CoverTopLines
    {
        get
        {
            List<CoverLine> result = [];
            // The first top line is the bold 13-point heading with no gap. The others are 11-point
            // with a gap of 2.
            result.AddRange(Lines(_coverTop).Select((line, index) => index == 0 ? CoverLine.Bold(line, 13, 0) : CoverLine.Regular(line, 11, 2)));
            return result;
        }
    }
    public IReadOnlyList<CoverLine> CoverBottomLines
    {
        get
        {
            IReadOnlyList<string> lines = Lines(_coverBottom);
            IReadOnlyList<CoverLineKind> kinds = CoverText.Classify(lines, _coverLooks);
            bool gapTaken = false;
            List<CoverLine> result = [];
            for (int index = 0; index < lines.Count; index++)
            {
                double gap = 0;
                // Only the first contact line gets the 18-point gap, which sets the contact block
                // apart from what comes before it; gapTaken keeps later contact lines at no extra
                // gap.
                if (kinds[index] == CoverLineKind.Detail && !gapTaken) { gapTaken = true; gap = 18; }
                result.Add(kinds[index] switch
                {
                    CoverLineKind.Name => CoverLine.Bold(lines[index], 12.5, gap + 2),
                    CoverLineKind.Role => CoverLine.Quiet(lines[index], 10, gap, italic: true, after: 8),
                    CoverLineKind.Join => CoverLine.Quiet(lines[index], 10, gap, after: 6),
                    CoverLineKind.Detail => CoverLine.Quiet(lines[index], 9.5, gap),
                    _ => CoverLine.Regular(lines[index], 11.5, gap + 2),
                });
            }
            return result;
        }
    }
    public bool HasTitle => _title.Trim().Length > 0;
}
