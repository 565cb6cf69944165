using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// Bundle Documents. The list of what goes into a master PDF comes first, and so does the main
/// button: build it. A bundle is assembly with bookmarks drawn from the content.
///
/// What carries from one matter to the next is the style, and that is a template.
/// </summary>
public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>Every named style this firm works with, and which one a new bundle starts from.</summary>
    private readonly TemplateStore _templates;
    private bool _templateEdited;
    private string _projectPath;
    /// <summary>
    /// Whether the entries go into the master's list one after another, in order, so the
    /// viewer's own page numbers and every entry's go with them.
    /// </summary>
    private bool _entriesPosted;
    /// <summary>
    /// Whether the pages are actually in content order. Posting only draws the list;
    /// this is what moving a page does, and what restores the order again.
    /// </summary>
    private bool _moved;
    /// <summary>The selected references the last search found anything behind.</summary>
    private int _found;
    private DocumentRow _anchor;
    private bool _clickAdds;
    private bool _clickRuns;
    private bool _tabDividers;
    private NumberFrom _numberFrom;
    private bool _volumes;
    private bool _whiteBox;
    private NumberStyle _style;
    private NumberPosition _position;
    private NumberColour _numberColour;
    private FrontPlacement _frontAt;
    private bool _doubleSided;
    private SeparateParts _separate;
    private bool _romanFront;
    private bool _restartVolumes;
    private MarginLetters _marginLetters;
    private double _marginSpacing;
    private bool _subDividers;
    private bool _bySize;
    private bool _byId;
    private bool _byFirstPage;
    private bool _indexExcel;
    private bool _indexWord;
    private bool _indexTable;
    private bool _etrial;
    private bool _chronology;
    private bool _spines;
    private bool _tabSheets;
    private CoverStyle _coverStyle;
    private bool _searchable;
    private FrozenNumbering _keepNumbers;
    private WordMarkup _wordMarkup;
    private GeneratedPaper _paper;
    private BookmarkTitles _bookmarkTitles;
    private bool _openFullSize;
    private bool _applying;
    private bool _showBlocked;
    private IReadOnlyList<Choice> _coverStyles;
    private string _lastOutput;
    private string _lastSeparate;

    /// <summary>
    /// Replaces the document a row holds with another, keeping its place, its description and its
    /// decision, because someone going through a long file must not start again just to swap one
    /// exhibit for a truer copy.
    ///
    /// The unresolved marker is cleared: the file exists now.
    /// </summary>
    public async Task ReplaceDocumentAsync(DocumentRow row)
    {
        if (_host is null || _isBusy) return;
        SectionRow section = Sections.FirstOrDefault(@as => @as.Documents.Contains(row));
        if (section is null) return;
        IReadOnlyList<string> picked = await _host.PickDocumentsAsync();
        if (picked.Count == 0) return;
        BundleItem old = row.ToItem();
        // The new item keeps the old one's identity key, so whatever is keyed to this document
        // still finds it after the file changes. Clearing Unresolved drops the missing-file
        // marker, since the picked path exists.
        BundleItem fresh = old with {SourcePath = picked[0], Unresolved = null, Key = old.IdentityKey};
        DocumentRow replacement = NewRow(fresh);
        ItemDecision remembered = row.ToDecision();
        // A row with no recorded decision gets none. The replacement then starts with a fresh
        // row's defaults rather than an empty decision.
        if (remembered is not null) replacement.Restore(remembered);
        // The new row goes into the old row's exact slot, so section order and numbering stay as
        // they were.
        int at = section.Documents.IndexOf(row);
        section.Documents[at] = replacement;
        Select(replacement);
        Changed(false);
        StatusLine = Words.FileName(picked[0]) + " is now in place of " + Words.FileName(old.SourcePath)
            + ". Check the documents again before building.";
        Toast.Show("Replaced with " + Words.FileName(picked[0]) + ", keeping its place and description.",
            "Undo", () =>
            {
                // The section may have been re-sorted or edited since the swap, so the replacement
                // is looked up again rather than reusing the earlier index.
                int now = section.Documents.IndexOf(replacement);
                // If the replacement has left this section, undo does nothing instead of putting
                // the old row back somewhere arbitrary.
                if (now < 0)
                {
                    return;
                }

                // Undo puts back the original row object itself, with its own decision and
                // description, not a rebuilt copy.
                section.Documents[now] = row;
                Changed(false);
            }, Tone.Ok);
    }

    /// <summary>
    /// Sorts one section's documents by the chosen criterion, and by nothing else: documents
    /// the order cannot place go at the end, where the message says they are, rather than guessing.
    /// </summary>
    public void SortSection(SectionRow section, DocumentOrder order = DocumentOrder.Folder)
    {
        // With no documents, or just one, there is nothing to reorder. No toast and no undo entry
        // is made.
        if (_isBusy || section.Documents.Count < 2)
        {
            return;
        }

        // A blank or whitespace-only title would read badly in the message, so a generic subject
        // stands in.
        string which = section.Title.Trim().Length > 0 ? section.Title.Trim() : "The section";
        Sort([section], order, $"{which} is now in {OrderWords(order)}.");
    }

    /// <summary>Sorts every section, each one among its own, which is what a bundle's chronology is.</summary>
    public void SortAll(DocumentOrder order)
    {
        // Only sections with two or more documents are sorted. A one-document section cannot
        // change order.
        List<SectionRow> all = Sections.Where(section => section.Documents.Count > 1).ToList();
        if (_isBusy || all.Count == 0)
        {
            return;
        }

        // The wording counts every section holding documents, not just the ones sorted. For
        // example, sections of 3 and 1 documents give "Each section", while a single section of 3
        // gives "The documents".
        string which = Sections.Count(section => section.Documents.Count > 0) > 1 ? "Each section" : "The documents";
        Sort(all, order, $"{which} {(which == "Each section" ? "is" : "are")} now in {OrderWords(order)}.");
    }

    private void Sort(IReadOnlyList<SectionRow> sections, DocumentOrder order, string done)
    {
        // Each section's order is copied to its own list before sorting, so undo can rebuild it
        // even after the live collection has been cleared and refilled.
        Dictionary<SectionRow, List<DocumentRow>> before = sections.ToDictionary(section => section, section => section.Documents.ToList());
        int unplaced = 0;
        foreach (SectionRow section in sections)
        {
            List<(DocumentRow Row, BundleItem Item)> pairs =
                section.Documents.Select(row => (row, row.ToItem())).ToList();
            // This counts the documents the criterion cannot place. It is counted before sorting,
            // from the same items.
            unplaced += DocumentSort.Unplaced(pairs.Select(pair => pair.Item), order);
            // ToItem builds a fresh item on each call, so the sorted items are mapped back to
            // their rows by reference to the items made just above. Building them again here would
            // match nothing.
            List<DocumentRow> sorted = DocumentSort.Sorted(pairs.Select(pair => pair.Item), order)
                .Select(item => pairs.First(pair => ReferenceEquals(pair.Item, item)).Row).ToList();
            // A section already in order is left untouched, so it raises no collection changes.
            // Clear followed by Add would otherwise redraw the whole list.
            if (!sorted.SequenceEqual(section.Documents))
            {
                section.Documents.Clear();
                foreach (DocumentRow row in sorted)
                {
                    section.Documents.Add(row);
                }
            }
        }

        Changed(false);
        // The trailing sentence appears only when something went unplaced. It is singular or
        // plural by count: 1 "stays", 2 "stay".
        string end = unplaced == 0 ? string.Empty
            : order != DocumentOrder.DocumentId
                ? $" {Words.Plural(unplaced, "document")} without a date Quabelio can read {(unplaced == 1 ? "stays" : "stay")} at the end."
                : $" {Words.Plural(unplaced, "document")} without an ID {(unplaced == 1 ? "stays" : "stay")} at the end.";

        // A sort is a jolt, so it can be undone: everything goes back where it was.
        Toast.Show(done + end, "Undo", () =>
        {
            // Undo restores every section captured before the sort, including sections whose order
            // did not change.
            foreach (KeyValuePair<SectionRow, List<DocumentRow>> pair in before)
            {
                SectionRow section = pair.Key;
                List<DocumentRow> rows = pair.Value;
                section.Documents.Clear();
                foreach (DocumentRow row in rows)
                {
                    section.Documents.Add(row);
                }
            }

            Changed(false);
        }, Tone.Info);
    }

    private static string OrderWords(DocumentOrder order) => order switch
    {
        DocumentOrder.FileName => "file name order",
        DocumentOrder.DocumentId => "document ID order",
        DocumentOrder.Date => "date order, oldest first",
        _ => "alphabetical order",
    };

    /// <summary>Which order a Go menu entry reaches, from its word; unknown words are alphabetical.</summary>
    public static DocumentOrder OrderFrom(string word) => word switch
    {
        "name" => DocumentOrder.FileName,
        "id" => DocumentOrder.DocumentId,
        "date" => DocumentOrder.Date,
        _ => DocumentOrder.Folder,
    };

    public System.Windows.Input.ICommand SortEverySection => new ActOf<string>(word => SortAll(OrderFrom(word)));

    /// <summary>
    /// Fills descriptions on the screen: every document that still shows its file name takes
    /// what it says about itself instead.
    ///
    /// Two sources, each read once: the document's own properties first, and only when there is
    /// nothing written there at all, what the first page says.
    /// </summary>
    public System.Windows.Input.ICommand FillFromDocuments => new Act(async () =>
    {
        if (_isBusy || !HasDocuments)
        {
            return;
        }

        ShowingResults = false;
        // Rows with no source path have no file to read, so they are neither read nor counted.
        List<DocumentRow> rows = Documents.Where(row => row.SourcePath.Length > 0).ToList();
        // Each row's title, ID, notes and particulars are snapshotted so undo can restore exactly
        // what was on screen.
        Dictionary<DocumentRow, (string Title, string DocumentId, string Notes, Dictionary<string, string> Particulars)> before =
            rows.ToDictionary(row => row, row => row.Snapshot());
        // These arrays are indexed by row position. Each parallel worker writes only its own slot,
        // so no lock is needed.
        DocumentMetadata[] read = new DocumentMetadata[rows.Count];
        DocumentMetadata[] spoken = new DocumentMetadata[rows.Count];
        Progress = new ImportProgress(rows.Count, "Reading each document’s own description…");
        // The properties of every file are read in parallel off the UI thread.
        await Task.Run(() => Parallel.For(0, rows.Count, index => read[index] = DocumentMetadata.Read(rows[index].SourcePath)));

        // First pages, but only of documents whose own properties said nothing.
        int[] passages = System.Linq.Enumerable.Range(0, rows.Count).Where(index => !read[index].HasDetail).ToArray();
        if (passages.Length > 0)
        {
            Progress = new ImportProgress(passages.Length, "Reading what the first pages say…");
            int counted = 0;
            await Task.Run(() => Parallel.ForEach(passages, index =>
            {
                spoken[index] = DocumentMetadata.FromContent(TextLayer.FirstPage(rows[index].SourcePath));
                // Workers finish in any order, so the done count is kept with an atomic increment
                // rather than taken from the index.
                Interlocked.Increment(ref counted);
                // Progress is bound to the screen, so it is set on the UI thread. The count is
                // read again at that point, and a later post may carry a larger number than the
                // one that queued it.
                Dispatcher.UIThread.Post(() => Progress = Progress with {Done = Volatile.Read(ref counted)});
            }));
        }

        // Clearing Progress before the loop ends the progress display whichever branches ran.
        Progress = null;
        int detailed = 0;
        for (int index = 0; index < rows.Count; index++)
        {
            // This stops the loop if it ever runs past the number of documents that were read.
            if (index >= read.Length)
            {
                break;
            }

            DocumentMetadata own = read[index];
            // A property title that is the document's own detail, or that equals the current
            // title, is not applied here.
            if (own.Title is not null && !own.OwnDetail && own.Title != rows[index].Title)
            {
                // Only a blank title, or one still showing the file name, is filled from
                // properties. Anything typed stays.
                if (!IsBlank(rows[index].Title) && rows[index].Title != BundleNaming.Describe(rows[index].SourcePath).Title)
                {
                    // Replacing a label someone wrote is not this button's to do.
                    continue;
                }

                rows[index].FromProperties(own);
                detailed++;
                continue;
            }

            // When the document said nothing for itself, what the first page says is filled in
            // where the row still shows the file name. A document whose properties gave a date
            // but no title had no first page read, so there is nothing here for it.
            DocumentMetadata spoke = spoken[index];
            // First-page text is used only while the row still shows the file's own name, and
            // never for the placeholder source names listed.
            if (spoke?.Title is not null && rows[index].Title == BundleNaming.Describe(rows[index].SourcePath).Title
                && rows[index].SourcePath is not ("Cover sheet" or ("blank page" or "This document")))
            {
                rows[index].FromProperties(spoke);
                detailed++;
            }
        }

        // Changed runs even when nothing was filled, so every pass leaves an undo toast.
        Changed(false);

        string from = Words.Plural(detailed, "document" + (detailed == 1 ? string.Empty : "s"));
        string of = Words.Plural(rows.Count, "document" + (rows.Count == 1 ? string.Empty : "s"));
        // The toast reports the filled rows against every row that has a file.
        Toast.Show($"Filled in from metadata in {from} of {of}.", "Undo", () =>
        {
            // Restores exactly what was there before this button ran.
            foreach (KeyValuePair<DocumentRow, (string Title, string DocumentId, string Notes, Dictionary<string, string> Particulars)> pair in before)
            {
                (string Title, string DocumentId, string Notes, Dictionary<string, string> Particulars) o;
                DocumentRow key;
                (key, o) = pair;
                key.Restore(o);
            }

            Changed(false);
        }, Tone.Ok);
    });

    /// <summary>
    /// Uses each document's file name as its ID, for a folder that already names in order:
    /// the identifier half of a file name leading with a number, nothing else; what follows
    /// is a label. The file stays untouched.
    /// </summary>
    public System.Windows.Input.ICommand FileNamesAsIds => new Act(() =>
    {
        if (_isBusy || !HasDocuments)
        {
            return;
        }

        List<DocumentRow> rows = Documents.Where(row => row.SourcePath.Length > 0).ToList();
        Dictionary<DocumentRow, (string Title, string DocumentId, string Notes, Dictionary<string, string> Particulars)> before =
            rows.ToDictionary(row => row, row => row.Snapshot());
        int named = 0;
        foreach (DocumentRow row in rows)
        {
            // The extension is dropped, so a file named "12 Letter.pdf" is split as "12 Letter".
            string stem = System.IO.Path.GetFileNameWithoutExtension(row.SourcePath);
            (string id, string after) = BundleNaming.SplitDocumentId(stem) ?? (stem.Trim(), string.Empty);
            // A row that already carries this ID is skipped and not counted, so running the
            // command twice changes nothing the second time.
            if (row.DocumentId == id)
            {
                continue;
            }

            // A description that was still the file's own (the name as written, or what Quabelio read
            // from it) is replaced by what follows the ID there.
            bool worthless = row.Title == BundleNaming.Describe(row.SourcePath).Title || row.Title == stem;
            row.DocumentId = id;
            if (worthless)
            {
                // With no label after the ID, the title falls back to the ID itself rather than
                // going blank.
                row.Title = after.Length > 0 ? after : id;
            }

            named++;
        }

        // When nothing changed, the change is not marked and no undo is offered.
        if (named == 0)
        {
            Toast.Show("Every document already has its file name as its ID.", null, null, Tone.Info);
            return;
        }

        Changed(false);
        Toast.Show(Words.Plural(named, "document") + (named == 1 ? " now has its" : " now have their")
                   + " file name as the document ID. Use “Fill in from the documents” for descriptions.",
            "Undo", () =>
            {
                foreach ((DocumentRow row, (string Title, string DocumentId, string Notes, Dictionary<string, string> Particulars) o) in before)
                {
                    row.Restore(o);
                }

                Changed(false);
            }, Tone.Ok);
    });
    /// <inheritdoc />
    public JobTool Kind => JobTool.Bundle;

    /// <summary>The title the project's heading gives it when someone has not given one, else its name.</summary>
    public string SuggestedJobName => _title.Trim() is { Length: > 0 } t && t is not ("Bundle" or "Court Book")
        ? t
        : Sections.FirstOrDefault(section => section.Title.Trim().Length > 0) is { } heading
            ? (_title.Trim() + " – " + heading.Title.Trim())
            : _title.Trim() is { Length: > 0 } t2 ? t2 : "Bundle";

    /// <inheritdoc />
    public string JobSummary => Words.Plural(DocumentCount, "document") + " in " + Words.Plural(Math.Max(1, SectionCount), "section");

    /// <inheritdoc />
    public int JobFileCount => DocumentCount;

    /// <inheritdoc />
    public bool HasWork => HasDocuments;

    /// <inheritdoc />
    public event Action WorkChanged;

    /// <inheritdoc />
    public event Action<JobRun> RunFinished;

    /// <inheritdoc />
    // Captures the bundle's own project format (its documents, sections and settings), the
    // same a saved .sudexbundle holds (see RestoreStateAsync).
    public JsonElement CaptureState() => Job.ToState(ToProject());

    /// <inheritdoc />
    public Task RestoreStateAsync(JsonElement state)
    {
        // The captured state is deserialised with the same options used to save it.
        BundleProject project = JsonSerializer.Deserialize<BundleProject>(state, LocalStore.Json);
        // The screen is reset first, so a state that reads as null leaves an empty bundle on the
        // default style rather than the previous one.
        Reset();
        if (project is not null)
        {
            // Passing null for the path leaves the restored bundle without a project file, as
            // Reset left it.
            Load(project, null);
            // The documents are checked again as they are now, not as they were when saved.
            CheckSoon();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public void Reset()
    {
        if (_isBusy)
        {
            return;
        }

        Sections.Clear();
        _importNotes.Clear();
        _findings = [];
        Deselect();
        Search = string.Empty;
        // The prepared bundle is disposed before it is dropped, because it belongs to this view
        // model.
        _prepared?.Dispose();
        _prepared = null;
        _projectPath = null;
        StatusLine = string.Empty;
        ShowingResults = false;
        IndexTableOpen = false;
        SetOutputFolder(string.Empty);
        _fileName = string.Empty;

        // Back to whatever the firm starts a bundle from.
        ApplyTemplate(_templates.Default, quietly: true);
        Raise(nameof(ProjectLine));
        Changed(true);
    }

    /// <summary>Which style is in hand, and whether it has been changed since it was chosen.</summary>
    public string TemplateLine => _templateEdited ? _templateName + " · edited" : _templateName;
    public string TemplateName => _templateName;
    public bool TemplateEdited => _templateEdited;

    /// <summary>The built-ins cannot be saved over or deleted, only used and copied.</summary>
    public bool CurrentIsSaved => !_templates.IsLocked(_templateName) && _templates.Find(_templateName) is not null;

    public bool CurrentIsDefault => string.Equals(_templates.DefaultName, _templateName, StringComparison.CurrentCultureIgnoreCase);
    public string UpdateLabel => "Update “" + _templateName + "” with these settings";
    public string MakeDefaultLabel => "Start new bundles from “" + _templateName + "”";
    public string ExportLabel => "Export “" + _templateName + "” to share…";
    public string RenameLabel => "Rename “" + _templateName + "”…";
    public string DeleteLabel => "Delete “" + _templateName + "”…";

    /// <summary>
    /// Reloads the templates and the picker's country groups, so a template saved or deleted
    /// elsewhere has arrived by the time someone reads the list.
    /// </summary>
    public void RefreshTemplates()
    {
        _templates.Reload();
        _allTemplates = _templates.All();
        _defaultTemplate = _templates.DefaultName;
        // The picker's country is chosen only while none is set or before the picker has opened
        // once. After that, the country someone picked stays.
        if (_pickerCountry.Length == 0 || !_pickerOpenedOnce)
        {
            // Opens on the country of the template in hand, so what someone is using is
            // already in front of them; every country stays one button away.
            BundleTemplate current = _allTemplates.FirstOrDefault(template => string.Equals(template.Name, _templateName, StringComparison.CurrentCultureIgnoreCase));
            // The order of preference is a named country other than "General", then the user's
            // group for file templates, then the firm's group for bundled ones, then the store's
            // own country.
            _pickerCountry = current is {Country.Length: > 0} && current.Country != "General" ? current.Country
                : current?.Source == TemplateSource.Saved ? YoursGroup
                : current?.Source == TemplateSource.Firm ? FirmGroup
                : _templates.Country;
        }
        _pickerOpenedOnce = true;
        // The picker always highlights the template in hand, even when the country stays.
        _pickerSelected = _templateName;
        FillPicker();
        RaiseTemplate();
    }

    /// <summary>
    /// Puts a style's settings in front of someone. A bundle already being set up (documents, or
    /// the decisions they carry) is left where it is, so changing the style cannot lose what has
    /// been done; and it can be put back, because this is a judgement and judgements get changed.
    ///
    /// For an empty bundle the style's own sections come with it. A bundle already in hand keeps
    /// its own: its sections hold its documents' decisions.
    /// </summary>
    private void UseTemplate(BundleTemplate template)
    {
        // The options, the name and the section rows are all captured before anything is applied,
        // so undo has the whole prior state.
        BundleOptions before = Options();
        string previousName = _templateName;
        List<SectionRow> sectionsBefore = Sections.ToList();
        // With documents present, the style switches to the book tab. An empty bundle changes
        // quietly.
        ApplyTemplate(template, quietly: !HasDocuments);
        RefreshTemplates();
        // Sections are compared as row objects. The comparison differs only if ApplyTemplate
        // replaced them, which it does only for an empty bundle.
        bool addedSections = !Sections.SequenceEqual(sectionsBefore);
        Toast.Show(addedSections
            ? $"Settings from “{template.Name}” are in place, with its sections ready to fill: {string.Join(", ", template.Sections)}."
            : "Settings from “" + template.Name + "” are in place. Your documents and the pages you added are as they were.",
            "Undo", () =>
            {
                // The old options go back first. The old name is restored after that, and the
                // snapshot is then retaken so the screen does not show "edited".
                ApplyOptions(before, true);
                if (addedSections)
                {
                    Sections.Clear();
                    foreach (SectionRow section in sectionsBefore)
                    {
                        Sections.Add(section);
                    }

                    // The sections are marked as changed only if they were swapped.
                    Changed(true);
                }

                _templateName = previousName;
                RefreshTemplateState(snapshot: true);
            }, Tone.Info);
    }

    /// <summary>Puts a template's settings into the controls, and fills its section list when the bundle already in hand is empty.</summary>
    private void ApplyTemplate(BundleTemplate template, bool quietly)
    {
        BundleOptions current = Options();
        // The template's settings are laid over the current ones, so anything the template does
        // not set is kept.
        BundleOptions settings = template.ApplyTo(current);
        ApplyOptions(settings, false);

        // The style's own headings, but only onto an empty bundle: a bundle already in hand holds
        // its documents' decisions in its sections.
        if (template.Sections.Count > 0
            && Sections.All(section => section.Documents.Count == 0))
        {
            Sections.Clear();
            foreach (string heading in template.Sections)
            {
                Sections.Add(new SectionRow(this, heading, false));
            }

            Changed(true);
        }

        // The name is set before the snapshot, so the freshly applied settings count as unedited.
        _templateName = template.Name;
        RefreshTemplateState(snapshot: true);
        if (!quietly)
        {
            Tab = "book";
        }
    }

    /// <summary>The settings as text, for a portable template: the portable settings, not this project.</summary>
    private string Portable() => JsonSerializer.Serialize(BundleTemplate.Portable(Options()), LocalStore.Json);

    /// <summary>
    /// Recomputes whether the settings on screen still match the template in hand.
    /// </summary>
    /// <param name="snapshot">Whether the current settings become the template again.</param>
    private void RefreshTemplateState(bool snapshot = false)
    {
        // Before the columns exist the portable settings are not complete, so comparing them would
        // mark the template as edited when it is not.
        if (_templates is null || Columns.Count == 0)
        {
            return;
        }

        string current = Portable();
        if (snapshot)
        {
            _templateSnapshot = current;
        }

        // Edited means the serialised portable settings differ as text from the snapshot taken
        // when the template was chosen.
        bool edited = current != _templateSnapshot;
        // A snapshot always raises the change, because the name may have changed even when the
        // edited flag did not.
        if (edited != _templateEdited || snapshot)
        {
            _templateEdited = edited;
            RaiseTemplate();
        }
    }

    /// <summary>Everything the template area says, in one go: a new style changes all of it.</summary>
    private void RaiseTemplate()
    {
        foreach (string property in new[]
        {
            nameof(TemplateLine), nameof(TemplateName), nameof(TemplateEdited), nameof(CurrentIsSaved),
            nameof(CurrentIsDefault), nameof(UpdateLabel), nameof(MakeDefaultLabel), nameof(ExportLabel),
            nameof(RenameLabel), nameof(DeleteLabel),
        })
        {
            Raise(property);
        }
    }

    /// <summary>Saves the controls as a named style on this computer, where every bundle from now on offers it.</summary>
    public System.Windows.Input.ICommand SaveAsTemplate => new Act(async () =>
    {
        if (Dialogs is null)
        {
            return;
        }

        string name = await Dialogs.AskAsync("Save as a template", "This style and every setting on this tab are kept on this computer, under the name you give it.", "Court book", "Name for the template", "Save");
        // A null answer means the dialog was cancelled.
        if (name is null)
        {
            return;
        }

        try
        {
            BundleTemplate saved = _templates.Save(name, Options());
            // The store may return the template under a name other than the one typed, so its
            // returned name is used.
            _templateName = saved.Name;
            RefreshTemplateState(snapshot: true);
            RefreshTemplates();
            Toast.Show("Saved as “" + _templateName + "”. Bundles from now on start from it.", null, null, Tone.Ok);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Toast.Show(ex is IOException or UnauthorizedAccessException ? "The template could not be saved: " + FileProblems.Describe(ex) : ex.Message, null, null, Tone.Err);
        }
    });

    /// <summary>Puts the current settings over the style in hand, the change ordinary people expect from “save a template”.</summary>
    public System.Windows.Input.ICommand UpdateTemplate => new Act(() =>
    {
        if (!CurrentIsSaved)
        {
            return;
        }

        // The description and section list are carried over, so updating a template replaces only
        // its settings.
        _templates.Save(_templateName, Options(), _templates.Find(_templateName)?.Description ?? string.Empty, _templates.Find(_templateName)?.Sections);
        RefreshTemplateState(snapshot: true);
        Toast.Show("“" + _templateName + "” now has these settings.", null, null, Tone.Ok);
    });

    /// <summary>The style a new bundle starts from.</summary>
    public System.Windows.Input.ICommand MakeDefault => new Act(() =>
    {
        _templates.DefaultName = _templateName;
        RaiseTemplate();
        Toast.Show("New bundles will start from “" + _templateName + "”.", null, null, Tone.Ok);
    });

    /// <summary>Brings in a settings file shared by someone else.</summary>
    public System.Windows.Input.ICommand ImportTemplate => new Act(async () =>
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        if (await _host.PickTemplateAsync() is not { } picked)
        {
            return;
        }

        try
        {
            // An imported template lands in the local store. The name the store returns is used,
            // as on save.
            BundleTemplate saved = _templates.Import(picked);
            _templateName = saved.Name;
            RefreshTemplateState(snapshot: true);
            RefreshTemplates();
            Toast.Show("Imported “" + _templateName + "”.", null, null, Tone.Ok);
        }
        catch (Exception ex)
        {
            Toast.Show("The template could not be imported: " + (ex is JsonException or InvalidOperationException ? ex.Message : FileProblems.Describe(ex)), null, null, Tone.Err);
        }
    });

    /// <summary>Writes the current style out as a file someone can send; the documents are never included.</summary>
    public System.Windows.Input.ICommand ExportTemplate => new Act(async () =>
    {
        if (_host is null)
        {
            return;
        }

        string path = await _host.PickSaveTemplateAsync(OutputFiles.SafeStem(_templateName, 120) + BundleTemplate.Extension);
        if (path is null)
        {
            return;
        }

        try
        {
            // Only the portable settings, name, description and sections are written. Nothing
            // about this project's documents goes into the file.
            new BundleTemplate
            {
                Name = _templateName,
                Options = BundleTemplate.Portable(Options()),
                Description = _templates.Find(_templateName)?.Description ?? string.Empty,
                Sections = _templates.Find(_templateName)?.Sections ?? [],
            }.Write(path);
            Toast.Show(Words.FileName(path) + " is ready to share, with the books in it left out.", null, null, Tone.Ok);
        }
        catch (Exception ex)
        {
            Toast.Show("The template could not be exported: " + FileProblems.Describe(ex), null, null, Tone.Err);
        }
    });

    /// <summary>Renames the style in hand, and carries its settings under the new name.</summary>
    public System.Windows.Input.ICommand RenameTemplate => new Act(async () =>
    {
        if (Dialogs is null || !CurrentIsSaved)
        {
            return;
        }

        string next = await Dialogs.AskAsync("Rename the template", string.Empty, _templateName, "Template name", "Rename");
        // Cancelling, or leaving the name unchanged, does nothing.
        if (next is null || next == _templateName)
        {
            return;
        }

        try
        {
            BundleTemplate saved = _templates.Rename(_templateName, next);
            _templateName = saved.Name;
            RaiseTemplate();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Toast.Show(ex is IOException or UnauthorizedAccessException ? "The template could not be saved: " + FileProblems.Describe(ex) : ex.Message, null, null, Tone.Err);
        }
    });

    /// <summary>Deletes the style in hand, after asking: this cannot be undone.</summary>
    public System.Windows.Input.ICommand DeleteTemplate => new Act(async () =>
    {
        if (Dialogs is null || !CurrentIsSaved)
        {
            return;
        }

        if (!await Dialogs.ConfirmAsync("Delete “" + _templateName + "”?", "The template is removed from this computer. Bundles already built, and the settings on screen now, are not affected.", "Delete template", danger: true))
        {
            return;
        }

        // The toast still names the deleted template, because the name is replaced only after it.
        _templates.Delete(_templateName);
        Toast.Show("Deleted the template “" + _templateName + "”.", null, null, Tone.Info);
        // The style in hand falls back to this name, while the settings on screen stay as they
        // were.
        _templateName = "Standard bundle";
        RefreshTemplateState();
        RaiseTemplate();
    });
    /// <summary>One line about where the bundle is kept: a path, or the fact that there is no file yet.</summary>
    public string ProjectLine => _projectPath is null ? "Not saved as a file" : "Saved as " + Words.FileName(_projectPath);

    public System.Windows.Input.ICommand SaveBundle => new Act(async () =>
    {
        // A project that has never been saved asks for a path. After that, it saves in place.
        await SaveAsync(_projectPath is null);
    });
    /// <summary>
    /// Asks where, when there is a host, because saving a bundle to disk is an outcome someone
    /// names. With no host there is no dialog to open, so the project stays unsaved.
    /// </summary>
    public System.Windows.Input.ICommand SaveBundleAs => new Act(async () =>
    {
        await SaveAsync(true);
    });
    /// <summary>
    /// Opens a saved .sudexbundle, whatever tab someone is on: the file holds its own
    /// settings, so the tab it came from is not what it is for.
    /// </summary>
    public System.Windows.Input.ICommand OpenBundleFile => new Act(async () =>
    {
        string path = null;
        // Nothing opens while busy, without a host, or when the picker returns nothing.
        bool picked = _host is not null && !_isBusy;
        if (picked)
        {
            path = await _host.PickBundleFileAsync();
            picked = path is {Length: > 0};
        }

        if (picked)
        {
            OpenProject(path);
        }
    });
    /// <summary>
    /// Saves the project and remembers the file. Only when there is a host to ask where:
    /// saving somewhere with no host would write somewhere the person never named.
    /// </summary>
    private async Task SaveAsync(bool askForName)
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        string path = _projectPath;
        if (askForName || path is null)
        {
            // The suggested name is the bundle's file name cut to a safe stem of at most 120
            // characters, or "Bundle" when it is blank.
            path = await _host.PickSaveBundleAsync(OutputFiles.SafeStem(FileName.Trim().Length > 0 ? FileName.Trim() : "Bundle", 120) + ".sudexbundle");
            if (path is null)
            {
                return;
            }
        }

        try
        {
            ToProject().Save(path);
            // The path is remembered only after the write succeeds, so a failed save keeps the
            // earlier file as the target.
            _projectPath = path;
            Toast.Show("Saved as " + Words.FileName(path) + ": the list, the decisions and the settings, not the documents.", null, null, Tone.Ok);
            Raise(nameof(ProjectLine));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowBlockedPopup(["The bundle file could not be saved: " + FileProblems.Describe(ex)]);
        }
    }
    private IBundleHost _host;
    private PreparedBundle _prepared;
    /// <summary>The row the holder last pointed at, for telling a click on a row from one on a button inside it.</summary>
    private DocumentRow _selected;
    private bool _isBusy;
    private bool _showingResults;
    /// <summary>Whether the left drawer is pinned open over the work.</summary>
    private bool _drawerOpen;
    private JobSession _session;

    /// <summary>The engine's own converted-document cache, shared across every open.</summary>
    private static ConversionCache _convertedBefore;
    private const string YoursGroup = "Your templates";
    private const string FirmGroup = "Your firm’s";

    /// <summary>Whether the style picker has been opened once, so reopening it keeps the country someone chose.</summary>
    private bool _pickerOpenedOnce;

    /// <summary>
    /// The spreadsheet conversion settings and policy, shared with the sizing tool so there is
    /// one path, not a second one to drift.
    /// </summary>
    private readonly Func<(ExcelConversionSettings Excel, ConversionPolicy Policy)> _spreadsheetRules;
}
