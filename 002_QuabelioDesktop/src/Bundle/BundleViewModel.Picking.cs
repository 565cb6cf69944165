using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Act = Quabelio.Desktop.Conversion.Act;
using Quabelio.Engines.Workspace;
using Words = Quabelio.Desktop.Tools.Words;
using Quabelio.Desktop.Tools;
using IJobTool = Quabelio.Desktop.Shell.IJobTool;

namespace Quabelio.Desktop.Bundle;

    /// <summary>
    /// Joins chosen PDFs — and the attachments inside email exports — into one PDF, sorted into
    /// sections.
    /// </summary>
    public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
    {
    /// <summary>The bundle as it is on screen, as the file that holds it.</summary>
    public BundleProject ToProject() => new()
    {
        Sections = Sections.Select(section =>
        {
            var title = section.Title.Trim();
            return new SavedSection(title, section.Documents.Select(row => SavedItem
                .From(row.ToItem())
                with { Title = row.Title, Date = row.Date, DocumentId = row.DocumentId,
                    Decision = row.Decision is { } kind ? new ItemDecision(kind, row.Reason) : null,
                    Fields = row.SavedFields.Count > 0 ? row.SavedFields : null }).ToList())
            { IsSubsection = section.IsSubsection };
        }).ToList(),
        Options = Options(), OutputFolder = _outputFolderPath, FileName = _fileName,
    };

    /// <summary>Load a .sbp that was opened from disk or double-clicked.</summary>
    public void OpenProject(string path)
    {
        BundleProject project;
        try { project = BundleProject.Load(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        { ShowBlockedPopup([$"{Words.FileName(path)} could not be opened: {FileProblems.Describe(error)}"]); return; }
        Load(project, path);
        // Documents whose files are no longer where the project says they are.
        var moved = Documents.Count(row => row.SourcePath.Length > 0 && !File.Exists(row.SourcePath));
        StatusLine = (moved > 0
            ? $"Opened {Words.FileName(path)}. {Words.Plural(moved, "document")} {(moved == 1 ? "is" : "are")} no longer where {(moved == 1 ? "it was" : "they were")}; the check lists {(moved == 1 ? "it" : "them")}."
            : $"Opened {Words.FileName(path)}. The documents are checked again, as they may have changed since.");
        // The check is posted at background priority, so the window can draw the opened project
        // first.
        CheckSoon();
    }

    /// <summary>Runs the check once the window has nothing more pressing to do.</summary>
    private void CheckSoon() => Avalonia.Threading.Dispatcher.UIThread.Post(() => CheckAsync(),
        Avalonia.Threading.DispatcherPriority.Background);

    private void Load(BundleProject project, string? path)
    {
        Sections.Clear();
        _importNotes.Clear();
        _findings = Array.Empty<PreflightFinding>();
        Deselect();
        // The prepared output belongs to the bundle being replaced, so it is disposed of before
        // the new sections load.
        _prepared?.Dispose();
        _prepared = null;
        ApplyOptions(project.Options, true);
        // A project written from a saved example carries that example's exact numbers; opening it
        // should show that example as chosen, so touching one of its fields is easy to spot.
        _templateName = _templates.All()
            .FirstOrDefault(template => JsonSerializer.Serialize(template.Options, LocalStore.Json) == Portable())
            ?.Name ?? _templateName;
        RefreshTemplateState(false);
        foreach (var savedSection in project.Sections)
        {
            var section = new SectionRow(this, savedSection.Title, savedSection.IsSubsection);
            foreach (var item in savedSection.Items)
            {
                var row = NewRow(item.ToItem());
                if (item.Decision is { } kept) row.Restore(kept);
                section.Documents.Add(row);
            }
            Sections.Add(section);
        }
        FileName = project.FileName;
        if (project.OutputFolder.Length > 0) SetOutputFolder(project.OutputFolder);
        _projectPath = path;
        Raise(nameof(ProjectLine));
        AfterAdding();
    }

    /// <summary>Put the values from a CSV or spreadsheet into the documents they name.</summary>
    public ICommand FillFromSpreadsheet => new Act(async () =>
    {
        if (_host is null || Dialogs is null) return;
        if (await _host.PickFileAsync("a CSV, a TSV or a spreadsheet", ["*.csv", "*.tsv", "*.xlsx"]) is not { } path) return;
        var file = Words.FileName(path);
        var dialog = new ValuesDialog(this, file, BundleValues.ReadTable(path));
        await Dialogs.ShowAsync(dialog);
        // A cancelled dialog fills in nothing.
        if (!dialog.Confirmed) return;
        ApplyValues(dialog, file);
    });

    /// <summary>Every document as the row the value matcher compares against.</summary>
    internal IReadOnlyList<DocumentKey> Keys() => new List<DocumentKey>(
        Documents.Select((row, index) => new DocumentKey(index, row.SourcePath, row.DocumentId, row.Tab, row.Title)));

    /// <summary>Put matched values into their documents, say how far they match, and offer to undo.</summary>
    private void ApplyValues(ValuesDialog dialog, string file)
    {
        var rows = Documents.ToList();
        // The snapshots cover every document, not just the matched ones, because the undo restores
        // them all. Rows added after this point are not covered.
        var before = rows.ToDictionary(row => row, row => row.Snapshot());
        var match = dialog.Match;
        List<(int Column, string Key)> columns = [];
        foreach (var mapping in dialog.Mappings.Where(mapping => mapping.Target is not null))
        {
            var key = mapping.Target!.Key;
            // "new" stands for a column created from the sheet's heading, upper-cased. Each such
            // mapping adds its own column when the values are applied.
            if (key == "new") key = AddCustomColumn(mapping.Heading.ToUpperInvariant()).Key;
            columns.Add((mapping.Column, key));
        }
        var filled = 0;
        foreach (var (index, csvRow) in match.RowOfDocument)
        {
            // This index refers to Documents as they stood when the matcher was built from Keys().
            // The rows were copied at line 123, so that order is the one used here.
            var document = rows[index];
            var changed = false;
            foreach (var (csvColumn, key) in columns)
            {
                var value = dialog.Table.Cell(csvRow, csvColumn);
                // An empty cell never clears a value that is already there.
                if (value.Length == 0) continue;
                // With OnlyBlanks set, a field that already holds text is left alone, even when
                // the sheet holds something else.
                if (dialog.OnlyBlanks && Current(document, key).Length > 0) continue;
                changed |= Put(document, key, value);
            }
            // A document counts once, however many of its fields changed, and only if at least one
            // value was different.
            filled += changed ? 1 : 0;
        }
        foreach (var row in match.UnmatchedRows)
            _importNotes.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Not matched"), $"{file}, {row}",
                "Nothing was filled in from it. Check the value it is matched by."));
        Changed(true);
        if (match.UnmatchedRows.Count > 0) DrawerOpen = true;
        Toast.Show($"Filled in {Words.Plural(filled, "document")} from {file}." +
            (match.UnmatchedRows.Count > 0 ? $" {Words.Plural(match.UnmatchedRows.Count, "row")} matched nothing; see Worth checking first." : string.Empty),
            "Undo", () =>
            {
                foreach (var (row, snapshot) in before) row.Restore(snapshot);
                Changed(true);
            }, Tone.Info);
    }

    /// <summary>What a document holds now, for the change the toast can take back.</summary>
    private static string Current(DocumentRow row, string key) => key switch
    {
        "title" => row.Title,
        "date" => row.Date,
        "id" => row.DocumentId,
        _ => row.FieldValue(key),
    };

    /// <summary>Put a value in under `key`; `false` when it already held it.</summary>
    private static bool Put(DocumentRow row, string key, string value)
    {
        switch (key)
        {
            case "title": if (row.Title == value) return false; row.Title = value; return true;
            case "date": if (row.Date == value) return false; row.Date = value; return true;
            case "id": if (row.DocumentId == value) return false; row.DocumentId = value; return true;
            default: return row.SetField(key, value);
        }
    }

    public void StructureChanged()
    {
        _moved = true;
        PostEntries();
    }

    private void PostEntries()
    {
        // Many changes in one turn share a single rebuild. The flag is cleared only once the
        // rebuild runs.
        if (_entriesPosted) return;
        _entriesPosted = true;
        // The rebuild waits its turn on the queue, so the lists are never altered while Avalonia
        // is still laying them out.
        Avalonia.Threading.Dispatcher.UIThread.Post(RebuildEntries, Avalonia.Threading.DispatcherPriority.Default);
    }

    private void RebuildEntries()
    {
        // The flag is cleared first, so a change made during this rebuild posts another one rather
        // than being lost.
        _entriesPosted = false;
        var words = Search.Trim();
        List<object> wanted = [], table = [];
        var found = 0;
        foreach (var section in Sections)
        {
            table.Add(section);
            List<object> matching = [];
            foreach (var row in section.Documents)
            {
                table.Add(row);
                var hit = words.Length > 0 && row.Matches(words);
                row.IsMatch = hit;
                // With no search words, every row is kept and IsMatch is false. A section shows
                // only when the search is empty or at least one of its rows matches.
                if (words.Length == 0 || hit) matching.Add(row);
            }
            // The count grows only while searching, so _found is 0 when the box is empty.
            found += words.Length > 0 ? matching.Count : 0;
            if (words.Length == 0 || matching.Count > 0)
            {
                wanted.Add(section);
                wanted.AddRange(matching);
            }
        }
        _found = found;
        // Every change below is patched where it has to fire — Avalonia reads the index of one
        // item to decide what a change means.
        var entries = Sync(ListEntries, wanted);
        if (entries is not null) { ListEntries = entries; Raise(nameof(ListEntries)); }
        var tableEntries = Sync(TableEntries, table);
        if (tableEntries is not null) { TableEntries = tableEntries; Raise(nameof(TableEntries)); }
        Raise(nameof(SearchLine));
        Raise(nameof(NothingFound));
        // A structural change also needs the refresh, and it runs only after both lists match the
        // sections again.
        if (_moved) { _moved = false; RefreshNow(); }
    }

    /// <summary>
    /// Sends an observable list to its new contents with the fewest changes, so the index of every
    /// row that stayed put is true when its change fires. Returns a replacement only when more
    /// than 200 changes would be needed.
    /// </summary>
    private static ObservableCollection<object>? Sync(ObservableCollection<object> list, List<object> wanted)
    {
        // What has not changed at either end is not touched at all.
        var start = 0;
        while (start < list.Count && start < wanted.Count && list[start] == wanted[start]) start++;
        var end = list.Count;
        var newEnd = wanted.Count;
        // The tail scan stops at start, so the middle spans never overlap the matched head. With a
        // list of 10 and a wanted list of 11 that differ only at index 4, start is 4, end is 4 and
        // newEnd is 5. That makes one insert and no removal.
        while (end > start && newEnd > start && list[end - 1] == wanted[newEnd - 1]) { end--; newEnd--; }
        // Past 200 removals plus insertions, one fresh list is returned and raised, rather than
        // firing that many single changes. For example, 150 rows out and 60 in is 210, so the list
        // is replaced.
        if ((end - start) + (newEnd - start) > 200) return new(wanted);
        // Removals run from the back, so each index still points at the item it was chosen for.
        // Inserts then run forward, so position i is already right for wanted[i].
        for (var i = end - 1; i >= start; i--) list.RemoveAt(i);
        for (var i = start; i < newEnd; i++) list.Insert(i, wanted[i]);
        return null;
    }

    /// <summary>Words the sections and documents are searched for.</summary>
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value ?? string.Empty, "Search")) { Raise(nameof(Searching)); PostEntries(); } }
    }
    /// <summary>True while there is anything to find, for the clear button.</summary>
    public bool Searching => Search.Trim().Length > 0;
    /// <summary>How many documents the words appear in; in the bar only while searching.</summary>
    public string SearchLine => Searching ? $"{_found.ToString(CultureInfo.InvariantCulture)} of {Words.Plural(DocumentCount, "document")} found" : string.Empty;
    public bool NothingFound => Searching && _found == 0;
    /// <summary>Empties the search box.</summary>
    public ICommand ClearSearch => new Act(() => Search = string.Empty);

    /// <summary>How the next click on a document should read, recorded by the tree before it reports the click.</summary>
    public void ClickWith(bool adds, bool runs) { _clickAdds = adds; _clickRuns = runs; }

    /// <summary>One row was clicked, in whatever manner; the click decides which.</summary>
    public void Choose(DocumentRow row)
    {
        var adds = _clickAdds;
        var runs = _clickRuns;
        // The modifiers apply to one click only, so a click that arrives without ClickWith reads
        // as a plain one.
        _clickAdds = _clickRuns = false;
        // A range click needs an earlier anchor. Without one, or when either row is hidden by the
        // search, it falls through to a plain click.
        if (runs && _anchor is not null)
        {
            // Every row between this one and the last one clicked — whatever else is picked stays,
            // and whether the clicked row is then on or off doesn't enter into it.
            var rows = ListEntries.OfType<DocumentRow>().ToList();
            var from = rows.IndexOf(_anchor);
            var to = rows.IndexOf(row);
            if (from >= 0 && to >= 0)
            {
                // Without the add modifier, the range replaces whatever was picked before. With
                // it, the range is added.
                if (!adds) Unpick();
                // Both ends are included. For example, an anchor at 2 and a click at 5 picks rows
                // 2 through 5, in either direction.
                foreach (var between in rows.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1)) between.IsPicked = true;
                RaisePicks();
                Show(row, true);
                return;
            }
        }
        // An adding click toggles the row and moves the anchor even when the row is switched off.
        // A plain click leaves only this row picked.
        if (adds) { row.IsPicked = !row.IsPicked; _anchor = row; }
        else { Unpick(); row.IsPicked = true; _anchor = row; }
        RaisePicks();
        Show(row, true);
    }

    /// <summary>
    /// Every document taken, in the order they appear. The one the Move up/down gestures act on.
    /// Falls back to the one on show when nothing was taken.
    /// </summary>
    public IReadOnlyList<DocumentRow> PickedRows
    {
        get
        {
            var taken = Documents.Where(row => row.IsPicked).ToList();
            return taken.Count > 0 ? taken
                : _selected is null ? [] : [_selected];
        }
    }
    /// <summary>How many are taken, for the basket's heading.</summary>
    public int PickedCount => Documents.Count(row => row.IsPicked);
    /// <summary>Whether more than one is taken, which is what the heading changes for.</summary>
    public bool ManyPicked => PickedCount > 1;
    /// <summary>The basket's heading.</summary>
    public string PickedLine => $"{Words.Plural(PickedCount, "document")} chosen";

    private void Unpick() { foreach (var row in Documents.Where(row => row.IsPicked)) row.IsPicked = false; }
    private void RaisePicks() { Raise(nameof(PickedCount)); Raise(nameof(ManyPicked)); Raise(nameof(PickedLine)); }

    /// <summary>Empties the basket.</summary>
    public ICommand ClearPicked => new Act(() => { Unpick(); if (_selected is not null) _selected.IsPicked = true; RaisePicks(); });
    /// <summary>Takes the chosen documents out of the bundle.</summary>
    public ICommand TakeOutPicked => new Act(TakeOut);

    /// <summary>Takes every chosen document out of its section, not only the one on show.</summary>
    public void TakeOut()
    {
        var rows = PickedRows;
        if (_isBusy || rows.Count == 0) return;
        // A single document goes through RemoveDocument instead of the toast below.
        if (rows.Count == 1) { RemoveDocument(rows[0]); return; }
        var undo = OrderSnapshot();
        foreach (var row in rows)
        {
            Sections.FirstOrDefault(section => section.Documents.Contains(row))?.Documents.Remove(row);
            row.IsPicked = false;
        }
        // A shown row that has been taken out is cleared, so no removed row stays on show.
        if (_selected is not null && rows.Contains(_selected)) Deselect();
        RaisePicks();
        Changed(true);
        Toast.Show($"Took {Words.Plural(rows.Count, "document")} out of the bundle. The files themselves are untouched.", "Undo", undo, Tone.Info);
    }

    public ICommand MovePickedUp => new Act(() => MovePicked(-1));
    public ICommand MovePickedDown => new Act(() => MovePicked(1));

    /// <summary>One step up or down through the document order, across section boundaries.</summary>
    public void MovePicked(int direction)
    {
        var rows = PickedRows;
        if (_isBusy || rows.Count == 0) return;
        if (rows.Count == 1) { MoveDocument(rows[0], direction); Revealing?.Invoke(rows[0]); return; }
        // Several at once in the order they appear, each stepping past the one above it so
        // none passes another. The edge that would stop the block early ends the lot.
        var all = Documents.ToList();
        // Sorting by bundle position makes the first and last rows the true ends of the block,
        // whatever order the rows were picked in.
        var ordered = rows.OrderBy(row => all.IndexOf(row)).ToList();
        // Only the leading row of the block is tested against the edge. If it cannot step, nothing
        // moves, so the block is never split.
        if (!CanStep(direction < 0 ? ordered[0] : ordered[^1], direction)) return;
        Toast.Remember($"Moved {Words.Plural(ordered.Count, "document")}", OrderSnapshot());
        // Moving up, the topmost row steps first; moving down, the bottommost row steps first.
        // Each mover then goes into a gap its neighbour has already left, and the block keeps its
        // order.
        foreach (var mover in direction < 0 ? ordered : Enumerable.Reverse(ordered)) Step(mover, direction);
        Changed(true);
        Revealing?.Invoke(direction < 0 ? ordered[0] : ordered[^1]);
    }

    /// <summary>The sections, for the "move to" picker that does not need a drag.</summary>
    public IReadOnlyList<Choice> MoveTargets => new List<Choice>(
        Sections.Select(section => new Choice(section.Name, () => MovePickedTo(section))));

    /// <summary>Every chosen document, lifted out and put at the end of `target`.</summary>
    public void MovePickedTo(SectionRow target)
    {
        // In the order they read in the bundle, so they keep that order at the end of the section.
        var all = Documents.ToList();
        // The rows are ordered before the checks, so PickedRows is read only once.
        var rows = PickedRows.OrderBy(row => all.IndexOf(row)).ToList();
        // The target must be one of this bundle's sections.
        if (_isBusy || rows.Count == 0 || !Sections.Contains(target)) return;
        var undo = OrderSnapshot();
        foreach (var row in rows)
        {
            Sections.FirstOrDefault(section => section.Documents.Contains(row))?.Documents.Remove(row);
            target.Documents.Add(row);
        }
        Changed(true);
        Toast.Show($"Moved {(rows.Count == 1 ? $"“{rows[0].Title}”" : Words.Plural(rows.Count, "document"))} to {target.Name}.",
            "Undo", undo, Tone.Info);
        Revealing?.Invoke(rows[0]);
    }

    /// <summary>The marking typed for the documents taken.</summary>
    public string PickedMarking { get => _pickedMarking; set => Set(ref _pickedMarking, value ?? string.Empty, "PickedMarking"); }
    /// <summary>Puts the typed marking on every document taken, as the common bundle markings do.</summary>
    public ICommand MarkPicked => new Act(() =>
    {
        var rows = PickedRows;
        if (rows.Count == 0) return;
        // Only the marking is kept for undo. The document order is not touched.
        var before = rows.ToDictionary(row => row, row => row.Marking);
        var marking = PickedMarking.Trim();
        // An empty trimmed marking takes the marking off.
        foreach (var row in rows) row.Marking = marking;
        Toast.Show(marking.Length == 0 ? "Took the markings off " + Words.Plural(rows.Count, "document") + "."
            : $"Marked {Words.Plural(rows.Count, "document")} {marking.ToUpperInvariant()}.", "Undo",
            () => { foreach (var (row, value) in before) row.Marking = value; }, Tone.Info);
    });

    /// <summary>Asked by the document menu, for the one to move to the top of the page.</summary>
    public event Action<DocumentRow>? Revealing;

    /// <summary>
    /// Sets an email's attachments apart, after it as documents of their own, or takes them back
    /// in with it.
    /// </summary>
    public void ListAttachments(DocumentRow email, bool apart)
    {
        var section = Sections.FirstOrDefault(section => section.Documents.Contains(email));
        if (section is null) return;
        if (!apart)
        {
            var here = AttachmentRowsOf(email);
            if (here.Count == 0) return;
            var undo = OrderSnapshot();
            // Each attachment row is removed from whichever section holds it now, since it may
            // have been moved away from the email.
            foreach (var row in here) Sections.FirstOrDefault(section => section.Documents.Contains(row))?.Documents.Remove(row);
            Changed(true);
            Toast.Show(Words.Plural(here.Count, "attachment") + " " + (here.Count == 1 ? "goes" : "go") + " back in with the email.",
                "Undo", () => { undo(); email.AttachmentsApart = true; }, Tone.Info);
            return;
        }
        // This set holds the numbers of the attachments that already have rows, so none is listed
        // twice.
        var have = AttachmentRowsOf(email).Select(row => row.Attachment).ToHashSet(StringComparer.Ordinal);
        // New rows go after the email and any attachment rows already there. The index is kept
        // within the section's length, because earlier rows may sit elsewhere.
        var at = section.Documents.IndexOf(email) + 1 + have.Count;
        var added = 0;
        foreach (var attachment in email.Attachments.Where(attachment => attachment.IsIn && !have.Contains(attachment.Number)))
        {
            section.Documents.Insert(Math.Min(at++, section.Documents.Count), NewRow(new BundleItem(email.SourcePath,
                Path.GetFileNameWithoutExtension(attachment.Name), email.Date) { Attachment = attachment.Number }));
            added++;
        }
        // No attachments known yet: they are found when the documents are checked.
        if (email.Attachments.Count == 0)
            StatusLine = $"The attachments of “{email.Title}” are listed under it once the documents are checked.";
        if (added > 0) Changed(true);
    }

    /// <summary>
    /// Flicking an attachment in or out of the bundle while they are set apart: in becomes its own
    /// document, out takes it back. Nothing happens while they are together.
    /// </summary>
    public void AttachmentChosen(DocumentRow email, string number, bool isIn)
    {
        if (!email.AttachmentsApart) return;
        var row = AttachmentRowsOf(email).FirstOrDefault(each => each.Attachment == number);
        // Switching an attachment in lists every attachment that is in and still missing, not only
        // this one.
        if (isIn && row is null) { ListAttachments(email, true); return; }
        if (!isIn && row is not null)
        {
            Sections.FirstOrDefault(section => section.Documents.Contains(row))?.Documents.Remove(row);
            Changed(true);
        }
    }

    /// <summary>The rows this email's attachments have been split into, in bundle order.</summary>
    private List<DocumentRow> AttachmentRowsOf(DocumentRow email) =>
        Documents.Where(row => row.IsAttachment && string.Equals(row.SourcePath, email.SourcePath,
            StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Lists the attachments of every email whose attachments are set apart; true when any were added.
    /// </summary>
    private bool ListKnownAttachments()
    {
        var added = false;
        // The list is copied first because ListAttachments inserts rows into the sections while
        // this loop runs.
        foreach (var email in Documents.Where(row => row.IsEmail && row.AttachmentsApart && row.Attachments.Count > 0).ToList())
        {
            var had = AttachmentRowsOf(email).Count;
            ListAttachments(email, true);
            // Added is true only if the number of rows actually grew.
            added |= AttachmentRowsOf(email).Count > had;
        }
        return added;
    }
}
