using System;
using System.Collections.Generic;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>One file in the bundle, and what will become of it.</summary>
public sealed class DocumentRow : Observable
{
    string _title;
    string _date;
    string _documentId;
    bool _isSelected;
    bool _isPicked;
    bool _isMatch;
    PreparedItem? _prepared;
    DecisionKind? _decision;
    bool _isDragging;

    // What the bundle keeps about the document besides its title, date and reference: the objection mark, the
    // withdrawal, the key, the chosen pages, the turn, the marking, the placeholder reason and the attachments.
    bool _objection;
    string? _withdrawn;
    readonly string _key;
    string _pages;
    int _turn;
    string _turnPages;
    string _marking;
    string? _placeholder;
    readonly List<string> _leftOut;
    bool _apart;
    bool _notDuplicate;
    string _tab = string.Empty;
    string _reason = string.Empty;

    // Values for the custom columns of the index, edited inline on the row. Keyed by column name.
    readonly Dictionary<string, string> _fields = new(StringComparer.Ordinal);

    // One per custom column of the index, so each value sits in the cell of its column.
    public ObservableCollection<FieldRow> Fields { get; } = new();

    // What the email carries, one per attachment, once it has been read. What is ticked on each decides which
    // of them stay in the bundle.
    public ObservableCollection<AttachmentRow> Attachments { get; } = new();

    public DocumentRow(BundleViewModel owner, BundleItem item)
    {
        Owner = owner;
        SourcePath = item.SourcePath;
        _key = item.Key;
        _objection = item.Objection;
        _withdrawn = item.Withdrawn;
        Unresolved = item.Unresolved;
        _title = item.Title;
        _date = item.Date;
        _documentId = item.DocumentId;
        _pages = item.Pages;
        _turn = item.Turn;
        _turnPages = item.TurnPages;
        _marking = item.Marking;
        _placeholder = item.Placeholder;
        // Copied into a list of the row's own, since it is added to and removed from as
        // attachments are ticked.
        _leftOut = item.AttachmentsLeftOut.ToList();
        _apart = item.AttachmentsApart;
        Attachment = item.Attachment;
        _notDuplicate = item.NotDuplicate;
        foreach (var (key, value) in item.Fields)
        {
            _fields[key] = value;
        }

        DecisionOptions = [
            new Choice("A placeholder page", () => Decide(DecisionKind.Placeholder))
            {
                Tip = "A page in its place saying what it was and why it is not there."
            },
            new Choice("Leave it out", () => Decide(DecisionKind.Exclude))
            {
                Tip = "Not in the bundle; listed as left out, with your reason, in the index file."
            }];
        TurnOptions = [
            new Choice("As it is", () => Turn = 0) {Tip = "Not turned"},
            new Choice("Right", () => Turn = 90) {Tip = "A quarter turn clockwise"},
            new Choice("Upside down", () => Turn = 180) {Tip = "A half turn"},
            new Choice("Left", () => Turn = 270) {Tip = "A quarter turn anticlockwise"}];
        // TurnOptions must exist before this runs, since SelectTurn walks it; the loaded turn
        // lights its button from the start.
        SelectTurn();

        // The common reasons sit under the text, one click. The text stays for the wording that fits the case.
        var reasons = new List<Choice>();
        reasons.AddRange(
            new[]
                {
                    "Confidential: provided to the Court separately",
                    "Produced in native format",
                    "Subject to a claim of privilege"
                }
                .Select<string, Choice>(reason => new(
                    reason,
                    () => PlaceholderReason = reason)));

        PlaceholderReasons = reasons;
    }

    public BundleViewModel Owner { get; }
    public string SourcePath { get; }

    // A line from the index that named a file that was not found. When this is set the row stands for a document
    // the bundle should have and does not.
    public string? Unresolved { get; }
    // The number of the attachment inside its email, empty for a file that stands on its own.
    public string Attachment { get; }
    public bool IsAttachment => Attachment.Length > 0;

