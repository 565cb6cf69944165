namespace Quabelio.Engines.Bundle;

/// <summary>
/// Everything that says what a Bundle is to look like.
/// </summary>
public sealed record BundleOptions
{
    /// <summary>
    /// As a public const, this value is copied into calling assemblies when they are compiled, so
    /// changing it takes effect there only after they are rebuilt.
    /// </summary>
    public const string InForceKey = "inforce";

    private readonly string title;
    private readonly CoverStyle coverStyle;
    private readonly string coverLogo;
    private readonly FilingDetails filing;
    private readonly IReadOnlyList<string> coverTop;
    private readonly IReadOnlyList<string> coverBottom;
    private readonly IReadOnlyDictionary<string, CoverLineKind> coverLineLooks;
    private readonly string marking;
    private readonly bool cover;
    private readonly bool index;
    private readonly bool sectionDividers;
    private readonly string sectionDividerLabel;
    private readonly FrontPlacement frontPagesAt;
    private readonly bool indexInEveryVolume;
    private readonly bool doubleSided;
    private readonly SeparateParts saveSeparately;
    private readonly IReadOnlyList<CustomColumn> customColumns;
    private readonly bool tabDividers;
    private readonly bool numberPages;
    private readonly NumberPosition position;
    private readonly NumberStyle style;
    private readonly string numberPrefix;
    private readonly int firstNumber;
    private readonly NumberFrom numberFrom;
    private readonly string numberSeparator;
    private readonly string tabPrefix;
    private readonly int firstTab;
    private readonly string tabDividerWording;
    private readonly IReadOnlyList<string> frontPages;
    private readonly IReadOnlyList<string> backPages;
    private readonly IndexColumns indexColumns;
    private readonly IndexLabels indexLabels;
    /// <summary>
    /// No value is set for this in the constructor, so it starts at 0 unless an initializer gives
    /// one.
    /// </summary>
    private readonly int maximumPagesPerVolume;
    private readonly bool whiteBehindNumbers;
    private readonly bool makeRoomForNumbers;
    private readonly double numberSize;
    private readonly bool romanFrontPages;
    private readonly bool restartEachVolume;
    private readonly MarginLetters marginLetters;
    private readonly double marginLetterSpacing;
    private readonly NumberColour numberColour;
    private readonly bool linkIndex;
    private readonly bool linkOtherVolumes;
    private readonly bool keepDocumentBookmarks;
    private readonly BookmarkTitles bookmarkTitles;
    private readonly bool openAtActualSize;
    private readonly GeneratedPaper paper;
    private readonly bool pageLabels;
    /// <summary>
    /// This starts at 0 unless set.
    /// </summary>
    private readonly int numberDigits;
    private readonly string watermark;
    private readonly string watermarkPicture;
    private readonly double watermarkStrength;
    private readonly bool subsectionDividers;
    private readonly FrozenNumbering keepNumbers;
    /// <summary>
    /// Like the page limit, this starts at 0 unless set.
    /// </summary>
    private readonly double maximumMegabytesPerVolume;
    private readonly bool linkSeparateFiles;
    private readonly bool makeSearchable;
    private readonly bool chronology;
    private readonly bool spineLabels;
    private readonly bool tabSheets;
    private readonly string ownIndex;
    private readonly string ownIndexFrom;
    private readonly IndexFiles indexFiles;
    private readonly IndexFileStyle indexFileStyle;
    private readonly bool separateByDocumentId;
    private readonly bool separateByFirstPage;
    private readonly string objectionNote;
    private readonly string deponent;
    private readonly string swornOn;
    private readonly string swornBefore;
    private readonly WordMarkup wordMarkup;
    private readonly bool noteChanges;
    private readonly Excel.ExcelConversionSettings spreadsheetSettings;
    private readonly Excel.ConversionPolicy spreadsheetPolicy;

    /// <summary>
    /// Init accessors store the value exactly as given, with no check or trimming. Passing null
    /// here or to any other reference-typed setting replaces the constructor's default.
    /// </summary>
    public string Title { get => this.title; init => this.title = value; }

