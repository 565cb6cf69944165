/*
 * Drives a tool that adds links to the references in PDF or Word documents, pointing each
 * reference at a page of a chosen bundle. The bundle can be one PDF or several volumes, and a
 * second bundle with its own prefixes and a concordance workbook are optional. Picking, dropping
 * and undo keep the shared state in step: the two volume lists, the prefixes, the concordance path
 * and the flags. Each setter raises every display property that reads the value it changed. For
 * each listed file, RunOneAsync takes a snapshot of that state, turns Word into a PDF, may copy
 * the bundles, runs CrossReferences.Link off the UI thread and turns the result into a
 * FileOutcome.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using Avalonia.Controls;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Links;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.CrossRefs;

public sealed class CrossRefsViewModel : FileToolViewModel<CrossRefSettings>, IToolFiles
{
    public CrossRefsViewModel()
    {
        // Defaults are loaded before the handler below is attached, so the changes they raise do
        // not reach it.
        LoadDefaults();
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CanRun))
            {
                // ReadyToRun reads CanRun, so a binding to it would go stale without this second
                // notice.
                Raise(nameof(ReadyToRun));
            }
            // When a run ends, the files it made are gathered from the rows. A row counts only if
            // its output ends in ".pdf" and does not contain "FAILED CHECKS", so a report or a
            // failed copy is left out.
            if (e.PropertyName == nameof(IsBusy) && !IsBusy)
            {
                _made = [.. Rows
                    .Where(row => row.HasOutput
                        && row.Output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        && !row.Output.Contains("FAILED CHECKS", StringComparison.Ordinal))
                    .Select(row => row.Output)];
                Raise(nameof(MadeFiles));
                Raise(nameof(HasMade));
            }
        };
    }

    /// <summary>
    /// When set, references without a prefix may still be linked, which is why CannotRun accepts
    /// empty prefixes then.
    /// </summary>
    private bool _plainPages;
    /// <summary>
    /// When set, RunOneAsync copies the bundles into the save folder and links to those copies.
    /// </summary>
    private bool _keepTogether;

    /// <summary>
    /// Stays null until AttachExtra runs. Until then every Choose command returns without doing
    /// anything.
    /// </summary>
    private ToolHost? _bookPicker;

    /// <summary>The bundle: every volume of it.</summary>
    public ObservableCollection<string> Book { get; } = [];

    /// <summary>
    /// Volumes of the optional second bundle, kept in the order VolumeOrder gives, the same as
    /// Book.
    /// </summary>
    public ObservableCollection<string> OtherBook { get; } = [];

    /// <summary>
    /// Default prefix, the same one OriginalSettings restores.
    /// </summary>
    private string _prefixes = "CB";

    /// <summary>
    /// Concordance workbook path, or empty for none. Only the path is kept; the table is read again
    /// by the linking engine.
    /// </summary>
    private string _otherPrefixes = string.Empty;
    private string _concordance = string.Empty;

    private bool _tabs = true;

    public override JobTool Kind => JobTool.CrossRefs;
    protected override string DefaultsKey => "crossrefs";
    protected override string DefaultFolderName => "Linked";

    /// <summary>
    /// With RowCount 3 the button reads "Link 3". With 0 or 1 it reads the plain label.
    /// </summary>
    public override string RunLabel => RowCount > 1 ? $"Link {RowCount}" : "Link the references";

    public override void AttachExtra(Control owner) =>
        _bookPicker = new ToolHost(owner, "Bundle PDF (all its volumes)", ["*.pdf"]);

    /// <summary>
    /// Ready only when the base says a run can start and none of the bundle checks in CannotRun
    /// fails.
    /// </summary>
    public bool ReadyToRun => CanRun && CannotRun == null;

    private IReadOnlyList<string> _made = [];

    /// <summary>What the last run made.</summary>
    public IReadOnlyList<string> MadeFiles => _made;

    public bool HasMade => _made.Count > 0;

    public bool HasBook => Book.Count > 0;
    public bool NoBook => Book.Count == 0;

    /// <summary>
    /// Empty when nothing is chosen, whereas BookLine would show "Not chosen yet".
    /// </summary>
    public string BookName => Book.Count == 0 ? string.Empty : BookLine;

    public string BookAction => Book.Count == 0 ? "Choose" : "Change";

    public string BookLine => Line(Book);

    /// <summary>
    /// One file shows its name. Three files a.pdf, b.pdf and c.pdf show "a.pdf and " followed by
    /// Words.Plural(2, "more volume").
    /// </summary>
    private static string Line(IReadOnlyList<string> files) =>
        files.Count == 0 ? "Not chosen yet"
            : files.Count == 1 ? Path.GetFileName(files[0])
            : $"{Path.GetFileName(files[0])} and {Words.Plural(files.Count - 1, "more volume")}";

    /// <summary>
    /// Folder of the first volume. A path with no directory part gives empty rather than null.
    /// </summary>
    public string BookFolder => Book.Count == 0 ? string.Empty : Path.GetDirectoryName(Book[0]) ?? string.Empty;

    /// <summary>
    /// A new command object is made on each read. A cancelled picker returns nothing, which leaves
    /// the current bundle as it was.
    /// </summary>
    public ICommand ChooseBook => new Act(async () =>
    {
        if (_bookPicker == null || IsBusy)
        {
            return;
        }
        var chosen = await _bookPicker.PickFilesAsync();
        if (chosen.Count > 0)
        {
            SetBook(chosen);
        }
    });

    /// <summary>
    /// Replaces the volumes in the order CrossReferences.VolumeOrder returns; the second item of
    /// each pair is ignored. Every property that reads Book is then raised, because the collection
    /// itself notifies none of them.
    /// </summary>
    private void SetBook(IReadOnlyList<string> paths)
    {
        Book.Clear();
        foreach (var (path, _) in CrossReferences.VolumeOrder(paths))
        {
            Book.Add(path);
        }
        Raise(nameof(HasBook));
        Raise(nameof(NoBook));
        Raise(nameof(BookLine));
        Raise(nameof(BookName));
        Raise(nameof(BookAction));
        Raise(nameof(BookFolder));
        Raise(nameof(ReadyToRun));
        Changed();
    }

    public string Prefixes
    {
        get => _prefixes;
        set
        {
            // Null becomes empty. Readiness is raised only when the value really changed, because
            // CannotRun reads the prefixes.
            if (Set(ref _prefixes, value ?? string.Empty))
            {
                Raise(nameof(ReadyToRun));
                Changed();
            }
        }
    }

    // The other bundle, optional: its references start with their own prefixes.
    public bool HasOtherBook => OtherBook.Count > 0;

    /// <summary>
    /// Same wording as BookLine, but empty when nothing is chosen.
    /// </summary>
    public string OtherBookName => OtherBook.Count == 0 ? string.Empty : Line(OtherBook);

    public string OtherBookFolder => OtherBook.Count == 0 ? string.Empty : Path.GetDirectoryName(OtherBook[0]) ?? string.Empty;

    public string OtherBookAction => OtherBook.Count == 0 ? "Choose" : "Change";

    /// <summary>
    /// Uses the same PDF picker as the first bundle. Its one addition is a prompt when no prefixes
    /// are set yet, since CannotRun would otherwise block the run with no hint why.
    /// </summary>
    public ICommand ChooseOtherBook => new Act(async () =>
    {
        if (_bookPicker == null || IsBusy)
        {
            return;
        }
        var chosen = await _bookPicker.PickFilesAsync();
        if (chosen.Count > 0)
        {
            SetOtherBook(chosen);
            if (_otherPrefixes.Trim().Length == 0)
            {
                Toast.Show("Say what its references start with, such as JBA for the authorities.");
            }
        }
    });

    /// <summary>Undoable; the bundle's file itself is not touched.</summary>
    public ICommand RemoveOtherBook => new Act(() =>
    {
        // The volumes and prefixes are captured before clearing, so Undo can restore both. Going
        // through OtherPrefixes on Undo raises readiness again.
        var before = OtherBook.ToList();
        var prefixes = _otherPrefixes;
        SetOtherBook(Array.Empty<string>());
        Toast.Show("The other bundle is no longer used. Its file is not touched.",
            actionLabel: "Undo",
            action: () =>
            {
                SetOtherBook(before);
                OtherPrefixes = prefixes;
            });
    });

    /// <summary>
    /// An empty list clears the second bundle. TabsLine is raised as well, because its wording
    /// depends on whether a second bundle exists.
    /// </summary>
    private void SetOtherBook(IReadOnlyList<string> paths)
    {
        OtherBook.Clear();
        foreach (var (path, _) in CrossReferences.VolumeOrder(paths))
        {
            OtherBook.Add(path);
        }
        Raise(nameof(HasOtherBook));
        Raise(nameof(OtherBookName));
        Raise(nameof(OtherBookFolder));
        Raise(nameof(OtherBookAction));
        Raise(nameof(ReadyToRun));
        Raise(nameof(TabsLine));
        Changed();
    }

    public string OtherPrefixes
    {
        get => _otherPrefixes;
        set
        {
            if (Set(ref _otherPrefixes, value ?? string.Empty))
            {
                Raise(nameof(ReadyToRun));
                Changed();
            }
        }
    }

    /// <summary>The "changes since the earlier edition" spreadsheet saved from
    /// Compare, through which references to the earlier edition are followed.</summary>
    public string Concordance => _concordance;
    /// <summary>
    /// Each of these reads only the stored path and treats empty as none.
    /// </summary>
    public bool HasConcordance => _concordance.Length > 0;
    public string ConcordanceName => _concordance.Length == 0 ? string.Empty : Path.GetFileName(_concordance);
    public string ConcordanceFolder => _concordance.Length == 0 ? string.Empty : Path.GetDirectoryName(_concordance) ?? string.Empty;
    public string ConcordanceAction => _concordance.Length == 0 ? "Choose" : "Change";

    /// <summary>
    /// Uses the bundle picker with a single spreadsheet filter, so it also needs AttachExtra to
    /// have run.
    /// </summary>
    public ICommand ChooseConcordance => new Act(async () =>
    {
        if (_bookPicker == null || IsBusy)
        {
            return;
        }
        var chosen = await _bookPicker.PickAsync("the changes workbook Compare saved", ["*.xlsx", "*.csv"], many: false);
        if (chosen.Count > 0)
        {
            await UseConcordanceAsync(chosen[0]);
        }
    });

    /// <summary>Taken out with an undo.</summary>
    public ICommand RemoveConcordance => new Act(() =>
    {
        // Undo puts the old path back without reading the workbook again.
        var before = _concordance;
        SetConcordance(string.Empty);
        Toast.Show("References are linked as they read again.", actionLabel: "Undo", action: () => SetConcordance(before));
    });

    /// <summary>
    /// The workbook is read on the thread pool only to check it and count its pages. The path is
    /// stored only if the read succeeds. An InvalidDataException shows a warning and keeps the
    /// previous concordance. Any other exception is not caught here.
    /// </summary>
    private async Task UseConcordanceAsync(string path)
    {
        try
        {
            var table = await Task.Run(() => CrossReferences.ReadConcordance(path));
            SetConcordance(path);
            Toast.Show(
                $"References written to the earlier edition are followed to where {Words.Plural(table.Count, "page")} are now.",
                tone: Tone.Ok);
        }
        catch (InvalidDataException bad)
        {
            Toast.Show(bad.Message, tone: Tone.Warn);
        }
    }

    /// <summary>
    /// Raises every Concordance property, then marks the settings changed. Readiness is not raised,
    /// because CannotRun does not read the concordance.
    /// </summary>
    private void SetConcordance(string path)
    {
        _concordance = path;
        foreach (var name in new[] { nameof(Concordance), nameof(HasConcordance), nameof(ConcordanceName), nameof(ConcordanceFolder), nameof(ConcordanceAction) })
        {
            Raise(name);
        }
        Changed();
    }

    /// <summary>Files dropped or pasted on the window. A "changes since the
    /// earlier edition" workbook among them fills in or replaces the one set
    /// aside for concordance rather than joining the files to read. Any other
    /// file still joins the list.</summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        // Dropping during a run does nothing at all, so no concordance is swapped mid-run.
        ArgumentNullException.ThrowIfNull(paths);
        if (IsBusy)
        {
            return;
        }
        // Only the first .xlsx whose name contains that phrase is taken as the concordance. A
        // second such workbook is passed on as an ordinary file, for Refuse to judge.
        var concordance = paths.FirstOrDefault(path =>
            path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(path).Contains(
                "changes since the earlier edition", StringComparison.OrdinalIgnoreCase));
        if (concordance != null)
        {
            await UseConcordanceAsync(concordance);
        }
        // Removal compares paths case-insensitively, so repeats of the chosen workbook's path are
        // dropped as well.
        var rest = paths.Where(path => !string.Equals(path, concordance, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rest.Count > 0)
        {
            await AddFilesAsync(rest);
        }
    }

    public ICommand AddBundleItself => new Act(async () =>
    {
        // With no bundle there is nothing to add, so the user is warned instead.
        if (Book.Count == 0)
        {
            Toast.Show("Choose the bundle first, then add it to the list.", tone: Tone.Warn);
            return;
        }
        // As a file in the list like any other: this is what makes references
        // INSIDE its documents, bound in other files, link up to it. Its own
        // references still link pages within itself, in a new copy.
        await AddFilesAsync([.. Book]);
        Toast.Show("The bundle is in the list: references inside its documents will link to its own pages, in a new copy.");
    });

    public bool KeepTogether
    {
        get => _keepTogether;
        set
        {
            if (Set(ref _keepTogether, value))
            {
                // Only the explanation text depends on this flag. Readiness does not.
                Raise(nameof(LinksLine));
                Changed();
            }
        }
    }

    public string LinksLine =>
        KeepTogether
            ? "The bundle is copied into the save folder beside each linked copy, and the links point at that copy: move, zip or send the folder and every link still opens."
            : "The links point from the linked copy to the bundle where it is now, by the way from one folder to the other. Move them together, keeping that, and the links still open; or tick the box above to put both in the save folder.";

    public bool PlainPages
    {
        get => _plainPages;
        set
        {
            if (Set(ref _plainPages, value))
            {
                // CannotRun allows empty prefixes only when this is set, so readiness has to be
                // raised here.
                Raise(nameof(ReadyToRun));
                Changed();
            }
        }
    }

    public bool Tabs
    {
        get => _tabs;
        // Tabs only steers linking, so nothing else needs raising.
        set { if (Set(ref _tabs, value)) Changed(); }
    }

    public string TabsLine =>
        OtherBook.Count > 0
            ? "With two bundles, a tab is linked when its prefix says which: “CB Tab 5”, “JBA Tab 3”. A bare “Tab 5” is listed for you to check."
            : "A tab with another prefix, such as “JBA Tab 3”, is listed rather than linked to this bundle’s tab.";

    /// <summary>
    /// The checks run in order and the first failure is the message. Example: no bundle and empty
    /// prefixes gives the "Choose the bundle first" text. The last check compares the path strings
    /// case-insensitively, without resolving them to full paths.
    /// </summary>
    protected override string? CannotRun => Book.Count == 0
        ? "Choose the bundle first: the PDF, or all its volumes."
        : _prefixes.Trim().Length == 0 && !_plainPages
            ? "Say what references start with, such as CB, or tick plain page references."
            : OtherBook.Count > 0 && _otherPrefixes.Trim().Length == 0
                ? "Say what the other bundle’s references start with, such as JBA."
                : OtherBook.Any(volume => Book.Contains(volume, StringComparer.OrdinalIgnoreCase))
                    ? "The other bundle is the same file as the first. Choose another, or take it out."
                    : null;

    /// <summary>
    /// Snapshot of every setting, in the order the settings record's constructor takes them.
    /// </summary>
    public override CrossRefSettings CurrentSettings =>
        new(_prefixes, _tabs, [.. Book], _plainPages, _keepTogether,
            _otherPrefixes, [.. OtherBook], _concordance);

    /// <summary>
    /// Resets the options to their defaults but carries the current bundles and concordance. When
    /// this is applied, the chosen files stay.
    /// </summary>
    protected override CrossRefSettings OriginalSettings => new("CB", true, [.. Book], false, false, "", [.. OtherBook], _concordance);

    protected override void ApplySettings(CrossRefSettings settings)
    {
        Prefixes = settings.Prefixes;
        Tabs = settings.Tabs;
        PlainPages = settings.PlainPages;
        KeepTogether = settings.KeepTogether;
        // Null from older saved settings becomes empty.
        OtherPrefixes = settings.OtherPrefixes ?? string.Empty;
        // The bundle only when one was saved, so an empty list does not clear
        // the one already chosen.
        if (settings.Book is { Count: > 0 } bundle)
        {
            SetBook(bundle);
        }
        // Unlike the first bundle, an empty saved list is applied and clears the second bundle.
        // Only null leaves it alone.
        if (settings.OtherBook is { } other)
        {
            SetOtherBook(other);
        }
        if (settings.Concordance is { } earlier)
        {
            SetConcordance(earlier);
        }
    }

    /// <summary>
    /// Null means the file is accepted; a string is the reason it is refused.
    /// </summary>
    protected override string? Refuse(string path) =>
        DocumentTypes.IsPdf(path) || DocumentTypes.Is(DocumentTypes.WordExtensions, path)
            ? null
            : "it is not a PDF or a Word document";

    protected override async Task<FileOutcome> RunOneAsync(string path, string outputFolder, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // With no save folder chosen, each file's copy goes into a "Linked" folder beside it.
        var folder = outputFolder.Length > 0
            ? outputFolder
            : Path.Combine(Path.GetDirectoryName(path) ?? ".", "Linked");
        // Lines gathered here come first in the outcome, before the engine's own checks.
        List<(string line, Tone tone)> lines = [];

        // A Word document is made into a PDF first, and that is what gets
        // linked. The made PDF is copied under the document's own name into a
        // scratch folder, which is deleted afterwards.
        var source = path;
        MadePdf? made = null;
        string? named = null;
        try
        {
            if (!DocumentTypes.IsPdf(path))
            {
                progress.Report("Making a PDF with Word");
                made = await MadePdf.MakeAsync(path, cancellationToken);
                // On failure this returns early. The finally block still disposes the conversion.
                if (!made.IsMade)
                {
                    return new FileOutcome("Not made", Tone.Err,
                        [(made.Problem ?? "It could not be made into a PDF.", Tone.Err)], []);
                }
                var dir = Scratch.PathFor("xref");
                Directory.CreateDirectory(dir);
                named = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".pdf");
                File.Copy(made.Path, named);
                source = named;
                lines.Add(($"Made into a PDF with Word first; {Path.GetFileName(path)} itself was only read.", Tone.Ok));
            }

            // The collections are copied into lists. Keep-together may then swap these lists for
            // copies without touching the chosen volumes.
            IReadOnlyList<string> book = [.. Book];
            IReadOnlyList<string> other = [.. OtherBook];
            if (_keepTogether)
            {
                // One folder is all anyone can move, send or zip, and a link only
                // opens when its target is still beside it: so both bundles go
                // there, and every link points at the copy.
                progress.Report("Copying the bundle beside it");
                // Copying runs on the thread pool, and the token can cancel it only before it
                // starts.
                book = await Task.Run(() => CopyBook(book, folder), cancellationToken);
                if (other.Count > 0)
                {
                    other = await Task.Run(() => CopyBook(other, folder), cancellationToken);
                }
                // Trailing separators are trimmed so that GetFileName gives the folder's name. For
                // example, "C:\Out\Linked\" gives "Linked".
                lines.Add(($"The bundle is copied into {Path.GetFileName(folder.TrimEnd('\\', '/'))} beside it ({string.Join(", ", book.Concat(other).Select(Path.GetFileName))}); the links open that copy, so the folder can be moved or sent as one.", Tone.Ok));
            }

            // This document IS one of the bundles: its own references link
            // within it, in a new copy, rather than binding a second copy of the
            // whole bundle to follow.
            var self = Self(path, Book, book) ?? Self(path, OtherBook, other);
            if (self != null)
            {
                lines.Add(("This is the bundle itself: references to its own pages are linked within it, in a new copy.", Tone.Info));
            }

            // Every bundle to link to. The first may also carry the earlier
            // edition's concordance, saved from Compare, which follows a
            // reference to the page it is now.
            List<CrossReferenceBook> books =
            [
                new()
                {
                    // Only the first bundle carries the concordance. Empty becomes null, meaning
                    // none.
                    Volumes = book,
                    Prefixes = _prefixes,
                    Concordance = _concordance.Length > 0 ? _concordance : null,
                },
            ];
            if (other.Count > 0)
            {
                books.Add(new CrossReferenceBook
                {
                    Volumes = other,
                    Prefixes = _otherPrefixes,
                });
            }
            // SelfVolume is null unless the document is one of the bundle volumes.
            CrossReferenceOptions options = new()
            {
                Prefixes = _prefixes,
                Tabs = _tabs,
                PlainPages = _plainPages,
                SelfVolume = self,
            };

            progress.Report("Finding the references");
            return Outcome(await Task.Run(
                () => CrossReferences.Link(source, books, folder, options),
                cancellationToken), lines);
        }
        finally
        {
            // Runs after success, early return, failure or cancellation alike, so the scratch copy
            // never outlives the run.
            made?.Dispose();
            if (named != null)
            {
                Scratch.TryDelete(Path.GetDirectoryName(named));
            }
        }
    }

    /// <summary>Which bundle the file being linked is, if it is one of them.</summary>
    private static string? Self(string path, IReadOnlyList<string> chosen, IReadOnlyList<string> used)
    {
        // CopyBook yields one entry per volume in the same order, so index i in used is the copy
        // of chosen[i]. The bound on both counts guards against lists of different length.
        for (var i = 0; i < chosen.Count && i < used.Count; i++)
        {
            if (string.Equals(Path.GetFullPath(chosen[i]), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                return used[i];
            }
        }
        return null;
    }

    /// <summary>A bundle's files into one folder, each given a name nothing there
    /// already has: those of the same name and same contents are reused, so a
    /// second document in the list does not copy the same bundle again.</summary>
    private static IReadOnlyList<string> CopyBook(IReadOnlyList<string> book, string folder)
    {
        // Each volume takes one of three paths. A volume already in the folder is used as is. A
        // file there with the same name and the same SHA-256 is reused. Anything else is copied
        // under a name OutputFiles.Unique picks.
        Directory.CreateDirectory(folder);
        List<string> copies = [];
        foreach (var volume in book)
        {
            var target = Path.Combine(folder, Path.GetFileName(volume));
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(volume), StringComparison.OrdinalIgnoreCase))
            {
                copies.Add(volume);
            }
            else if (File.Exists(target) && FileHash.Sha256(target) == FileHash.Sha256(volume))
            {
                copies.Add(target);
            }
            else
            {
                target = OutputFiles.Unique(folder, Path.GetFileName(volume));
                File.Copy(volume, target);
                // File.Copy keeps the source's attributes. Clearing read-only leaves the copy free
                // to be replaced or deleted later.
                File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                copies.Add(target);
            }
        }
        return copies;
    }

    private static FileOutcome Outcome(CrossReferenceResult result, List<(string line, Tone tone)> lines)
    {
        // Engine checks come after the conversion and copy notes.
        lines.AddRange(result.Checks.Select(check => (check, Tone.Ok)));
        // A problem may be linked, meaning followed to where its page is now, or left unlinked.
        // Example: 5 problems with 2 unlinked gives "2 … left unlinked, and 3 … linked".
        var unlinked = result.Problems.Count(each => !each.Linked);
        var linked = result.Problems.Count - unlinked;
        if (result.Problems.Count > 0)
        {
            var report = result.ReportPath;
            var note = report != null ? " The list is saved beside it as " + Path.GetFileName(report) + "." : string.Empty;
            lines.Add((
                unlinked > 0 && linked > 0
                    ? $"{Words.Plural(unlinked, "reference")} left unlinked, and {Words.Plural(linked, "reference")} linked to where {(linked == 1 ? "its page is" : "their pages are")} now.{note}"
                    : unlinked > 0
                        ? Words.Plural(unlinked, "reference") + " left unlinked, each with the reason." + note
                        : $"{Words.Plural(linked, "reference")} linked to where {(linked == 1 ? "its page is" : "their pages are")} now in this edition.{note}",
                unlinked > 0 ? Tone.Warn : Tone.Info));
            // Each one, with its reason.
            lines.AddRange(result.Problems.Select(each => ("    " + each.Line, each.Linked ? Tone.Info : Tone.Warn)));
        }
        // Failures are added even when there were no problems.
        lines.AddRange(result.Failures.Select(failure => (failure, Tone.Err)));

        // Only paths the engine returned are listed: the linked copy, the report, or both.
        string[] made = [.. new[] { result.Path, result.ReportPath }.OfType<string>()];
        if (result.Problem != null)
        {
            lines.Add((result.Problem, Tone.Info));
            // A problem from the engine means nothing was linked. The tone warns only if some
            // references were also left unlinked.
            return new FileOutcome("Nothing linked", unlinked > 0 ? Tone.Warn : Tone.Info, lines, made);
        }
        return new FileOutcome(
            result.Valid ? Words.Plural(result.Linked, "link") ?? "" : "Failed checks",
            result.Valid ? unlinked > 0 ? Tone.Warn : Tone.Ok : Tone.Err,
            lines, made);
    }

    public override void Reset()
    {
        base.Reset();
        // The base reset clears the rows, so the list of made files is cleared with them.
        _made = [];
        Raise(nameof(MadeFiles));
        Raise(nameof(HasMade));
    }
}