    public string FileName =>
        IsAttachment
            ? "Attachment " + Attachment + " of " + Words.FileName(SourcePath)
            : Words.FileName(SourcePath.Length > 0 ? SourcePath : Title);

    public FileBadge Badge => FileBadge.For(SourcePath);

    // One step in, so the eye knows the file came out of that email.
    public Thickness ListIndent => new(IsAttachment ? 22 : 0, 0, 0, 0);

    public bool HasFields => Fields.Count > 0;

    // One field's own value, empty when it has none.
    public string FieldValue(string key) => _fields.TryGetValue(key, out var value) ? value : string.Empty;

    // Nothing happens when the value is the same, so edits that lead nowhere do not dirty the bundle.
    public bool SetField(string key, string value)
    {
        // An unset field reads as empty, so setting it to empty is also no change.
        if (FieldValue(key) == value)
        {
            return false;
        }

        _fields[key] = value;
        // Field, title, date and reference edits pass true to Changed; the other edits on the row
        // pass false.
        Owner.Changed(true);
        return true;
    }

    /// <summary>Takes the description, and the date where none is written, from what the document says about itself.</summary>
    public void FromProperties(DocumentMetadata metadata)
    {
        if (metadata.Title is { } title) Title = title;
        if (metadata.Date is { } date && _date.Trim().Length == 0) Date = date;
    }

    public (string Title, string Date, string DocumentId, Dictionary<string, string> Fields) Snapshot() =>
        (_title, _date, _documentId, new Dictionary<string, string>(_fields));

    public void Restore((string Title, string Date, string DocumentId, Dictionary<string, string> Fields) snapshot)
    {
        _title = snapshot.Title;
        _date = snapshot.Date;
        _documentId = snapshot.DocumentId;
        // Cleared first so fields added since the snapshot do not survive the restore.
        _fields.Clear();
        foreach (var (key, value) in snapshot.Fields)
        {
            _fields[key] = value;
        }

        // Raised by hand because the setters are bypassed; going through them would call
        // Owner.Changed for a restore.
        Raise(nameof(Title));
        Raise(nameof(Date));
        Raise(nameof(DocumentId));
        Raise(nameof(Meta));
        foreach (var field in Fields)
        {
            field.Refresh();
        }
    }

    // Keeps the cells aligned with the custom columns as they come and go: one per column still wanted, in the
    // columns' order.
    public void SyncFields(IReadOnlyList<IndexColumnRow> columns)
    {
        var wanted = columns.Where(column => column.IsCustom).ToList();
        // Removal runs backwards so deleting an item does not shift the ones still to be checked.
        for (var i = Fields.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(Fields[i].Column))
            {
                Fields.RemoveAt(i);
            }
        }

        // After the removals, each wanted column is put at its own index in turn, inserting the
        // missing cells and moving the others. Positions before i are already settled, so every
        // cell ends in the columns' order.
        for (var i = 0; i < wanted.Count; i++)
        {
            var field = Fields.FirstOrDefault(field => field.Column == wanted[i]);
            if (field == null)
            {
                Fields.Insert(i, new FieldRow(this, wanted[i]));
            }
            else if (Fields.IndexOf(field) != i)
            {
                Fields.Move(Fields.IndexOf(field), i);
            }
        }