    public CoverStyle CoverStyle { get => this.coverStyle; init => this.coverStyle = value; }

    public string CoverLogo { get => this.coverLogo; init => this.coverLogo = value; }

    public FilingDetails Filing { get => this.filing; init => this.filing = value; }

    /// <summary>
    /// Being a record, equality compares this list by reference, not by contents. Two options
    /// holding equal lines in different list instances compare unequal, and the same holds for
    /// every other collection or reference-typed setting.
    /// </summary>
    public IReadOnlyList<string> CoverTop { get => this.coverTop; init => this.coverTop = value; }

    public IReadOnlyList<string> CoverBottom { get => this.coverBottom; init => this.coverBottom = value; }

    public IReadOnlyDictionary<string, CoverLineKind> CoverLineLooks { get => this.coverLineLooks; init => this.coverLineLooks = value; }

    public string Marking { get => this.marking; init => this.marking = value; }

    /// <summary>
    /// Defaults to true, as do Index, NumberPages, LinkIndex, LinkOtherVolumes,
    /// KeepDocumentBookmarks, PageLabels, LinkSeparateFiles, IndexInEveryVolume, MakeRoomForNumbers
    /// and NoteChanges. Every other bool setting starts false.
    /// </summary>
    public bool Cover { get => this.cover; init => this.cover = value; }

    /// <summary>Whether an index of the documents is made.</summary>
    public bool Index { get => this.index; init => this.index = value; }

    /// <summary>Whether each section of the Bundle is marked off from the next with its own page.</summary>
    /// <remarks>On by default.</remarks>
    public bool SectionDividers { get => this.sectionDividers; init => this.sectionDividers = value; }

    public string SectionDividerLabel { get => this.sectionDividerLabel; init => this.sectionDividerLabel = value; }

    /// <summary>Where the general index page sits among a Bundle's <see cref="FrontPages">front matter</see> pages.</summary>
    public FrontPlacement FrontPagesAt { get => this.frontPagesAt; init => this.frontPagesAt = value; }

    /// <summary>Whether every volume carries its own copy of the index rather than only the first.</summary>
    public bool IndexInEveryVolume { get => this.indexInEveryVolume; init => this.indexInEveryVolume = value; }

    /// <summary>Whether each document finishes at the front of a page so that the next begins on a page of its own.</summary>
    public bool DoubleSided { get => this.doubleSided; init => this.doubleSided = value; }

    /// <summary>Whether each part of a Bundle, or a section or tab within one, is saved as its own file rather than the whole Bundle, for the part of a Bundle or job that is relevant to whoever it is going to.</summary>
    public SeparateParts SaveSeparately { get => this.saveSeparately; init => this.saveSeparately = value; }

    public IReadOnlyList<CustomColumn> CustomColumns { get => this.customColumns; init => this.customColumns = value; }

    /// <summary>Whether unmarked right hand pages are reserved as a one-page divider before each tab.</summary>
    /// <remarks>Off by default.</remarks>
    public bool TabDividers { get => this.tabDividers; init => this.tabDividers = value; }

    /// <summary>Whether page numbers are drawn in the Bundle at all.</summary>
    public bool NumberPages { get => this.numberPages; init => this.numberPages = value; }

    public NumberPosition Position { get => this.position; init => this.position = value; }

    public NumberStyle Style { get => this.style; init => this.style = value; }

    public string NumberPrefix { get => this.numberPrefix; init => this.numberPrefix = value; }

    /// <summary>The overall number given to the first page of the first document, rather than always starting at one.</summary>
    /// <remarks>One by default.</remarks>
    public int FirstNumber { get => this.firstNumber; init => this.firstNumber = value; }

    /// <summary>Where the overall number actually starts counting pages from.</summary>
    public NumberFrom NumberFrom { get => this.numberFrom; init => this.numberFrom = value; }

    public string NumberSeparator { get => this.numberSeparator; init => this.numberSeparator = value; }

    public string TabPrefix { get => this.tabPrefix; init => this.tabPrefix = value; }

