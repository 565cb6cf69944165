/*
 * Backs a screen that blacks out areas of PDFs. Files are checked with RedactJob.WhyNot and kept
 * as RedactDocument entries, each holding its own list of MarkRow boxes and its own current page.
 * The view reports drawing, picking, moving and pixel density through four callbacks; these pass
 * through Fit and AddMark, and Changed then refreshes every dependent property and raises
 * WorkChanged. Pages are rendered off the UI thread into a small bitmap cache, and a text search
 * can turn matches into boxes. Separate sequence counters for rendering and searching discard
 * results that arrive after a newer request. A run needs every box to have a ground, redacts the
 * documents one after another under one stop token, and writes a combined schedule when more than
 * one copy passes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pages;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Redact;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Redact;

/// <summary>The Redact screen: a list of PDFs, each with boxes to black out, then one redacted and checked copy of each.</summary>
public sealed class RedactViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// The most rendered page pictures kept in _drawnPages. With four kept, drawing a fifth removes
    /// the oldest, and that picture is disposed unless it is the one on screen.
    /// </summary>
    private const int PagesKept = 4;

    /// <summary>
    /// Shared body text for both confirmation dialogs in RedactAsync, the one for a single PDF and
    /// the list for several.
    /// </summary>
    private const string RedactExplanation = "Each page with a box becomes a picture with the boxes painted in, so what was under them is gone, not covered. Each copy is then checked. Your PDFs are not changed. A log and a schedule giving every box and its ground are saved beside each copy: keep them, do not send them.";

    /// <summary>
    /// Returned by Marks when no document is current, so the view always has a collection to bind
    /// to.
    /// </summary>
    private static readonly ObservableCollection<MarkRow> NoBoxes = [];

    /// <summary>
    /// Debounces searching: each change to FindText restarts it, so FindAsync runs 300 ms after the
    /// last change.
    /// </summary>
    private readonly DispatcherTimer _findLater;

    private ToolHost? _host;
    /// <summary>
    /// The document whose page is on screen. The asynchronous methods compare their captured
    /// document with it by reference to tell whether their result is still wanted.
    /// </summary>
    private RedactDocument? _current;
    /// <summary>
    /// The picture on screen. It may also sit in _drawnPages, so Keep and DropPages never dispose
    /// the entry that is this picture.
    /// </summary>
    private Bitmap? _pageImage;
    /// <summary>
    /// Size of the shown page in points. It stays zero until a page is rendered, and Fit treats
    /// zero as no limit.
    /// </summary>
    private Size _pagePoints;
    /// <summary>
    /// When set, every listed PDF is redacted even without boxes, and CanRedact allows a run with
    /// no boxes at all.
    /// </summary>
    private bool _everyPage;
    /// <summary>
    /// Guards adding, removing, nudging, resetting and running while hashing or redacting is under
    /// way.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// The single selected box, if any. Select keeps its IsSelected flag and this field in step.
    /// </summary>
    private MarkRow? _selected;
    private JobSession _session;
    /// <summary>
    /// Zero means fit to width; any positive value is a fixed magnification.
    /// </summary>
    private double _zoom;
    /// <summary>
    /// The scale the shown picture was drawn at. Wanted compares the needed scale with it before
    /// asking for a redraw.
    /// </summary>
    private double _rendered;
    /// <summary>
    /// Incremented by each ShowPageAsync call; a render whose number is no longer the latest is
    /// dropped.
    /// </summary>
    private int _showing;
    private bool _pageHasNoText;
    /// <summary>
    /// Incremented by each FindAsync call; results or errors from an older search are dropped.
    /// </summary>
    private int _finding;
    /// <summary>
    /// True when the last run produced at least one copy that passed its checks.
    /// </summary>
    private bool _resultPassed;
    /// <summary>
    /// Rendered page cache, oldest first. An entry matches on document reference, page and scale.
    /// </summary>
    private readonly List<(RedactDocument Document, int Page, double Scale, Bitmap Image, Size Points)> _drawnPages = [];
    private IReadOnlyList<ShownBox> _shown = [];
    private IReadOnlyList<ShownMatch> _shownMatches = [];
    private string _label = "Redacted";
    private bool _makeSearchable = true;
    /// <summary>
    /// Hands out the cancellation token for a run and reports CanStop and IsStopping changes.
    /// </summary>
    private readonly StopSwitch _stops = new();
    private string _busyLine = string.Empty;
    private string _outputFolderPath = string.Empty;
    /// <summary>
    /// Pixels per point last reported by the view. The starting value of 2 gives a RenderScale of 2
    /// until the view reports its own.
    /// </summary>
    private double _wanted = 2;

    /// <summary>
    /// Carries messages and their Undo actions, through Show and Remember.
    /// </summary>
    public ToastModel Toast { get; set; } = new();

    /// <summary>Every PDF in the list, each with its own boxes and its own page.</summary>
    public ObservableCollection<RedactDocument> Documents { get; } = [];

    /// <summary>
    /// Page numbers the last search reported as having no text. Describe appends them to the find
    /// line.
    /// </summary>
    private IReadOnlyList<int> _scans = [];

    /// <summary>One row per file of the last run.</summary>
    public ObservableCollection<ResultLine> ResultLines { get; } = [];

    /// <summary>The files the last run finished, so the result line can open the folder that holds them.</summary>
    public IReadOnlyList<string> MadeFiles { get; private set; } = [];

    /// <summary>
    /// Wires the stop switch, applies saved defaults, builds the four view callbacks, the zoom and
    /// ground choices, and the search timer.
    /// </summary>
    public RedactViewModel()
    {
        // The switch reports one property per change. A CanStop change is passed on as CanStop;
        // any other change is passed on as IsStopping.
        _stops.PropertyChanged += (_, change) => Raise(change.PropertyName == nameof(StopSwitch.CanStop) ? nameof(CanStop) : nameof(IsStopping));

        // Defaults saved under "redact" replace the field initialisers. ApplySettings goes through
        // the property setters.
        if (DefaultSettings.Load<RedactSettings>("redact") is { } saved)
        {
            ApplySettings(saved);
        }

        // The area arrives in page points. The new box is put on the current document's page,
        // fitted to the page, added and then selected.
        Drawn = area =>
        {
            if (_current is { } document)
            {
                Select(AddMark(document, Fit(new RedactBox(document.Page, area.Left, area.Bottom, area.Right, area.Top) { Why = "drawn by hand" })));
            }
        };
        // The tag is the MarkRow that Reshow put into each ShownBox. Any other tag casts to null
        // and clears the selection.
        Picked = tag => Select(tag as MarkRow);
        // Uses `with`, so the box keeps its page and ground and only its corners change.
        Moved = (tag, area) =>
        {
            if (tag is not MarkRow row)
            {
                return;
            }

            // The old corners are captured before Place, so the Undo remembered below can put the
            // box back exactly.
            var before = row.Box;
            var fitted = Fit(before with { Left = area.Left, Bottom = area.Bottom, Right = area.Right, Top = area.Top });
            row.Place(fitted.Left, fitted.Bottom, fitted.Right, fitted.Top);
            Toast.Remember("Moved a box", () => row.Place(before.Left, before.Bottom, before.Right, before.Top));
        };
        // Redraws only outside a band around the drawn scale: above 1.15 times or below 0.6 times.
        // Drawn at 2, a reported 2.4 rounds to 2.5, which is above 2.3, so the page is redrawn;
        // 2.2 rounds to 2.25, which is not, so it is left as is.
        Wanted = pixelsPerPoint =>
        {
            _wanted = pixelsPerPoint;
            // Nothing is redrawn before a first picture exists.
            if (_pageImage is not null && (RenderScale > _rendered * 1.15 || RenderScale < _rendered * 0.6))
            {
                Failures.Forget(ShowPageAsync());
            }
        };

        // The Zoom setter refers to these choices by position, so their order has to stay Fit
        // width, 100%, 150%, 200%.
        ZoomChoices =
        [
            new Choice("Fit width", () => Zoom = 0) { Tip = "The page as wide as the space for it" },
            new Choice("100%", () => Zoom = 1) { Tip = "The page at its printed size" },
            new Choice("150%", () => Zoom = 1.5),
            new Choice("200%", () => Zoom = 2),
        ];
        // Matches the starting zoom of zero, which means fit to width.
        ZoomChoices[0].IsSelected = true;

        // One choice per common ground. Picking one gives that ground to every box still without
        // one, in every listed PDF.
        GroundForAll = [.. RedactGround.Common.Select(ground => new Choice(ground.Name, () => GiveEveryBoxWithout(ground)) { Tip = ground.Code })];

        _findLater = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopping first makes each pause in typing run exactly one search.
        _findLater.Tick += (_, _) =>
        {
            _findLater.Stop();
            Failures.Forget(FindAsync());
        };
    }

    public IDialogs? Dialogs { get; set; }

    public JobSession Session { get => _session; set => Set(ref _session, value); }

    /// <summary>
    /// Until a host is attached, the commands that pick files or folders or open folders return
    /// without doing anything.
    /// </summary>
    public void Attach(ToolHost host) => _host = host;

    /// <summary>The text reader for the redacted pictures, where the system has one.</summary>
    private static IOcrEngine? Recogniser
    {
        get
        {
            // A new engine is made on every read. This is null when not on Windows or when no
            // helper is found.
            if (OperatingSystem.IsWindows() && WindowsOcrEngine.FindHelper(null) is { } helper)
            {
                return new WindowsOcrEngine(helper);
            }

            return null;
        }
    }

    /// <summary>
    /// Reads Recogniser, so each read looks for the helper again.
    /// </summary>
    public bool CanRecognise => Recogniser is not null;

    public RedactDocument? Current => _current;
    public bool HasSource => Documents.Count > 0;
    public bool NoSource => Documents.Count == 0;
    public bool HasSeveral => Documents.Count > 1;
    public string SourceName => _current?.Name ?? string.Empty;

    /// <summary>
    /// Counts boxes across every listed PDF, not just the current one.
    /// </summary>
    private int TotalBoxes => Documents.Sum(document => document.Marks.Count);

    /// <summary>
    /// With one PDF this shows its name, page count and box count. With several it shows the number
    /// of PDFs and the total boxes.
    /// </summary>
    public string JobLine
    {
        get
        {
            if (Documents.Count == 0 || _current is null)
            {
                return ToolCopy.Header(JobTool.Redact);
            }

            var boxes = TotalBoxes == 0 ? "no boxes yet" : Words.Plural(TotalBoxes, "box", "boxes") + " to black out";
            return Documents.Count == 1
                ? $"{_current.Name} · {Words.Plural(_current.Pages, "page")} · {boxes}"
                : Words.Plural(Documents.Count, "PDF") + " · " + boxes;
        }
    }

    /// <summary>
    /// Ignored while busy or before a host is attached. Picking nothing adds nothing.
    /// </summary>
    public ICommand ChoosePdf => new Act(async () =>
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        var paths = await _host.PickFilesAsync();
        if (paths.Count > 0)
        {
            await AddPathsAsync(paths);
        }
    });

    public ICommand AddFiles => ChoosePdf;

    /// <summary>
    /// Dropped paths go through the same checks as picked ones, so folders and duplicates are
    /// handled the same way.
    /// </summary>
    public Task DropAsync(IReadOnlyList<string> paths) => AddPathsAsync(paths);

    /// <summary>
    /// Adds each PDF to the list, and every PDF inside a folder that is given. Files that cannot be redacted are
    /// reported as one line, and a PDF already in the list is chosen rather than listed twice.
    /// </summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        // A null list throws. While busy, or for an empty list, nothing changes.
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy || paths.Count == 0)
        {
            return;
        }

        // A folder expands to every PDF beneath it, at any depth, sorted without regard to case.
        // Files are added as given, without checking the extension here.
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    // One unreadable folder is reported and skipped. The other paths are still
                    // processed.
                    files.AddRange(Directory
                        .EnumerateFiles(path, "*.pdf", SearchOption.AllDirectories)
                        .Order(StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Toast.Show(FileProblems.Reading(ex, path), tone: Tone.Warn);
                }

                // The folder path itself is never treated as a file.
                continue;
            }

            files.Add(path);
        }

        var refused = new List<string>();
        var already = new List<string>();
        RedactDocument? first = null;

        // Paths that differ only in case count as one, which agrees with the case-insensitive
        // check against the list below.
        foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The file still on screen, so that choosing it again selects it rather than listing it twice.
            var opened = Documents.FirstOrDefault(document => string.Equals(document.Path, path, StringComparison.OrdinalIgnoreCase));
            if (opened is not null)
            {
                already.Add(opened.Name);
                // The first path in order, whether newly added or already listed, becomes the one
                // shown.
                first ??= opened;
                continue;
            }

            // Opens the file on a worker thread. It returns either a reason the file can't be
            // redacted or its page count.
            var (problem, pages) = await Task.Run(() => RedactJob.WhyNot(path));
            if (problem is not null)
            {
                refused.Add(problem);
                continue;
            }

            var added = NewDocument(path, pages);
            Documents.Add(added);
            first ??= added;
        }

        // When the first file is already current, its page is not reloaded.
        if (first is not null && first != _current)
            await ChooseAsync(first);

        // With one refusal its own reason is shown. With several, the count is shown followed by
        // the first reason only.
        if (refused.Count > 0)
            Toast.Show(refused.Count == 1 ? refused[0]
                : Words.Plural(refused.Count, "file was", "files were") + " not added. " + refused[0], null, null, Tone.Warn, 9);
        else if (already.Count > 0 && files.Count == already.Count)
            Toast.Show(already.Count == 1
                ? already[0] + " is already in the list."
                : "Those " + Words.Plural(already.Count, "PDF") + " are already in the list.", tone: Tone.Info);

        // Refreshes counts and raises WorkChanged, even when every file was refused.
        Changed();
    }

    /// <summary>
    /// Builds a document whose callbacks come back to this view model: choosing it, removing it,
    /// and reporting a change.
    /// </summary>
    private RedactDocument NewDocument(string path, int pages)
    {
        // The identifier is the first part of BundleNaming.SplitDocumentId for the file name
        // without its extension, or empty when that returns null.
        var documentId = BundleNaming.SplitDocumentId(Path.GetFileNameWithoutExtension(path))?.Item1 ?? string.Empty;
        return new RedactDocument(path, pages, documentId,
            document => Failures.Forget(ChooseAsync(document)),
            document => Failures.Forget(RemoveDocumentAsync(document)),
            () => WorkChanged?.Invoke());
    }

    /// <summary>
    /// Makes a document current, clears the selection and search state, shows its page, and
    /// searches again if search text is present.
    /// </summary>
    private async Task ChooseAsync(RedactDocument document)
    {
        // Choosing the document already shown is a no-op once its picture exists. Without a
        // picture it renders again.
        if (ReferenceEquals(_current, document) && _pageImage is not null)
        {
            return;
        }

        if (_current is not null)
        {
            _current.IsCurrent = false;
        }

        // Clears the selection before switching, so no box of the old document stays selected.
        Select(null);
        _current = document;
        document.IsCurrent = true;
        // The old document's matches are dropped at once so they are never drawn over the new
        // one's page.
        _matches = [];
        _matchIndex = -1;
        PageHasNoText = false;
        RaiseAll();
        await ShowPageAsync();
        // Whitespace alone does not count as search text.
        if (_findText.Trim().Length > 0)
        {
            await FindAsync();
        }
    }

    /// <summary>
    /// Asks for confirmation only when the document has boxes and dialogs are available; otherwise
    /// it is removed at once.
    /// </summary>
    private async Task RemoveDocumentAsync(RedactDocument document)
    {
        if (_isBusy || !Documents.Contains(document))
            return;

        // Answering no leaves the document, its boxes and its cached pages as they were.
        if (document.Marks.Count > 0 && Dialogs is not null)
        {
            if (!await Dialogs.ConfirmAsync("Take " + document.Name + " out of Redact?", "Its " + Words.Plural(document.Marks.Count, "box", "boxes") + " go with it. The PDF itself is not changed.", "Take it out", true))
                return;
        }

        // The index is captured before removal so Undo can put the document back in the same
        // place.
        var at = Documents.IndexOf(document);
        Documents.Remove(document);
        // Frees this document's cached pictures, apart from the one still on screen.
        DropPages(document);
        if (ReferenceEquals(_current, document))
        {
            _current = null;
            ClearPage();
            if (Documents.Count > 0)
            {
                // Shows the document that moved into the removed one's place, or the new last one.
                // Removing index 2 of 3 leaves 2, and min(2, 1) picks index 1.
                var next = Documents[Math.Min(at, Documents.Count - 1)];
                await ChooseAsync(next);
            }
        }

        Changed();
        // The document object is not disposed here, so Undo can reinsert it with its boxes. Undo
        // does nothing if the document is already back.
        Toast.Show("Took " + document.Name + " off the list.", "Undo", () =>
        {
            if (!Documents.Contains(document))
            {
                Documents.Insert(Math.Min(at, Documents.Count), document);
                Failures.Forget(ChooseAsync(document));
                Changed();
            }
        }, Tone.Info, 6);
    }

    // ------------------------------------------------------------------
    //  The page on screen
    // ------------------------------------------------------------------

    public int PageNumber => _current?.Page ?? 1;
    public int PageCount => _current?.Pages ?? 0;
    /// <summary>
    /// Invariant culture keeps the numbers free of locale grouping.
    /// </summary>
    public string PageLine => _current is null ? string.Empty
        : "Page " + _current.Page.ToString(CultureInfo.InvariantCulture) + " of " + _current.Pages.ToString(CultureInfo.InvariantCulture);

    public Bitmap? PageImage { get => _pageImage; private set => Set(ref _pageImage, value); }

    /// <summary>The current page's size in points, so the drawing can convert what is dragged into the document's own space.</summary>
    public Size PagePoints { get => _pagePoints; private set => Set(ref _pagePoints, value); }

    /// <summary>The boxes drawn for this page.</summary>
    public IReadOnlyList<ShownBox> ShownBoxes { get => _shown; private set => Set(ref _shown, value); }

    /// <summary>What the search found on this page.</summary>
    public IReadOnlyList<ShownMatch> ShownMatches { get => _shownMatches; private set => Set(ref _shownMatches, value); }

    public Action<DrawnArea> Drawn { get; }
    public Action<object?> Picked { get; }
    public Action<object?, DrawnArea> Moved { get; }

    /// <summary>Reported by the drawing: how many device pixels one point is on this screen.</summary>
    public Action<double> Wanted { get; }

    /// <summary>
    /// GoToAsync ignores pages outside the document, so Previous on the first page and Next on the
    /// last do nothing.
    /// </summary>
    public ICommand PreviousPage => new Act(async () => await GoToAsync(PageNumber - 1));

    public ICommand NextPage => new Act(async () => await GoToAsync(PageNumber + 1));

    public bool HasPrevious => PageNumber > 1;
    public bool HasNext => PageNumber < PageCount;

    public Task TurnAsync(int by) => GoToAsync(PageNumber + by);

    /// <summary>
    /// Changes the current document's page and shows it. Out-of-range pages and the page already
    /// shown are ignored.
    /// </summary>
    private async Task GoToAsync(int page)
    {
        var current = _current;
        // The document is captured once, so the page checks and the change below all apply to the
        // same object.
        if (current is null || page < 1 || page > current.Pages || page == current.Page)
        {
            return;
        }

        // The page is stored before rendering, because ShowPageAsync compares the rendered page
        // with document.Page to drop stale results.
        current.Page = page;
        PageHasNoText = false;
        RaisePage();
        await ShowPageAsync();
    }

    public IReadOnlyList<Choice> ZoomChoices { get; }

    /// <summary>
    /// Zero selects fit to width. Each choice is marked when the value is within 0.01 of its own;
    /// any other positive value marks none of them.
    /// </summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            if (Set(ref _zoom, value))
            {
                Raise(nameof(ScrollAcross));
                // Any value at or below zero counts as fit to width.
                ZoomChoices[0].IsSelected = value <= 0;
                ZoomChoices[1].IsSelected = Math.Abs(value - 1) < 0.01;
                ZoomChoices[2].IsSelected = Math.Abs(value - 1.5) < 0.01;
                ZoomChoices[3].IsSelected = Math.Abs(value - 2) < 0.01;
            }
        }
    }

    /// <summary>
    /// Horizontal scrolling is turned off in fit-to-width mode, because the page never exceeds the
    /// width there.
    /// </summary>
    public ScrollBarVisibility ScrollAcross => _zoom > 0 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

    /// <summary>Rounded up to the nearest quarter, never below one and capped at four.</summary>
    private double RenderScale => Math.Clamp(Math.Ceiling(_wanted * 4) / 4, 1, 4);

    /// <summary>Shows the current page, its boxes and what is found on it, taking the picture from the pages kept where it is there.</summary>
    private async Task ShowPageAsync()
    {
        // Captured so that, after the await, the code can tell whether another document was chosen
        // meanwhile.
        var document = _current;
        // With no document or no renderer, only the box overlays are refreshed. The picture is
        // left unchanged.
        if (document is null || !PdfRenderer.IsAvailable)
        {
            Reshow();
            return;
        }

        var page = document.Page;
        var scale = RenderScale;
        // Taking the next number marks every earlier render still in flight as stale.
        var seq = ++_showing;
        // A cached picture is reused only for the same document object, the same page and a scale
        // within 0.01.
        var cached = _drawnPages.FindIndex(drawnPage =>
            ReferenceEquals(drawnPage.Document, document) && drawnPage.Page == page && Math.Abs(drawnPage.Scale - scale) < 0.01);
        if (cached >= 0)
        {
            var kept = _drawnPages[cached];
            PageImage = kept.Image;
            PagePoints = kept.Points;
            _rendered = scale;
        }
        else
        {
            try
            {
                // Page numbers are one-based here, but the renderer takes zero-based indexes, so
                // page 3 is index 2.
                var rendered = await Task.Run(() => PdfRenderer.Render(document.Bytes, [page - 1], scale)[0]);
                if (seq != _showing || !ReferenceEquals(document, _current) || page != document.Page)
                    return;  // Another page was asked for while this one was drawing: that result is the one kept.

                // The bitmap is made only after the stale check, so a dropped render never
                // produces one.
                var bitmap = PageImages.ToBitmap(rendered);
                var size = new Size(rendered.WidthPoints, rendered.HeightPoints);
                // Keep appends the new picture and evicts from the front, so the new one survives.
                // _pageImage still refers to the previous picture at this point, so that one is
                // not disposed either.
                Keep(document, page, scale, bitmap, size);
                PageImage = bitmap;
                PagePoints = size;
                _rendered = scale;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Read errors name the file. In either failure case the boxes and matches below
                // are still redrawn over whatever picture was there.
                Toast.Show(FileProblems.Reading(ex, document.Path), tone: Tone.Warn);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException or OperationCanceledException))
            {
                // Every other failure, apart from running out of memory or cancellation, is
                // reported with the page number.
                Toast.Show("Page " + page.ToString(CultureInfo.InvariantCulture) + " could not be shown: " + FileProblems.Describe(ex), tone: Tone.Warn);
            }
        }

        // Runs for cached, new and failed renders alike, so the overlays always follow the current
        // page.
        Reshow();
        ShowMatches();
        // Not awaited. CheckPageTextAsync sets the no-text flag later, and only if this page is
        // still shown.
        Failures.Forget(CheckPageTextAsync(document, page));
    }

    /// <summary>Keeps a page's own picture, so turning back to it is not drawn again; only a few pages are kept.</summary>
    private void Keep(RedactDocument document, int page, double scale, Bitmap image, Size points)
    {
        // Oldest first out. With four kept and a fifth added, index 0 is removed and disposed
        // unless it is the picture on screen.
        _drawnPages.Add((document, page, scale, image, points));
        while (_drawnPages.Count > PagesKept)
        {
            var dropped = _drawnPages[0];
            _drawnPages.RemoveAt(0);
            if (!ReferenceEquals(dropped.Image, _pageImage))
                dropped.Image.Dispose();
        }
    }

    /// <summary>Forgets all of a document's kept pictures, so a document taken away is not held on to.</summary>
    private void DropPages(RedactDocument document)
    {
        // ToList takes a snapshot, so entries can be removed from the list while looping over its
        // matches.
        foreach (var kept in _drawnPages.Where(p => ReferenceEquals(p.Document, document)).ToList())
        {
            _drawnPages.Remove(kept);
            if (!ReferenceEquals(kept.Image, _pageImage))
                kept.Image.Dispose();
        }
    }

    /// <summary>
    /// Empties everything drawn for a page and the search results. It leaves FindText and the cache
    /// alone.
    /// </summary>
    private void ClearPage()
    {
        PageImage = null;
        PagePoints = default;
        ShownBoxes = [];
        ShownMatches = [];
        PageHasNoText = false;
        _matches = [];
        _matchIndex = -1;
        FindLine = string.Empty;
    }

    /// <summary>
    /// Sets the "no text on this page" flag from the document's word index, computed off the UI
    /// thread.
    /// </summary>
    private async Task CheckPageTextAsync(RedactDocument document, int page)
    {
        bool hasWords;

        try
        {
            // HasText may read the whole document, hence the worker thread.
            hasWords = await Task.Run(() => document.Words.HasText(page));
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException or OperationCanceledException))
        {
            // When the check fails, the flag keeps the false value set by ChooseAsync or
            // GoToAsync.
            return;
        }

        // The result is applied only if the same document and page are still shown when the check
        // ends.
        if (ReferenceEquals(document, _current) && page == document.Page)
            PageHasNoText = !hasWords;
    }

    public bool PageHasNoText { get => _pageHasNoText; private set => Set(ref _pageHasNoText, value); }

    private void RaisePage()
    {
        foreach (var property in new[] { nameof(PageNumber), nameof(PageCount), nameof(PageLine), nameof(HasPrevious), nameof(HasNext) })
        {
            Raise(property);
        }
    }

    private void Reshow()
    {
        // One ShownBox per mark on the shown page. Each carries the MarkRow as its tag, so Picked
        // and Moved receive the row back.
        var page = PageNumber;
        IReadOnlyList<ShownBox> shown;
        if (_current is not null)
        {
            // Selection is matched by reference. A box needing a ground is flagged so the view can
            // mark it.
            shown = [.. _current.Marks.Where(mark => mark.Page == page)
                .Select(mark => new ShownBox(mark.Box.Left, mark.Box.Bottom, mark.Box.Right, mark.Box.Top, ReferenceEquals(mark, _selected), mark.NeedsGround, mark))];
        }
        else
        {
            shown = [];
        }

        ShownBoxes = shown;

        // Every property that depends on box counts or the current document is raised together.
        // Changed and Select both come through here.
        foreach (var property in new[] { nameof(JobLine), nameof(BoxCountLine), nameof(HasMarks), nameof(NoMarks), nameof(CanRedact), nameof(Marks), nameof(HasSelected),
            nameof(BoxesWithoutGround), nameof(HasBoxesWithoutGround), nameof(GroundForAllLine), nameof(CanAlsoRedactCopies) })
        {
            Raise(property);
        }
    }

    /// <summary>
    /// Puts the corners in order, clamps them onto the page, and keeps the box at least one point
    /// wide and tall.
    /// </summary>
    private RedactBox Fit(RedactBox box)
    {
        // Until a page size is known, only the lower clamp at zero applies.
        var width = _pagePoints.Width > 0 ? _pagePoints.Width : double.MaxValue;
        var height = _pagePoints.Height > 0 ? _pagePoints.Height : double.MaxValue;
        // Corners may arrive swapped from a drag in any direction, so min and max put left before
        // right and bottom before top.
        var left = Math.Clamp(Math.Min(box.Left, box.Right), 0, width);
        var right = Math.Clamp(Math.Max(box.Left, box.Right), 0, width);
        var bottom = Math.Clamp(Math.Min(box.Bottom, box.Top), 0, height);
        var top = Math.Clamp(Math.Max(box.Bottom, box.Top), 0, height);
        // A click without a drag at (100, 200) gives left = right = 100 and bottom = top = 200.
        // The result is right 101 and top 201, but never past the page edge.
        return box with
        {
            Left = left,
            Right = Math.Max(right, Math.Min(left + 1, width)),
            Bottom = bottom,
            Top = Math.Max(top, Math.Min(bottom + 1, height)),
        };
    }

    // ------------------------------------------------------------------
    //  Finding words to box
    // ------------------------------------------------------------------

    private string _findText = string.Empty;
    /// <summary>
    /// The matches from the last search, across every page of the current document.
    /// </summary>
    private IReadOnlyList<RedactMatch> _matches = [];
    /// <summary>
    /// Minus one means no current match. Otherwise it indexes _matches.
    /// </summary>
    private int _matchIndex = -1;
    private string _findLine = string.Empty;

    /// <summary>
    /// Null becomes empty. Every change restarts the search timer instead of searching at once.
    /// </summary>
    public string FindText
    {
        get => _findText;
        set
        {
            if (Set(ref _findText, value ?? string.Empty))
            {
                // Stop then Start resets the countdown, so the search waits for a pause in typing.
                _findLater.Stop();
                _findLater.Start();
            }
        }
    }

    /// <summary>
    /// Raises HasFindLine too, so the line's visibility follows its text.
    /// </summary>
    public string FindLine
    {
        get => _findLine;
        private set
        {
            if (Set(ref _findLine, value))
            {
                Raise(nameof(HasFindLine));
            }
        }
    }

    public bool HasFindLine => _findLine.Length > 0;
    public bool HasMatches => _matches.Count > 0;

    public ICommand NextMatch => new Act(async () => await StepMatchAsync(1));

    public ICommand PreviousMatch => new Act(async () => await StepMatchAsync(-1));

    /// <summary>
    /// The empty text reaches FindAsync through the timer, which then clears the matches and the
    /// line.
    /// </summary>
    public ICommand ClearFind => new Act(() =>
    {
        FindText = string.Empty;
    });

    /// <summary>
    /// Searches the current document's text for the trimmed words, chooses a starting match and
    /// turns to its page.
    /// </summary>
    private async Task FindAsync()
    {
        // Takes a new number so that any slower, older search is dropped when it finishes.
        var seq = ++_finding;
        var words = _findText.Trim();
        // Empty search text, or no document, clears the results at once without searching.
        var document = _current;
        if (document is null || words.Length == 0)
        {
            _matches = [];
            _matchIndex = -1;
            FindLine = string.Empty;
            Raise(nameof(HasMatches));
            ShowMatches();
            return;
        }

        // Shown while the worker runs; a later outcome replaces it.
        FindLine = "Looking…";
        IReadOnlyList<RedactMatch> matches;
        IReadOnlyList<int> scans;
        // Find and WithoutText run together on one worker, so both results come from the same word
        // index.
        try
        {
            (matches, scans) = await Task.Run(() => (document.Words.Find(words), document.Words.WithoutText()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Errors replace the find line only if no newer search has started.
            if (seq == _finding)
                FindLine = FileProblems.Reading(ex, document.Path);
            return;
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException or OperationCanceledException))
        {
            if (seq == _finding)
                FindLine = "The text of this PDF cannot be read, so it cannot be searched. Look through the pages yourself.";
            return;
        }

        // Results are dropped if the text changed again or another document was chosen during the
        // search.
        if (seq != _finding || !ReferenceEquals(document, _current))
            return;

        _matches = matches;
        _scans = scans;
        // Starts at the first match on or after the page being viewed, else the first match. With
        // matches on pages 2, 5 and 9, viewing page 6 starts at page 9; viewing page 10 finds none
        // after it, so FindIndex gives -1 and the search wraps to page 2.
        _matchIndex = matches.Count == 0 ? -1 : Math.Max(0, matches.ToList()
            .FindIndex(match => match.Page >= document.Page));
        Raise(nameof(HasMatches));
        Describe();
        // Turning the page also redraws the matches through ShowPageAsync; otherwise they are
        // drawn here.
        if (_matchIndex >= 0 && matches[_matchIndex].Page != document.Page)
            await GoToAsync(matches[_matchIndex].Page);
        else
            ShowMatches();
    }

    /// <summary>
    /// Shows the match position one-based, such as "2 of 5 matches, on page 7", followed by the
    /// pages that could not be searched.
    /// </summary>
    private void Describe()
    {
        // What cannot be found is said once rather than repeatedly, since a page of scans says the same thing as well as the file does.
        var noText = _scans.Count == 0 ? string.Empty
            : $" {(_scans.Count == 1 ? "Page" : "Pages")} {PageChoice.Describe(_scans)} {(_scans.Count == 1 ? "has" : "have")} no text of {(_scans.Count == 1 ? "its" : "their")} own (a scan, a picture or a blank page), so {(_scans.Count == 1 ? "it was" : "they were")} not searched: look at {(_scans.Count == 1 ? "it" : "them")} yourself.";
        FindLine = _matches.Count == 0
            ? "Not found in the text of this PDF." + noText
            : $"{(_matchIndex + 1).ToString(CultureInfo.InvariantCulture)} of {Words.Plural(_matches.Count, "match", "matches")}, on page {_matches[_matchIndex].Page.ToString(CultureInfo.InvariantCulture)}.{noText}";
    }

    private async Task StepMatchAsync(int step)
    {
        if (_matches.Count == 0 || _current is null)
        {
            return;
        }

        // Wraps in both directions. C# % keeps the sign of the left side, so the count is added
        // before the second %. With 3 matches, stepping back from 0 gives ((-1 % 3) + 3) % 3 = 2.
        _matchIndex = ((_matchIndex + step) % _matches.Count + _matches.Count) % _matches.Count;
        Describe();
        var page = _matches[_matchIndex].Page;
        if (page != _current.Page)
        {
            await GoToAsync(page);
        }
        else
        {
            ShowMatches();
        }
    }

    /// <summary>Draws every match found on the page being shown.</summary>
    private void ShowMatches()
    {
        // The index is carried into each ShownMatch so the current match can be drawn differently
        // from the others on the same page.
        var page = PageNumber;
        List<ShownMatch> shown = [];
        for (var index = 0; index < _matches.Count; index++)
        {
            // One match may span several boxes, such as words broken across lines, and each box is
            // drawn.
            if (_matches[index].Page == page)
            {
                foreach (var box in _matches[index].Boxes)
                {
                    shown.Add(new ShownMatch(box.Left, box.Bottom, box.Right, box.Top, index == _matchIndex));
                }
            }
        }

        ShownMatches = shown;
    }

    public ICommand BoxMatch => new Act(() =>
    {
        // Needs a current document and a valid current match; otherwise it does nothing.
        var document = _current;
        if (document is null || _matchIndex < 0 || _matchIndex >= _matches.Count)
        {
            return;
        }

        var match = _matches[_matchIndex];
        // A match box is skipped when a mark on the same page already has left, bottom and right
        // within one point of it.
        var boxes = match.Boxes.Where(box => !document.Marks.Any(mark => mark.Page == box.Page
            && Math.Abs(mark.Box.Left - box.Left) < 1 && Math.Abs(mark.Box.Bottom - box.Bottom) < 1
            && Math.Abs(mark.Box.Right - box.Right) < 1)).ToList();
        // When every part is already covered, nothing is added, and only a note is shown.
        if (boxes.Count == 0)
        {
            Toast.Show("That match already has a box over it.", tone: Tone.Info);
            return;
        }

        // Each new box is fitted to the page and given the hand-drawn reason, like a box dragged
        // out on screen.
        var added = boxes.Select(box => AddMark(document, Fit(box with { Why = "drawn by hand" }))).ToList();
        // The last box added is selected so its ground can be given next.
        Select(added[^1]);
        Toast.Show($"Drew a box over “{match.Text}” on page {match.Page.ToString(CultureInfo.InvariantCulture)}. Give it a ground.",
            "Undo", () =>
            {
                // Undo removes only the rows this command added, each by identity.
                foreach (var row in added)
                {
                    document.Marks.Remove(row);
                }

                Changed();
            }, Tone.Info, 6);
    });

    // ------------------------------------------------------------------
    //  The boxes
    // ------------------------------------------------------------------

    public ObservableCollection<MarkRow> Marks => _current?.Marks ?? NoBoxes;
    public bool HasMarks => Marks.Count > 0;
    /// <summary>
    /// True only when a document is shown and it has no boxes. With nothing loaded, both HasMarks
    /// and NoMarks are false.
    /// </summary>
    public bool NoMarks => _current is not null && Marks.Count == 0;

    /// <summary>
    /// The box count is for the current PDF. The count without a ground comes from
    /// BoxesWithoutGround, which sums every listed PDF.
    /// </summary>
    public string BoxCountLine => _current is null || Marks.Count == 0
        ? string.Empty
        : Words.Plural(Marks.Count, "box", "boxes") + " on this PDF"
          + (BoxesWithoutGround > 0 ? " · " + BoxesWithoutGround.ToString(CultureInfo.InvariantCulture) + " without a ground" : string.Empty);

    /// <summary>
    /// Counts boxes still needing a ground across every listed PDF. The Ground for all line and
    /// RedactAsync use the same rule.
    /// </summary>
    public int BoxesWithoutGround => Documents.Sum(document => document.Marks.Count(mark => mark.NeedsGround));
    public bool HasBoxesWithoutGround => BoxesWithoutGround > 0;

    /// <summary>Says how many there are, so that choosing it is a decision about what is met rather than about an unnamed number.</summary>
    public string GroundForAllLine => "Give " + Words.Plural(BoxesWithoutGround, "box", "boxes") + " without a ground…";

    public IReadOnlyList<Choice> GroundForAll { get; }

    public bool HasSelected => _selected is not null;

    /// <summary>
    /// Each row is tied to the document it was made for, so removing it always targets that
    /// document's list, even after another becomes current.
    /// </summary>
    private MarkRow NewMark(RedactDocument document, RedactBox box) =>
        new(box, Select, row => RemoveMark(document, row), row => Failures.Forget(AskGroundAsync(row)), _ => Changed());

    /// <summary>
    /// Every addition goes through Changed, which redraws the boxes and raises WorkChanged.
    /// </summary>
    private MarkRow AddMark(RedactDocument document, RedactBox box)
    {
        var row = NewMark(document, box);
        document.Marks.Add(row);
        Changed();
        return row;
    }

    /// <summary>
    /// The common refresh after any edit to the list or its boxes. It redraws boxes, raises the
    /// source flags, and tells the host the work changed.
    /// </summary>
    private void Changed()
    {
        Reshow();
        foreach (var property in new[] { nameof(HasSource), nameof(NoSource), nameof(HasSeveral) })
            Raise(property);

        WorkChanged?.Invoke();
    }

    /// <summary>
    /// Removes a box with an Undo that puts it back at its old index, clamped to the list's current
    /// length.
    /// </summary>
    private void RemoveMark(RedactDocument document, MarkRow row)
    {
        // Removed only while it is still there, by identity, so that it comes back in the place it was taken from.
        var index = document.Marks.IndexOf(row);
        if (index < 0)
            return;

        document.Marks.RemoveAt(index);
        // Clears the selection so that RemoveSelected and Nudge can't act on a box that is gone.
        if (ReferenceEquals(_selected, row))
            _selected = null;

        Changed();
        Toast.Show("Took away the box on page " + row.Page.ToString(CultureInfo.InvariantCulture) + ".", "Undo", () =>
        {
            // Undo does nothing once the document has left the list or the row is already back.
            if (Documents.Contains(document) && !document.Marks.Contains(row))
            {
                document.Marks.Insert(Math.Min(index, document.Marks.Count), row);
                Changed();
            }
        }, Tone.Info, 6);
    }

    /// <summary>
    /// Acts on the current document's list. If the selected row is not in it, RemoveMark finds no
    /// index and returns.
    /// </summary>
    public void RemoveSelected()
    {
        if (_selected is {} selected && _current is { } current && !_isBusy)
            RemoveMark(current, selected);
    }

    /// <summary>Moves the selected box, or grows it at its lower right, keeping a moved box on the page.</summary>
    public bool Nudge(double across, double down, bool resize)
    {
        // Returns false when nothing is selected or a run is in progress, and true once the box
        // has been placed.
        var m = _selected;
        if (m is null || _isBusy)
        {
            return false;
        }

        var old = m.Box;
        RedactBox wanted;
        // Points run upward on the page, so moving down lowers Bottom, and growing downward lowers
        // Bottom too.
        if (resize)
        {
            // Resizing moves the right and bottom edges, keeping each at least one point from its
            // opposite edge.
            wanted = old with { Right = Math.Max(old.Left + 1, old.Right + across), Bottom = Math.Min(old.Top - 1, old.Bottom - down) };
        }
        else
        {
            // Moving shifts all four edges equally, so the box keeps its size.
            wanted = old with { Left = old.Left + across, Right = old.Right + across, Bottom = old.Bottom - down, Top = old.Top - down };
        }

        // The shift is clamped so the whole box stays on the page. With a page 612 wide, a box 100
        // wide at left 500 nudged by 50 would start at 550; the clamp limits it to 512, so the box
        // ends at 612.
        if (!resize && _pagePoints.Width > 0)
        {
            var dx = Math.Clamp(wanted.Left, 0, Math.Max(0, _pagePoints.Width - old.Width)) - wanted.Left;
            var dy = Math.Clamp(wanted.Bottom, 0, Math.Max(0, _pagePoints.Height - old.Height)) - wanted.Bottom;
            wanted = wanted with { Left = wanted.Left + dx, Right = wanted.Right + dx, Bottom = wanted.Bottom + dy, Top = wanted.Top + dy };
        }
        // Fit runs last, so a resized box is also kept on the page and in order.
        var fitted = Fit(wanted);
        m.Place(fitted.Left, fitted.Bottom, fitted.Right, fitted.Top);
        return true;
    }

    /// <summary>
    /// Moves the selection flag from the old row to the new one and redraws, turning the page first
    /// when the box lies on another page.
    /// </summary>
    private void Select(MarkRow? row)
    {
        if (_selected is not null)
        {
            _selected.IsSelected = false;
        }

        _selected = row;

        if (row is null)
        {
            Reshow();
            return;
        }

        row.IsSelected = true;
        // Turning the page redraws the boxes through ShowPageAsync, so Reshow is not called on
        // that path.
        if (_current is { } current && row.Page != current.Page)
        {
            Failures.Forget(GoToAsync(row.Page));
            return;
        }

        Reshow();
    }

    public void Deselect() => Select(null);

    /// <summary>Asks for a box's ground, with an optional short code after a slash.</summary>
    private async Task AskGroundAsync(MarkRow row)
    {
        // Without dialogs nothing can be asked, and the row stays unchanged.
        if (Dialogs is null)
        {
            return;
        }

        // Prefills the current ground, followed by " / code" when the box has a code.
        var answer = await Dialogs.AskAsync(
            "The ground for this box",
            "The ground in full, as the schedule should give it. To print a short code on the box, put it after a slash.",
            row.HasGround ? row.HasCode ? row.Box.Ground + " / " + row.Box.Code : row.Box.Ground : string.Empty,
            "Without prejudice / WP",
            "Use this ground");
        if (answer is null)
        {
            return;
        }

        // Splits at the last slash. "Without prejudice / WP" gives the ground "Without prejudice"
        // and the code "WP".
        var split = answer.LastIndexOf('/');
        string ground, code;
        // With no slash, or a slash in the first position, the whole answer is taken as the ground
        // with no code.
        if (split <= 0)
        {
            ground = answer.Trim();
            code = string.Empty;
        }
        else
        {
            ground = answer[..split].Trim();
            code = answer[(split + 1)..].Trim();
        }

        // A blank ground leaves the box as it was, so it still needs a ground.
        if (ground.Length > 0)
        {
            row.GiveGround(ground, code);
        }
    }

    /// <summary>Gives every box in every PDF that has no ground yet the one chosen.</summary>
    private void GiveEveryBoxWithout(RedactGround ground)
    {
        // The affected rows are captured first, so Undo clears only those and not boxes given a
        // ground later.
        var given = Documents.SelectMany(document => document.Marks).Where(mark => mark.NeedsGround).ToList();
        if (given.Count == 0)
        {
            return;
        }

        foreach (var mark in given)
        {
            mark.GiveGround(ground.Name, ground.Code);
        }

        // Undo gives empty ground and code, which puts those boxes back among those needing a
        // ground.
        Toast.Show($"Gave {Words.Plural(given.Count, "box", "boxes")} the ground “{ground.Name}”.", "Undo", () =>
        {
            foreach (var mark in given)
            {
                mark.GiveGround(string.Empty, string.Empty);
            }
        }, Tone.Info, 6);
    }

    /// <summary>
    /// Adds boxes covering whole pages of the current PDF. The pages are named as a list with
    /// ranges, such as 2, 5-7.
    /// </summary>
    public ICommand WholePages => new Act(async () =>
    {
        var document = _current;
        if (document is null || Dialogs is null || _isBusy)
        {
            return;
        }

        var answer = await Dialogs.AskAsync("Black out whole pages", $"The pages to black out entirely, such as 2, 5-7. {document.Name} has {Words.Plural(document.Pages, "page")}.", string.Empty, "2, 5-7", "Black them out");
        if (answer is null)
        {
            return;
        }

        // Parses against the document's page count. No pages, or a parse problem, ends with a
        // warning and adds nothing.
        var pages = PageChoice.Parse(answer, document.Pages, out var problem);
        if (pages == null || pages.Count <= 0)
        {
            Toast.Show(problem ?? "No pages were named.", tone: Tone.Warn);
            return;
        }

        IReadOnlyList<RedactBox> boxes;
        try
        {
            // The boxes are built from the file on disk, so read errors are reported rather than
            // thrown.
            boxes = await Task.Run(() => RedactFinder.WholePages(document.Path, pages));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toast.Show(FileProblems.Reading(ex, document.Path), tone: Tone.Warn);
            return;
        }

        // These boxes are added without Fit. Each AddMark refreshes the screen, and Undo removes
        // them all.
        var added = boxes.Select(box => AddMark(document, box)).ToList();
        Toast.Show(Words.Plural(pages.Count, "whole page") + " will be blacked out. Give " + (added.Count == 1 ? "it" : "each") + " a ground.", "Undo", () =>
        {
            foreach (var row in added)
            {
                document.Marks.Remove(row);
            }

            Changed();
        }, Tone.Info, 6);
    });

    /// <summary>
    /// Also refreshed by Reshow and IsBusy, since it depends on both the box count and the busy
    /// flag.
    /// </summary>
    public bool CanAlsoRedactCopies => _current is { Marks.Count: > 0 } && !_isBusy;

    /// <summary>Puts this PDF's boxes on chosen files that are byte for byte the same, compared by hash rather than by name.</summary>
    public ICommand AlsoRedactCopies => new Act(async () =>
    {
        // Needs a host, no run in progress, and a current document to copy boxes from.
        if (_host is null || _isBusy || _current is not { } source)
        {
            return;
        }

        if (source.Marks.Count == 0)
        {
            Toast.Show("Draw the boxes on this PDF first; then they can be put on its identical copies.", tone: Tone.Info);
            return;
        }

        // The source file itself is left out of the chosen files.
        var chosen = (await _host.PickAsync("identical copies of " + source.Name, ["*.pdf"], true))
            .Where(path => !string.Equals(path, source.Path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var same = new List<string>();
        var different = new List<string>();
        var unreadable = new List<string>();
        // Busy while hashing. The finally below clears this flag even on the early return after a
        // source read error.
        IsBusy = true;
        BusyLine = "Comparing the files byte for byte…";
        // Each chosen file is hashed and set aside as identical, different or unreadable.
        // Unreadable files are kept by name only.
        try
        {
            string hash;
            try
            {
                // If the source itself can't be read, nothing can be compared, so the command
                // ends.
                hash = await Task.Run(() => FileHash.Sha256(source.Path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Toast.Show(FileProblems.Reading(ex, source.Path), tone: Tone.Warn);
                return;
            }

            foreach (var path in chosen)
            {
                try
                {
                    (await Task.Run(() => FileHash.Sha256(path)) == hash ? same : different).Add(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    unreadable.Add(Words.FileName(path));
                }
            }
        }
        finally
        {
            IsBusy = false;
            BusyLine = string.Empty;
        }

        // Counts the identical copies that receive boxes. Copies already listed with boxes of
        // their own are named and left as they are.
        var put = 0;
        var keptOwn = new List<string>();
        foreach (var path in same)
        {
            var copy = Documents.FirstOrDefault(open => string.Equals(open.Path, path, StringComparison.OrdinalIgnoreCase));
            // A listed copy that already has boxes keeps them; nothing is added to it.
            if (copy is { Marks.Count: > 0 })
            {
                keptOwn.Add(copy.Name);
                continue;
            }

            // Identical bytes mean the same page count, so a copy not yet listed reuses the
            // source's count without being checked again.
            if (copy is null)
            {
                copy = NewDocument(path, source.Pages);
                Documents.Add(copy);
            }

            // Each copy gets new rows tied to it, holding the same box values as the source.
            foreach (var mark in source.Marks)
            {
                copy.Marks.Add(NewMark(copy, mark.Box));
            }

            put++;
        }

        Changed();
        var lines = new List<string>();
        if (put > 0)
        {
            lines.Add($"Put the same {Words.Plural(source.Marks.Count, "box", "boxes")} on {Words.Plural(put, "identical copy", "identical copies")}; each gets its own redacted copy.");
        }

        if (different.Count > 0)
        {
            lines.Add($"{Words.JoinWords([.. different.Take(3).Select(Words.FileName)])}{(different.Count > 3 ? " and " + (different.Count - 3).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty)} {(different.Count == 1 ? "is" : "are")} not identical, so nothing was put on {(different.Count == 1 ? "it" : "them")}.");
        }

        if (keptOwn.Count > 0)
        {
            lines.Add($"{Words.JoinWords(keptOwn)} already {(keptOwn.Count == 1 ? "has its" : "have their")} own boxes, so {(keptOwn.Count == 1 ? "it was" : "they were")} left as {(keptOwn.Count == 1 ? "it is" : "they are")}.");
        }

        if (unreadable.Count > 0)
        {
            lines.Add(Words.JoinWords(unreadable) + " could not be read to compare.");
        }

        // The message is green only when something was put and every file could be compared and
        // matched.
        Toast.Show(string.Join(" ", lines), null, null, put > 0 && different.Count + unreadable.Count == 0 ? Tone.Ok : Tone.Warn, 10);
    });

    // ------------------------------------------------------------------
    //  Settings and where the copies go
    // ------------------------------------------------------------------

    public string Label
    {
        get => _label;
        set
        {
            if (Set(ref _label, value))
                WorkChanged?.Invoke();
        }
    }

    /// <summary>
    /// Also raises CanRedact, because redacting every page allows a run with no boxes.
    /// </summary>
    public bool EveryPage
    {
        get => _everyPage;
        set
        {
            if (Set(ref _everyPage, value))
            {
                Raise(nameof(CanRedact));
                WorkChanged?.Invoke();
            }
        }
    }

    public bool MakeSearchable
    {
        get => _makeSearchable;
        set
        {
            if (Set(ref _makeSearchable, value))
                WorkChanged?.Invoke();
        }
    }

    /// <summary>
    /// A snapshot of the three settings, used for saving defaults, for state capture and for Undo.
    /// </summary>
    public RedactSettings CurrentSettings => new(_label, _everyPage, _makeSearchable);

    /// <summary>
    /// Goes through the setters, so WorkChanged and the dependent properties are raised.
    /// </summary>
    private void ApplySettings(RedactSettings settings)
    {
        Label = settings.Label;
        EveryPage = settings.EveryPage;
        MakeSearchable = settings.MakeSearchable;
    }

    /// <summary>
    /// Saved under the same key that the constructor loads from.
    /// </summary>
    public ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save("redact", CurrentSettings);
        Toast.Show("These settings are now your defaults for Redact.", tone: Tone.Ok);
    });

    /// <summary>
    /// Restores the built-in values, which match the field initialisers. Undo puts back the
    /// snapshot taken first.
    /// </summary>
    public ICommand UseOriginalDefaults => new Act(() =>
    {
        var before = CurrentSettings;
        ApplySettings(new RedactSettings("Redacted", false, true));
        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplySettings(before), Tone.Info, 6);
    });

    /// <summary>
    /// Display text only. Without a chosen folder it describes the default Redacted subfolder.
    /// </summary>
    public string OutputFolder => _outputFolderPath.Length > 0
        ? _outputFolderPath
        : Documents.Count <= 1 ? "Beside the PDF, in “Redacted”" : "Beside each PDF, in “Redacted”";

    public string OutputFolderPath => _outputFolderPath;
    public bool FolderChosen => _outputFolderPath.Length > 0;

    /// <summary>
    /// A chosen folder takes every copy. Otherwise each copy goes into a Redacted folder beside its
    /// source, or under "." when the path has no directory.
    /// </summary>
    private string FolderFor(RedactDocument document) => _outputFolderPath.Length > 0
        ? _outputFolderPath
        : Path.Combine(Path.GetDirectoryName(document.Path) ?? ".", "Redacted");

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is not null && await _host.PickFolderAsync() is { } folder)
            SetFolder(folder);
    });

    /// <summary>
    /// An empty path means copies go beside their sources again.
    /// </summary>
    public ICommand SaveBeside => new Act(() => SetFolder(string.Empty));

    /// <summary>
    /// Raises everything that shows the folder and tells the host the work changed.
    /// </summary>
    private void SetFolder(string folder)
    {
        _outputFolderPath = folder;
        Raise(nameof(OutputFolder));
        Raise(nameof(OutputFolderPath));
        Raise(nameof(FolderChosen));
        WorkChanged?.Invoke();
    }

    // ------------------------------------------------------------------
    //  Redacting
    // ------------------------------------------------------------------

    public bool IsBusy
    {
        // Also raises the properties that depend on being idle.
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsIdle));
                Raise(nameof(CanRedact));
                Raise(nameof(CanAlsoRedactCopies));
            }
        }
    }

    public bool IsIdle => !_isBusy;

    public string BusyLine { get => _busyLine; private set => Set(ref _busyLine, value); }

    /// <summary>
    /// Needs at least one PDF and either a box somewhere or every-page mode.
    /// </summary>
    public bool CanRedact => !_isBusy && Documents.Count > 0 && (TotalBoxes > 0 || _everyPage);

    public ICommand Run => new Act(async () => await RedactAsync());

    /// <summary>
    /// The switch updates the busy line as it stops.
    /// </summary>
    public ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));

    public bool IsStopping => _stops.IsStopping;
    public bool CanStop => _stops.CanStop;

    /// <summary>
    /// Snapshots the boxes and settings for one document. The same options object later builds that
    /// document's rows in the combined schedule.
    /// </summary>
    private RedactOptions OptionsFor(RedactDocument document) => new()
    {
        Drawn = [.. document.Marks.Select(mark => mark.Box)],
        Label = _label,
        DocumentId = document.DocumentId.Trim(),
        EveryPage = _everyPage,
        MakeSearchable = _makeSearchable,
    };

    private async Task RedactAsync()
    {
        // When the licence gate refuses, it is handed a way to start this run again.
        if (!LicenceGate.Allows(Toast, () => Failures.Forget(RedactAsync())) || !CanRedact)
        {
            return;
        }

        // Every box in every PDF needs a ground before anything runs.
        var without = Documents
            .SelectMany(document => document.Marks.Where(mark => mark.NeedsGround).Select(mark => (Document: document, Mark: mark)))
            .ToList();
        // The first box without a ground is shown and selected, and the run stops.
        if (without.Count > 0)
        {
            await ChooseAsync(without[0].Document);
            Select(without[0].Mark);
            Toast.Show("Give every box a ground first: " + Words.Plural(without.Count, "box has", "boxes have") + " none. The schedule lists the ground for each box, even a plain black one. The first is chosen.", null, null, Tone.Warn, 9);
            return;
        }

        // PDFs with boxes are redacted, or every PDF in every-page mode. The rest are reported as
        // skipped.
        var doing = Documents.Where(document => document.Marks.Count > 0 || _everyPage).ToList();
        var notDoing = Documents.Except(doing).ToList();
        if (Dialogs is not null)
        {
            bool confirmed;
            // A single PDF gets a simple confirmation. Several get a dialog listing each PDF with
            // what will happen to it.
            if (Documents.Count == 1)
            {
                confirmed = await Dialogs.ConfirmAsync(
                    doing[0].Marks.Count == 0
                        ? "Make a copy of " + doing[0].Name + " with every page a picture?"
                        : $"Black out {Words.Plural(doing[0].Marks.Count, "box", "boxes")} in a copy of {doing[0].Name}?",
                    RedactExplanation, "Redact", false);
            }
            else
            {
                // One line per PDF, skipped ones included, so the list shows the whole picture
                // before confirming.
                var lines = string.Join(Environment.NewLine,
                    doing.Select(document => document.Name + ": " + (document.Marks.Count == 0 ? "every page made a picture" : document.CountLine))
                        .Concat(notDoing.Select(document => document.Name + ": no boxes, so no copy is made")));
                var dialog = new TextDialog("Redact " + Words.Plural(doing.Count, "PDF") + "?",
                    RedactExplanation + (doing.Count > 1 ? " One schedule covering all of them is saved too." : string.Empty), lines, "Redact");
                await Dialogs.ShowAsync(dialog);
                confirmed = dialog.Confirmed;
            }

            if (!confirmed)
            {
                return;
            }
        }

        var outcomes = new List<(RedactDocument Document, RedactOptions Options, RedactResult Result)>();
        string? schedule = null;
        string? scheduleProblem = null;
        // From here the finally block always ends the stop switch and clears the busy state.
        IsBusy = true;
        // One token covers the whole run. Stopping affects the current PDF and every PDF after it.
        var stopping = _stops.Begin();
        try
        {
            foreach (var document in notDoing)
            {
                document.Outcome = "No boxes: no copy made";
                document.OutcomeTone = Tone.Info;
            }

            // PDFs are redacted one after another, never at the same time.
            foreach (var (document, index) in doing.Select((each, at) => (each, at)))
            {
                var options = OptionsFor(document);
                var folder = FolderFor(document);
                // With several PDFs, progress lines are prefixed, such as "2 of 3 · name · ".
                var prefix = doing.Count == 1
                    ? string.Empty
                    : $"{(index + 1).ToString(CultureInfo.InvariantCulture)} of {doing.Count.ToString(CultureInfo.InvariantCulture)} · {document.Name} · ";
                // Progress is dropped once stopping is asked for, so the stop switch's own line is
                // not overwritten.
                var progress = new Progress<string>(message =>
                {
                    if (!stopping.IsCancellationRequested)
                        BusyLine = prefix + message;
                });

                RedactResult result;
                // After a stop, each remaining PDF gets a result with a problem and no copy.
                if (stopping.IsCancellationRequested)
                {
                    result = new RedactResult { Source = document.Path, Problem = "Stopped before it was reached. No copy was made." };
                }
                else
                {
                    try
                    {
                        // Passes CancellationToken.None to Task.Run so a stop cannot abandon the
                        // task before it starts; the job itself receives the token. The text
                        // reader is passed only when searchable copies are wanted.
                        result = await Task.Run(() => RedactJob.RunAsync(document.Path, folder, options, _makeSearchable ? Recogniser : null, progress, stopping), CancellationToken.None);
                    }
                    catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                    {
                        result = new RedactResult { Source = document.Path, Problem = "Stopped part way. No copy was kept." };
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Write errors are reported against the output folder, not the source.
                        result = new RedactResult { Source = document.Path, Problem = FileProblems.Saving(ex, folder) };
                    }
                }

                // Three outcomes: valid; a problem with no copy made; or no problem but failed
                // checks, which is shown as an error.
                document.Outcome = result.Valid ? "Redacted and checked"
                    : result.Problem is not null ? "Not redacted: see why on the right" : "Failed its checks: do not use the copy";
                document.OutcomeTone = result.Valid ? Tone.Ok : result.Problem is not null ? Tone.Warn : Tone.Err;
                outcomes.Add((document, options, result));
            }

            // A combined schedule is written only when more than one copy passed. It goes in the
            // folder of the first good copy.
            var good = outcomes.Where(outcome => outcome.Result.Valid).ToList();
            if (good.Count > 1)
            {
                // Falls back to the planned folder when the result path has no directory.
                var folder = Path.GetDirectoryName(good[0].Result.Path) ?? FolderFor(good[0].Document);
                try
                {
                    schedule = await Task.Run(() => RedactSchedule.WriteCombined(folder,
                        [.. good.SelectMany(outcome => RedactSchedule.Rows(outcome.Document.Path, outcome.Result.Boxes, outcome.Options))]));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    scheduleProblem = "The schedule for all of them could not be saved. " + FileProblems.Saving(ex, folder) + " Each copy has its own schedule beside it.";
                }
            }
        }
        finally
        {
            // Runs on every exit, including an exception not caught above.
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
        }

        // Results are shown after the busy state ends, so the screen is idle again when they
        // appear.
        ShowResults(outcomes, notDoing, schedule, scheduleProblem);
    }

    private void ShowResults(List<(RedactDocument Document, RedactOptions Options, RedactResult Result)> outcomes, List<RedactDocument> notDoing, string? schedule, string? scheduleProblem)
    {
        ResultLines.Clear();
        // Counts skipped PDFs too, so one redacted PDF plus one skipped still gets the per-PDF
        // layout.
        var several = outcomes.Count + notDoing.Count > 1;
        foreach (var (document, _, result) in outcomes)
        {
            if (several)
            {
                ResultLines.Add(new ResultLine(document.Name, Palette.Text(Tone.Info)));
            }

            if (result.Problem is { } problem)
            {
                ResultLines.Add(new ResultLine(problem, Palette.Text(Tone.Warn)));
            }

            // With a single PDF every check passed is listed. With several, one summary line per
            // valid copy stands in for its checks.
            if (!several)
            {
                foreach (var check in result.Checks)
                {
                    ResultLines.Add(new ResultLine("✓ " + check, Palette.Text(Tone.Ok)));
                }
            }
            else if (result.Valid)
            {
                ResultLines.Add(new ResultLine($"✓ {Words.FileName(result.Path)}: {Words.Plural(result.Boxes.Count, "box", "boxes")} on {Words.Plural(result.PagesRedacted.Count, "page")}, every check passed.", Palette.Text(Tone.Ok)));
            }

            foreach (var note in result.Notes)
            {
                ResultLines.Add(new ResultLine(note, Palette.Text(Tone.Warn)));
            }

            foreach (var failure in result.Failures)
            {
                ResultLines.Add(new ResultLine("✗ " + failure, Palette.Text(Tone.Err)));
            }
        }

        foreach (var document in notDoing)
        {
            ResultLines.Add(new ResultLine(document.Name + ": no boxes, so no copy was made.", Palette.Text(Tone.Info)));
        }

        if (schedule is not null)
        {
            ResultLines.Add(new ResultLine("✓ One schedule for all of them: " + Words.FileName(schedule) + ".", Palette.Text(Tone.Ok)));
        }

        if (scheduleProblem is not null)
        {
            ResultLines.Add(new ResultLine(scheduleProblem, Palette.Text(Tone.Warn)));
        }

        // Only copies that passed are offered as made files.
        var passed = outcomes.Where(outcome => outcome.Result.Valid).Select(outcome => outcome.Result).ToList();
        MadeFiles = [.. passed.Select(result => result.Path)];
        _resultPassed = passed.Count > 0;
        // Full success needs every outcome valid and the combined schedule saved, when one was
        // attempted.
        var allPassed = passed.Count == outcomes.Count && scheduleProblem is null;

        string summary;
        // Counts other than one, including zero, get the several-copies summary.
        if (outcomes.Count != 1)
        {
            summary = allPassed
                ? $"Made {Words.Plural(passed.Count, "redacted copy", "redacted copies")}, each checked{(schedule is null ? string.Empty : ", and one schedule for them all")}."
                : $"Made {Words.Plural(passed.Count, "redacted copy", "redacted copies")}. {Words.Plural(outcomes.Count - passed.Count, "PDF")} could not be redacted or failed {(outcomes.Count - passed.Count == 1 ? "its" : "their")} checks: see why on the right.";
        }
        else if (!outcomes[0].Result.Valid)
        {
            summary = outcomes[0].Result.Problem ?? "The redacted copy failed its checks. Do not use it; see why on the right.";
        }
        else
        {
            summary = "Redacted copy made and checked: " + Words.FileName(outcomes[0].Result.Path) + ".";
        }

        // The folder of the first passed copy. When none passed, the toast has no Open the folder
        // action.
        var folder = passed.Count > 0 ? Path.GetDirectoryName(passed[0].Path) ?? string.Empty : string.Empty;
        Toast.Show(summary, folder.Length == 0 ? null : "Open the folder", () =>
        {
            if (_host is { } host)
                Failures.Forget(host.OpenFolderAsync(folder));
        }, allPassed ? Tone.Ok : Tone.Warn, 8);
        RaiseAll();
        // The run record falls back to the planned folder of the first outcome, then to the chosen
        // folder, when no copy passed.
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, summary,
            folder.Length > 0 ? folder : outcomes.Count > 0 ? FolderFor(outcomes[0].Document) : _outputFolderPath, allPassed));
    }

    public bool HasResult => ResultLines.Count > 0;
    public bool ResultPassed => _resultPassed;

    /// <summary>
    /// Opens the folder of the first made file; does nothing when none was made.
    /// </summary>
    public ICommand ShowResult => new Act(async () =>
    {
        if (_host is not null && MadeFiles.Count > 0)
            await _host.OpenFolderAsync(Path.GetDirectoryName(MadeFiles[0]) ?? ".");
    });

    /// <summary>
    /// Raises every property that depends on the document list, the results or the folder, then
    /// refreshes the page and the boxes.
    /// </summary>
    private void RaiseAll()
    {
        foreach (var property in new[] { nameof(HasSource), nameof(NoSource), nameof(HasSeveral), nameof(SourceName), nameof(Current), nameof(CanRedact),
            nameof(HasResult), nameof(ResultPassed), nameof(MadeFiles), nameof(OutputFolder), nameof(OutputFolderPath), nameof(FolderChosen), nameof(CanRecognise) })
        {
            Raise(property);
        }

        RaisePage();
        Reshow();
    }

    // ------------------------------------------------------------------
    //  The job
    // ------------------------------------------------------------------

    public JobTool Kind => JobTool.Redact;

    /// <summary>
    /// With several PDFs the name uses the first listed, followed by how many more.
    /// </summary>
    public string SuggestedJobName => _current is null
        ? "Redaction"
        : Documents.Count == 1
            ? "Redact " + Path.GetFileNameWithoutExtension(_current.Path)
            : "Redact " + Path.GetFileNameWithoutExtension(Documents[0].Path) + " and " + Words.Plural(Documents.Count - 1, "more", "more");

    public string JobSummary => Documents.Count == 0
        ? "Nothing chosen"
        : Words.Plural(Documents.Count, "PDF") + ", " + Words.Plural(TotalBoxes, "box", "boxes") + " drawn";

    public int JobFileCount => Documents.Count;
    public bool HasWork => Documents.Count > 0;

    public event Action? WorkChanged;
    public event Action<JobRun>? RunFinished;

    /// <summary>
    /// Captures each PDF's path, identifier and boxes with the settings, the folder and the current
    /// index. The page shown and the search are not kept.
    /// </summary>
    public JsonElement CaptureState() => new RedactSavedJob
    {
        Documents = [.. Documents.Select(document => new RedactSavedDocument(document.Path, document.DocumentId, [.. document.Marks.Select(mark => mark.Box)]))],
        Settings = CurrentSettings,
        OutputFolder = _outputFolderPath,
        Current = _current is null ? 0 : Math.Max(0, Documents.IndexOf(_current)),
    }.ToState();

    /// <summary>
    /// Replaces the list with a saved one. Files that are gone or can no longer be redacted are
    /// named in a warning instead of added.
    /// </summary>
    public async Task RestoreStateAsync(JsonElement state)
    {
        // Reset returns at once while busy, so a restore during a run does not clear the list
        // first.
        Reset();
        var saved = RedactSavedJob.Read(state);
        if (saved is null)
        {
            return;
        }

        ApplySettings(saved.Settings);
        // Set directly; RaiseAll below raises the folder properties.
        _outputFolderPath = saved.OutputFolder;
        var missing = new List<string>();
        foreach (var kept in saved.Documents)
        {
            // A file missing at its saved path is reported by name and skipped.
            if (!File.Exists(kept.Source))
            {
                missing.Add(Words.FileName(kept.Source));
                continue;
            }

            // An existing file is checked again, since it may have changed since it was saved.
            var (problem, pages) = await Task.Run(() => RedactJob.WhyNot(kept.Source));
            if (problem is not null)
            {
                missing.Add(Words.FileName(kept.Source));
                continue;
            }

            var document = NewDocument(kept.Source, pages);
            // The saved identifier replaces the one NewDocument derived from the file name.
            document.DocumentId = kept.DocumentId;
            foreach (var box in kept.Boxes)
            {
                document.Marks.Add(NewMark(document, box));
            }

            Documents.Add(document);
        }

        if (Documents.Count > 0)
        {
            // The saved index is clamped, because skipped files can shorten the list.
            await ChooseAsync(Documents[Math.Clamp(saved.Current, 0, Documents.Count - 1)]);
        }

        RaiseAll();
        if (missing.Count > 0)
        {
            Toast.Show($"{Words.JoinWords(missing)} cannot be opened where {(missing.Count == 1 ? "it was" : "they were")}, so {(missing.Count == 1 ? "it is" : "they are")} not in the list. Moved or renamed? Add {(missing.Count == 1 ? "it" : "them")} again.", null, null, Tone.Warn, 10);
        }
    }

    /// <summary>
    /// Empties the screen. Each document is disposed, so Undo in Clear restores from captured state
    /// rather than from these objects.
    /// </summary>
    public void Reset()
    {
        if (_isBusy)
        {
            return;
        }

        // Cached pictures are dropped before each document is disposed.
        foreach (var document in Documents)
        {
            DropPages(document);
            document.Dispose();
        }

        Documents.Clear();
        _current = null;
        _selected = null;
        _outputFolderPath = string.Empty;
        _findText = string.Empty;
        _scans = [];
        _resultPassed = false;
        MadeFiles = [];
        ResultLines.Clear();
        ClearPage();
        // The field was set directly, so the search timer is not started; the binding is told here
        // instead.
        Raise(nameof(FindText));
        Raise(nameof(HasMatches));
        RaiseAll();
    }

    /// <summary>
    /// Starts over, asking first only when boxes would be lost.
    /// </summary>
    public ICommand Clear => new Act(async () =>
    {
        if (_isBusy || Documents.Count == 0)
        {
            return;
        }

        // With no boxes drawn, or no dialogs, it clears without asking.
        if (TotalBoxes > 0 && Dialogs is not null
            && !await Dialogs.ConfirmAsync("Start again?",
                $"This takes {(Documents.Count == 1 ? "the PDF" : "all " + Words.Plural(Documents.Count, "PDF"))} and {Words.Plural(TotalBoxes, "box", "boxes")} out of Redact. Your PDFs are not changed.",
                "Start again", true))
        {
            return;
        }

        // The state is captured before Reset. Undo restores from it, reading each file again, so
        // moved files are reported as missing.
        var before = CaptureState();
        Reset();
        WorkChanged?.Invoke();
        Toast.Show("Started again. Your PDFs were not changed.", "Undo", () =>
        {
            Failures.Forget(RestoreStateAsync(before));
            WorkChanged?.Invoke();
        }, Tone.Info, 6);
    });
}