        Raise(nameof(HasFields));
    }

    public bool IsDragging
    {
        get => _isDragging;
        set => Set(ref _isDragging, value);
    }
    public string Title
    {
        get => _title;
        set
        {
            // A null from the binding becomes empty, so Trim and Length further on never meet a
            // null.
            if (Set(ref _title, value ?? string.Empty))
            {
                Owner.Changed(true);
            }
        }
    }
    public string Date
    {
        get => _date;
        set
        {
            if (Set(ref _date, value ?? string.Empty))
            {
                Raise(nameof(Meta));
                Raise(nameof(ListMeta));
                Owner.Changed(true);
            }
        }
    }
    // The document's own reference, one per document rather than one for the whole bundle. Empty when none is given.
    public string DocumentId
    {
        get => _documentId;
        set
        {
            if (Set(ref _documentId, value ?? string.Empty))
            {
                Owner.Changed(true);
            }
        }
    }
    // The letter of this document's tab when the bundle is tabbed. Written by the tabs rather than by the
    // row itself, and shown in the row's line in the list.
    public string Tab
    {
        get => _tab;
        set
        {
            if (Set(ref _tab, value))
            {
                Raise(nameof(ListMeta));
            }
        }
    }

    public string ListMeta => "Tab " + _tab + " · " + Meta;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public bool IsPicked
    {
        get => _isPicked;
        set => Set(ref _isPicked, value);
    }

    public bool IsMatch
    {
        get => _isMatch;
        set => Set(ref _isMatch, value);
    }

    public bool Matches(string search) =>
        search.Length == 0
        || _title.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || FileName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || _documentId.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || _date.Contains(search, StringComparison.CurrentCultureIgnoreCase)

        // A tab's letter too, since once the bundle is tabbed that is how it is walked.
        || string.Equals(_tab, search, StringComparison.OrdinalIgnoreCase);

    // What is in the file: its pages, how it was converted, what was noted. Produced in the background once the file
    // is read, and null until then.
    public PreparedItem? Prepared
    {
        get => _prepared;
        set
        {
            _prepared = value;
            foreach (var name in new[]
            {
                nameof(Prepared),
                nameof(PagesText),
                nameof(PagesShort),
                nameof(Meta),
                nameof(ListMeta),
                nameof(Flag),
                nameof(HasFlag),
                nameof(NeedsDecision),
                nameof(Problem),
                nameof(Facts),
                nameof(HasFacts),
                nameof(PagesHint),
                nameof(HasPagesHint)
            })
            {
                Raise(name);
            }

            // An email is not read until its attachments are needed, and what turned out to be inside it appears here
            // when it has been.
            SyncAttachments();
        }
    }

    /// <summary>
    /// A document needs a decision only while nothing else already accounts for it: withdrawn or
    /// given a placeholder, it asks for none, even when it was not found or could not be read.
    /// </summary>
    public bool NeedsDecision =>
        _withdrawn == null && _placeholder == null && (Unresolved != null || _prepared is {IsReady: false});

    public string Problem => Unresolved ?? _prepared?.Problem ?? string.Empty;
    public DecisionKind? Decision => _decision;
    public IReadOnlyList<Choice> DecisionOptions { get; }

    // Why the document was left out or given a placeholder page instead.
    public string Reason
    {
        get => _reason;
        set
        {
            if (Set(ref _reason, value ?? string.Empty))
            {
                Raise(nameof(Flag));
                Owner.Changed(false);
            }
        }
    }

    // Needed together: a decision made without saying why is not yet a decision.
    public bool IsDecided => _decision != null && _reason.Trim().Length > 0;

    public string Meta
    {
        get
        {
            var date = _date.Length > 0 ? _date + " · " : string.Empty;
            if (_withdrawn != null)
            {
                return date + "Withdrawn";
            }

            if (_placeholder != null)
            {
                return date + "A placeholder page in its place";
            }

            if (Unresolved != null)
            {
                return date + "Not found";
            }

            if (_prepared is {IsReady: true} ready)
            {
                return date + ready.Route + " · " + Words.Plural(ready.Pages, "page");
            }

            if (_prepared is {IsReady: false})
            {
                return date + (_decision == DecisionKind.Exclude ? "Left out" : _decision == DecisionKind.Placeholder ? "Placeholder" : "Cannot go in as it is");
            }

            return date + Kind(SourcePath);
        }
    }

    // What the bundle noted about the file while preparing it.
    public string Facts => _prepared == null ? string.Empty : string.Join(" ", _prepared.Notes);
    public bool HasFacts => Facts.Length > 0;

    public Flag? Flag
    {
        get
        {
            if (_placeholder != null)
            {
                return new(Glyph.Hand, Tone.Info, "A placeholder page in its place: " + _placeholder);
            }

            if (NeedsDecision)
            {
                return IsDecided
                    ? new(Glyph.Hand, Tone.Info, _decision == DecisionKind.Exclude ? "You chose to leave it out" : "You chose a placeholder page")
                    : new(Glyph.Warn, Tone.Err, "Needs a decision");
            }

            if (_prepared is {Notes.Count: > 0} notes)
            {
                return new(Glyph.Check, Tone.Info, string.Join(" ", notes.Notes));
            }

            return null;
        }
    }

    public bool HasFlag => Flag != null;
    public ICommand Choose => new Act(() => Owner.Choose(this));

    public string PagesText => _prepared is {IsReady: true} ready
        ? Words.Plural(ready.Pages, "page") + (ready.Extract.Length > 0 ? " (an extract)" : string.Empty)
        : "Not checked yet";

    public string PagesShort => _prepared is {IsReady: true} ready ? Words.Plural(ready.Pages, "page") : "–";
    public ICommand Up => new Act(() => Owner.MoveDocument(this, -1));
    public ICommand Down => new Act(() => Owner.MoveDocument(this, 1));
    public ICommand Remove => new Act(() => Owner.RemoveDocument(this));

    // The document as the bundle stores it.
    public BundleItem ToItem() => new(
        SourcePath,
        _title.Trim().Length > 0 ? _title.Trim() : Path.GetFileNameWithoutExtension(FileName),
        _date.Trim())
    {
        Unresolved = Unresolved,
        DocumentId = _documentId.Trim(),

        // Only the values that hold something are written back.
        Fields = _fields
            .Where(pair => pair.Value.Trim().Length > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Trim()),
        Key = _key,
        Objection = _objection,
        Withdrawn = _withdrawn,
        Pages = _pages.Trim(),
        Turn = _turn,
        TurnPages = _turnPages.Trim(),
        Marking = _marking.Trim(),
        Placeholder = _placeholder,
        AttachmentsLeftOut = [.. _leftOut],
        AttachmentsApart = _apart,
        Attachment = Attachment,
        NotDuplicate = _notDuplicate
    };

    public string Key => _key;

    public bool Objection
    {
        get => _objection;
        set
        {
            if (Set(ref _objection, value))
            {
                RaiseBadges();
                Owner.Changed(false);
            }
        }
    }

    public bool IsWithdrawn
    {
        get => _withdrawn != null;
        set
        {
            // Turning it on twice would reset a reason already typed to the default, so a repeat
            // is ignored.
            if (value == IsWithdrawn)
            {
                return;
            }

            _withdrawn = value ? "Not relied on" : null;
            Raise(nameof(IsWithdrawn));
            Raise(nameof(WithdrawnReason));
            RaiseState();
            Owner.Changed(false);
        }
    }

    public string WithdrawnReason
    {
        get => _withdrawn ?? string.Empty;
        set
        {
            // The reason can be edited only while the document is withdrawn; a null here means not
            // withdrawn, so it is never set from the reason box.
            if (_withdrawn == null || _withdrawn == value)
            {
                return;
            }

            _withdrawn = value ?? string.Empty;
            Raise(nameof(WithdrawnReason));
            Owner.Changed(false);
        }
    }

    // The pages that go in; empty for all of them.
    public string Pages
    {
        get => _pages;
        set
        {
            if (Set(ref _pages, value ?? string.Empty))
            {
                Reshaped();
            }
        }
    }

    // The turn the document is given: 0, 90, 180 or 270, clockwise from as it is.
    public int Turn
    {
        get => _turn;
        set
        {
            if (Set(ref _turn, value))
            {
                SelectTurn();
                Raise(nameof(IsTurned));
                Reshaped();
            }
        }
    }

    // Lights the matching button of the four. A value the buttons do not name lights none, rather than
    // the one next door.
    void SelectTurn()
    {
        for (var i = 0; i < TurnOptions.Count; i++)
        {
            // The double modulo brings any turn, negative or past a full circle, into 0 to 359
            // before it is compared: -90 gives ((-90 % 360) + 360) % 360 = 270, and 450 gives 90.
            // A plain % would leave -90 as -90 and light no button.
            TurnOptions[i].IsSelected = Turns[i] == ((_turn % 360) + 360) % 360;
        }
    }

    public IReadOnlyList<Choice> TurnOptions { get; }
    public bool IsTurned => _turn != 0;

    // The pages the turn applies to; empty for all of them.
    public string TurnPages
    {
        get => _turnPages;
        set
        {
            if (Set(ref _turnPages, value ?? string.Empty))
            {
                Reshaped();
            }
        }
    }

    // What is wrong with the pages typed, or a reminder to check the documents before the choice can be seen.
    public string PagesHint
    {
        get
        {
            // The pages' own error first, then the turn's, and only while the turn is in use.
            var hint = PageHint(_pages) ?? (_turn != 0 ? PageHint(_turnPages) : null);
            // Without a prepared file the chosen pages cannot be shown, so the reminder appears
            // only when pages or a turn were actually asked for.
            if (hint == null && _prepared == null && (_pages.Trim().Length > 0 || _turn != 0))
            {
                hint = "Check the documents to see these pages in the preview and the numbers.";
            }

            return hint ?? string.Empty;
        }
    }

    public bool HasPagesHint => PagesHint.Length > 0;

    static string? PageHint(string text) =>
        text.Trim().Length == 0
        || Engines.Pages.PageChoice.Parse(text, 100000, out var reason) != null
            ? null
            : reason;

    /// <summary>
    /// Shared by every edit that changes the shape of what goes in: pages, turn, the pages turned,
    /// and which attachments stay or are listed apart.
    /// </summary>
    void Reshaped()
    {
        if (_prepared != null)
        {
            // Pages and turn change what the prepared file holds, so the old result is dropped and
            // the row reads as not checked until it is prepared again. Going through the property
            // rather than the field raises every dependent value and refills the attachments.
            Prepared = null;
        }

        Raise(nameof(PagesHint));
        Raise(nameof(HasPagesHint));
        RaiseBadges();
        Owner.Changed(false);
    }

    // A marking shown among the badges, kept as typed.
    public string Marking
    {
        get => _marking;
        set
        {
            if (Set(ref _marking, value ?? string.Empty))
            {
                RaiseBadges();
                Owner.Changed(false);
            }
        }
    }

    public bool IsPlaceholder
    {
        get => _placeholder != null;
        set
        {
            if (value == IsPlaceholder)
            {
                return;
            }

            _placeholder = value ? "Confidential: provided to the Court separately" : null;
            Raise(nameof(IsPlaceholder));
            Raise(nameof(PlaceholderReason));
            RaiseState();
            Owner.Changed(false);
        }
    }

    public string PlaceholderReason
    {
        get => _placeholder ?? string.Empty;
        set
        {
            // The same rule as the withdrawal: a reason is taken only while a placeholder is in
            // use, so typing cannot turn one on.
            if (_placeholder == null || _placeholder == value)
            {
                return;
            }

            _placeholder = value ?? string.Empty;
            Raise(nameof(PlaceholderReason));
            Raise(nameof(Flag));
            Owner.Changed(false);
        }
    }

    public IReadOnlyList<Choice> PlaceholderReasons { get; }

    // Set when the file has been marked as not being a duplicate of another in the bundle.
    public bool NotDuplicate
    {
        get => _notDuplicate;
        set
        {
            if (Set(ref _notDuplicate, value))
            {
                Owner.Changed(false);
            }
        }
    }

    // An email file on its own rather than an attachment taken out of one.
    public bool IsEmail => !IsAttachment && DocumentTypes.Is(Engines.DocumentTypes.EmailExtensions, SourcePath);
    public bool HasAttachments => Attachments.Count > 0;

    // Nothing known about what the email holds. Said, rather than left to look like there are none.
    public bool AttachmentsUnknown => IsEmail && Attachments.Count == 0 && _prepared is not {IsReady: false};

    // The attachments left out, by number, in the shape the bundle stores them.
    public IReadOnlyList<string> LeftOut => _leftOut;
    public bool IsLeftOut(string number) => _leftOut.Contains(number);

    public void SetLeftOut(string number, bool leftOut)
    {
        if (leftOut == _leftOut.Contains(number))
        {
            return;
        }

        if (leftOut)
        {
            _leftOut.Add(number);
        }
        else
        {
            _leftOut.Remove(number);
        }

        // The owner hears of the change before Reshaped drops the prepared file.
        Owner.AttachmentChosen(this, number, !leftOut);
        Reshaped();
    }

    // Whether the attachments are listed apart from the email that carried them.
    public bool AttachmentsApart
    {
        get => _apart;
        set
        {
            if (Set(ref _apart, value))
            {
                // The owner is told first so the list is reshaped before this row's prepared file
                // is dropped.
                Owner.ListAttachments(this, value);
                Reshaped();
            }
        }
    }

    // Filled again from what the email turned out to hold once it has been read.
    void SyncAttachments()
    {
        // Refilled only for an email that has been read; until then the list stays as it was, and
        // AttachmentsUnknown says nothing is known yet.
        if (IsEmail && _prepared is {IsReady: true} read)
        {
            Attachments.Clear();
            foreach (var attachment in read.Attachments)
            {
                Attachments.Add(new(this, attachment));
            }
        }

        Raise(nameof(HasAttachments));
        Raise(nameof(AttachmentsUnknown));
    }

    // What is being done to the document, shown on the row: withdrawn, a placeholder, subject to objection,
    // an extract, turned, and its marking.
    public string Badges => string.Join(" · ", new[]
    {
        IsWithdrawn ? "Withdrawn" : string.Empty,
        IsPlaceholder ? "Placeholder" : string.Empty,
        _objection ? "Subject to objection" : string.Empty,
        _pages.Trim().Length > 0 ? "Extract" : string.Empty,
        _turn != 0 ? "Turned" : string.Empty,
        _marking.Trim().ToUpperInvariant()
    }.Where(part => part.Length > 0));

    public bool HasBadges => Badges.Length > 0;

    void RaiseBadges()
    {
        Raise(nameof(Badges));
        Raise(nameof(HasBadges));
    }

    void RaiseState()
    {
        RaiseBadges();
        Raise(nameof(NeedsDecision));
        Raise(nameof(Flag));
        Raise(nameof(HasFlag));
        Raise(nameof(Meta));
        Raise(nameof(ListMeta));
    }

    public ICommand Replace => new Act(() => Owner.ReplaceDocumentAsync(this));

    // What the row holds, with what was not given left out.
    public IReadOnlyDictionary<string, string> SavedFields =>
        _fields.Where(pair => pair.Value.Length > 0).ToDictionary(pair => pair.Key, pair => pair.Value);

    public void Restore(ItemDecision decision)
    {
        // The reason is set before Decide so the stored one is kept rather than replaced by the
        // default.
        _reason = decision.Reason;
        Raise(nameof(Reason));
        Decide(decision.Kind);
    }

    /// <summary>
    /// Only a decision with a reason is saved; a choice left without one is lost on save.
    /// </summary>
    public ItemDecision? ToDecision() => IsDecided ?
        new ItemDecision(_decision!.Value, _reason.Trim()) : null;

    // One place for every way a decision is made, so the buttons and the reason always agree with it.
    void Decide(DecisionKind kind)
    {
        _decision = kind;
        // The indexes follow the order DecisionOptions is built in the constructor: placeholder
        // first, leave it out second. Reordering that list means changing these two lines with it.
        DecisionOptions[0].IsSelected = kind == DecisionKind.Placeholder;
        DecisionOptions[1].IsSelected = kind == DecisionKind.Exclude;
        // A reason already given is kept when the kind of decision changes; only an empty one is
        // filled in, so the decision counts as made at once.
        if (_reason.Length == 0)
        {
            Reason = kind == DecisionKind.Placeholder
                ? _prepared?.Rule == "BND-MEDIA"
                    ? "Produced separately in its native format (audio or video)"
                    : "Not available for this bundle"
                : "Not relied on";
        }

        Raise(nameof(Decision));
        Raise(nameof(Meta));
        Raise(nameof(ListMeta));
        Raise(nameof(Flag));
        Owner.Changed(false);
    }

    // What file this is, by its extension alone, without reading it.
    static string Kind(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "PDF",
        ".eml" or ".msg" => "Email",
        ".heic" or ".heif" => "iPhone photo (HEIC)",
        var extension when DocumentTypes.ExcelExtensions.Contains(extension) => "Spreadsheet",
        var extension when DocumentTypes.WordExtensions.Contains(extension) => "Document",
        var extension when DocumentTypes.PowerPointExtensions.Contains(extension) => "Presentation",
        var extension when DocumentTypes.ImageExtensions.Contains(extension) => "Picture",
        _ => "Not a type the bundle can use"
    };

    // The turns the buttons choose, in the matching order, positive only so 270 is never the 90 next to it.
    static readonly int[] Turns = [0, 90, 180, 270];
}