    /// <summary>The tab number given to the first tab, rather than always starting at one.</summary>
    /// <remarks>One by default.</remarks>
    public int FirstTab { get => this.firstTab; init => this.firstTab = value; }

    /// <summary>Extra words printed under each tab divider's overall number, such as "TAB" stacked above its number.</summary>
    /// <remarks>Empty by default.</remarks>
    public string TabDividerWording { get => this.tabDividerWording; init => this.tabDividerWording = value; }

    public IReadOnlyList<string> FrontPages { get => this.frontPages; init => this.frontPages = value; }

    public IReadOnlyList<string> BackPages { get => this.backPages; init => this.backPages = value; }

    public IndexColumns IndexColumns { get => this.indexColumns; init => this.indexColumns = value; }

    public IndexLabels IndexLabels { get => this.indexLabels; init => this.indexLabels = value; }

    /// <summary>The number of pages, overall, after which a fresh volume of the Bundle is started rather than carrying on in the same one, where a Bundle too large for one needs to be saved in two or more separately sized parts.</summary>
    public int MaximumPagesPerVolume { get => this.maximumPagesPerVolume; init => this.maximumPagesPerVolume = value; }

    public bool WhiteBehindNumbers { get => this.whiteBehindNumbers; init => this.whiteBehindNumbers = value; }

    public bool MakeRoomForNumbers { get => this.makeRoomForNumbers; init => this.makeRoomForNumbers = value; }

    /// <summary>The size, in points, page numbers are printed at.</summary>
    public double NumberSize { get => this.numberSize; init => this.numberSize = value; }

    /// <summary>Whether the few unnumbered pages at the very start of a Bundle use roman numerals rather than nothing or the Bundle's own sequence.</summary>
    public bool RomanFrontPages { get => this.romanFrontPages; init => this.romanFrontPages = value; }

    /// <summary>Whether a document's own printed page numbers are restarted at one for each tab's share of the Bundle, rather than continuing across it.</summary>
    /// <remarks>Off by default.</remarks>
    public bool RestartEachVolume { get => this.restartEachVolume; init => this.restartEachVolume = value; }

    /// <summary>Whether each row of a document shown as a table is given its own letters in the left-hand margin, rather than the row's own number only.</summary>
    public MarginLetters MarginLetters { get => this.marginLetters; init => this.marginLetters = value; }

    /// <summary>How many letter widths, as a fraction of the text's own point size, apart two separate margin letter stamps are meant to sit.</summary>
    public double MarginLetterSpacing { get => this.marginLetterSpacing; init => this.marginLetterSpacing = value; }

    /// <summary>The colour the generated front pages' number and section wording is printed in.</summary>
    public NumberColour NumberColour { get => this.numberColour; init => this.numberColour = value; }

    public bool LinkIndex { get => this.linkIndex; init => this.linkIndex = value; }

    public bool LinkOtherVolumes { get => this.linkOtherVolumes; init => this.linkOtherVolumes = value; }

    public bool KeepDocumentBookmarks { get => this.keepDocumentBookmarks; init => this.keepDocumentBookmarks = value; }

    public BookmarkTitles BookmarkTitles { get => this.bookmarkTitles; init => this.bookmarkTitles = value; }

    /// <summary>Whether the opening view is the page's actual size rather than fitted to the window's own width.</summary>
    public bool OpenAtActualSize { get => this.openAtActualSize; init => this.openAtActualSize = value; }

    /// <summary>The page every regenerated front or back blank is printed on: A4 or US letter.</summary>
    public GeneratedPaper Paper { get => this.paper; init => this.paper = value; }

    /// <summary>Whether every page of the finished Bundle names itself to a viewer's own thumbnail and page-number panel rather than only showing its number when drawn on the page.</summary>
    public bool PageLabels { get => this.pageLabels; init => this.pageLabels = value; }

    public int NumberDigits { get => this.numberDigits; init => this.numberDigits = value; }

    /// <summary>Text drawn across every page of the Bundle, such as "DRAFT".</summary>
    /// <remarks>Empty by default, keeping a Bundle's pages exactly as they are.</remarks>
    public string Watermark { get => this.watermark; init => this.watermark = value; }