/// <summary>One attachment an email carries, and whether it stays in the bundle.</summary>
public sealed class AttachmentRow : Observable
{
    DocumentRow _email;
    CachedAttachment _attachment;

    public AttachmentRow(DocumentRow email, CachedAttachment attachment)
    {
        _email = email;
        _attachment = attachment;
    }

    public string Number => _attachment.Number;
    public string Name => _attachment.Name;

    public string Line =>
        _attachment.Outcome == "Converted"
            ? "Attachment " + _attachment.Number + " · " + Words.Plural(_attachment.Pages, "page")
            : "Attachment " + _attachment.Number + " · cannot be shown, so a page says so";

    // Ticked when it stays in the bundle.
    public bool IsIn
    {
        get => !_email.IsLeftOut(_attachment.Number);

        set
        {
            // Checked against the current state so a binding that writes the same value back
            // neither moves the owner nor dirties the bundle.
            if (value != IsIn)
            {
                _email.SetLeftOut(_attachment.Number, leftOut: !value);
                Raise(nameof(IsIn));
            }
        }
    }
}

/// <summary>A file kept in a list beside those of the bundle, which can be moved up, down or removed.</summary>
public sealed class ExtraRow
{
    ObservableCollection<ExtraRow> _list;
    BundleViewModel _owner;

    public ExtraRow(string path, ObservableCollection<ExtraRow> list, BundleViewModel owner)
    {
        _list = list;
        _owner = owner;
        Path = path;
    }

    public string Path { get; }
    public string Name => Words.FileName(Path);

    public static ExtraRow For(string path, ObservableCollection<ExtraRow> list, BundleViewModel owner) =>
        new(path, list, owner);

    public ICommand Up => new Act(() => Move(-1));
    public ICommand Down => new Act(() => Move(1));

    public ICommand Remove => new Act(() =>
    {
        _list.Remove(this);
        // The owner is told so whatever depends on the list is raised again.
        _owner.RaiseExtras();
    });

    void Move(int direction)
    {
        var index = _list.IndexOf(this);
        var to = index + direction;
        // A move past either end is ignored, so Up on the first file and Down on the last do
        // nothing.
        if (to >= 0 && to < _list.Count)
        {
            _list.Move(index, to);
        }
    }
}