    /// <summary>A picture drawn faintly behind every page of the Bundle, classed with the watermark above.</summary>
    /// <remarks>Empty by default, keeping a Bundle's pages exactly as they are.</remarks>
    public string WatermarkPicture { get => this.watermarkPicture; init => this.watermarkPicture = value; }

    /// <summary>How much opacity the extra layer a picture adds over the Bundle's own pages is stacked at, 0 to 1: the default 0.15 is faint, 1 is full strength.</summary>
    public double WatermarkStrength { get => this.watermarkStrength; init => this.watermarkStrength = value; }

    public bool SubsectionDividers { get => this.subsectionDividers; init => this.subsectionDividers = value; }

    /// <summary>Which documents in the Bundle keep the same printed page numbers they had as stand-alone files.</summary>
    public FrozenNumbering KeepNumbers { get => this.keepNumbers; init => this.keepNumbers = value; }

    /// <summary>The megabytes, roughly, after which a fresh volume of the Bundle is started rather than carrying on in the same one.</summary>
    public double MaximumMegabytesPerVolume { get => this.maximumMegabytesPerVolume; init => this.maximumMegabytesPerVolume = value; }

    /// <summary>Whether documents from other volumes are also hyperlinked, not only the first.</summary>
    public bool LinkSeparateFiles { get => this.linkSeparateFiles; init => this.linkSeparateFiles = value; }

    public bool MakeSearchable { get => this.makeSearchable; init => this.makeSearchable = value; }

    public bool Chronology { get => this.chronology; init => this.chronology = value; }

    /// <summary>Whether the index's own reference is also written out down the edge of the page, as readable text for anyone looking at a stack of pages rather than opening the Bundle itself.</summary>
    public bool SpineLabels { get => this.spineLabels; init => this.spineLabels = value; }

    public bool TabSheets { get => this.tabSheets; init => this.tabSheets = value; }

    /// <summary>The name of an existing Excel workbook to read an index from, instead of making one.</summary>
    public string OwnIndex { get => this.ownIndex; init => this.ownIndex = value; }

    /// <summary>The first page number covered by <see cref="OwnIndex"/>.</summary>
    /// <remarks>Empty by default.</remarks>
    public string OwnIndexFrom { get => this.ownIndexFrom; init => this.ownIndexFrom = value; }

    /// <summary>Whether the index, letter of request and shipping document list are also written into the Bundle rather than only saved alongside it, or instead of the Bundle at all.</summary>
    public IndexFiles IndexFiles { get => this.indexFiles; init => this.indexFiles = value; }

    /// <summary>Whether the saved index, letter of request and shipping document list are written out as delimited text or as a workbook.</summary>
    public IndexFileStyle IndexFileStyle { get => this.indexFileStyle; init => this.indexFileStyle = value; }

    /// <summary>Whether each document is numbered by its own identifier rather than its first page alone.</summary>
    public bool SeparateByDocumentId { get => this.separateByDocumentId; init => this.separateByDocumentId = value; }

    public bool SeparateByFirstPage { get => this.separateByFirstPage; init => this.separateByFirstPage = value; }

    public string ObjectionNote { get => this.objectionNote; init => this.objectionNote = value; }

    public string Deponent { get => this.deponent; init => this.deponent = value; }

    public string SwornOn { get => this.swornOn; init => this.swornOn = value; }

    public string SwornBefore { get => this.swornBefore; init => this.swornBefore = value; }
    public WordMarkup WordMarkup { get => this.wordMarkup; init => this.wordMarkup = value; }

    /// <summary>Whether the pages of a Word document that carry changes are marked in the margin.</summary>
    public bool NoteChanges { get => this.noteChanges; init => this.noteChanges = value; }

    /// <summary>All of a spreadsheet's own conversion options.</summary>
    public Excel.ExcelConversionSettings SpreadsheetSettings { get => this.spreadsheetSettings; init => this.spreadsheetSettings = value; }

    /// <summary>How a conversion choice that cannot be settled alone is made.</summary>
    public Excel.ConversionPolicy SpreadsheetPolicy { get => this.spreadsheetPolicy; init => this.spreadsheetPolicy = value; }

    /// <summary>
    /// Any field the constructor leaves unset keeps its type's default: false, zero, or the enum's
    /// zero member. That covers CoverStyle, Filing, FrontPagesAt, SaveSeparately, Position, Style,
    /// NumberFrom, Paper, KeepNumbers, MarginLetters, NumberColour, BookmarkTitles, IndexFiles,
    /// IndexFileStyle and WordMarkup. It also leaves MaximumPagesPerVolume,
    /// MaximumMegabytesPerVolume, NumberDigits and MarginLetterSpacing at 0, so anything reading
    /// them must give 0 a meaning of its own.
    /// </summary>
    public BundleOptions()
    {
        // Title is the only cover text with a non-empty default. Logo, marking and the top and
        // bottom lines all start empty.
        this.title = "Bundle";
        this.coverLogo = string.Empty;
        // Every collection default is a fresh empty instance per object, never null. Code reading
        // an options object built only by this constructor can enumerate these without a null
        // check, though an initializer may still store null.
        this.coverTop = [];
        this.coverBottom = [];
        // A new dictionary is built for each instance, so two separately constructed options never
        // share one. A with-expression copies only the reference, however, so a copy and its
        // source do share the same dictionary.
        this.coverLineLooks = new Dictionary<string, CoverLineKind>();
        this.marking = string.Empty;
        this.cover = true;
        this.index = true;
        this.sectionDividers = true;
        // The divider label starts as fixed wording, while SectionDividers itself defaults to on.
        this.sectionDividerLabel = "SECTION";
        this.indexInEveryVolume = true;
        this.customColumns = [];
        this.numberPages = true;
        this.numberPrefix = string.Empty;
        // Counting starts at 1, not 0, unless an initializer says otherwise. The first page of the
        // first document is then numbered 1, and with FirstNumber = 5 it would be numbered 5.
        this.firstNumber = 1;
        this.numberSeparator = string.Empty;
        this.tabPrefix = string.Empty;
        // Tabs likewise count from 1 by default, so with FirstTab = 3 the first tab is numbered 3.
        this.firstTab = 1;
        this.tabDividerWording = string.Empty;
        this.frontPages = [];
        this.backPages = [];
        // The index columns start at the Standard member, not the enum's zero value. The index
        // labels start as a new object per instance.
        this.indexColumns = IndexColumns.Standard;
        this.indexLabels = new IndexLabels();
        this.makeRoomForNumbers = true;
        // Page numbers are set at 11 points by default, a size in points as NumberSize's summary
        // says.
        this.numberSize = 11d;
        this.linkIndex = true;
        this.linkOtherVolumes = true;
        this.keepDocumentBookmarks = true;
        this.pageLabels = true;
        // The watermark text and picture both default to empty, so by default a Bundle carries
        // neither.
        this.watermark = string.Empty;
        this.watermarkPicture = string.Empty;
        // 0.15 sits within the 0 to 1 range WatermarkStrength describes; nothing here holds a
        // value given by an initializer inside that range.
        this.watermarkStrength = 0.15d;
        this.linkSeparateFiles = true;
        // OwnIndex and OwnIndexFrom both start empty, so by default no existing workbook is named
        // to read an index from.
        this.ownIndex = string.Empty;
        this.ownIndexFrom = string.Empty;
        // This wording is the only non-empty default among the note and affidavit strings;
        // Deponent, SwornOn and SwornBefore all start empty.
        this.objectionNote = "(subject to objection)";
        this.deponent = string.Empty;
        this.swornOn = string.Empty;
        this.swornBefore = string.Empty;
        this.noteChanges = true;
        // The spreadsheet defaults come from a preset built freshly for each instance. A
        // with-expression copy still shares that same settings object with the original.
        this.spreadsheetSettings = Excel.ConversionPresets.CreateInsideAnotherDocument();
        // A new policy object is made per instance, so changing one built by this constructor
        // cannot affect another. With-expression copies share it, as they do the settings above.
        this.spreadsheetPolicy = new Excel.ConversionPolicy();
    }
}
