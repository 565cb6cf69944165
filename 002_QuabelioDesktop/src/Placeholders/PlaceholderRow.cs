using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Placeholders;

namespace Quabelio.Desktop.Placeholders;

/// <summary>
/// One line of the evidence table as the screen sees it at this moment.
/// It wraps, rather than copies, the engine's record: a second copy of
/// anything could only ever drift out of step with the one the engine puts in
/// the file.
///
/// Replacing the record with a new one is the whole mechanism. Anything
/// holding a row - the table, the ledger underneath it - is then looking at
/// an entry that no longer exists, so `Change` announces that too and the
/// screen re-reads every judgement and promise rather than only the field
/// that was edited.
/// </summary>


public sealed class PlaceholderRow : Observable
{
    PlaceholderEntry _entry;
    bool _isSelected;

    public PlaceholdersViewModel Owner { get; }

    public PlaceholderRow(PlaceholdersViewModel owner, PlaceholderEntry entry)
    {
        // The owner is fixed for the row's life. Number, Choose and Remove all act on this one.
        Owner   = owner;
        _entry  = entry;
    }

    /// <summary>
    /// The engine's record as it now stands.
    /// </summary>
    public PlaceholderEntry Entry => _entry;

    /// <summary>
    /// Swap the record, and tell everything that might be holding a row.
    /// Announcing nothing for an unchanged record is what keeps a field whose
    /// value did not move from announcing a change nothing else can see.
    /// </summary>
    void Change(Func<PlaceholderEntry, PlaceholderEntry> change, string property)
    {
        var next = change(_entry);
        // Records compare by value, so an edit that leaves every field as it was yields an equal
        // record and stops here without raising anything or calling the owner.
        if (next == _entry) return;

        _entry = next;
        Raise(property);

        // These are derived from the whole record, not from one field. Any edit can change them,
        // so all of them are raised after each replacement.
        foreach (var echoed in new[]
        {
            nameof(Heading), nameof(Detail), nameof(ReasonLabel),
            nameof(Problem), nameof(HasProblem), nameof(Flag),
            nameof(IsCustom), nameof(Number),
        })
            Raise(echoed);

        // The owner hears of the change only after the row's own announcements, so anything it
        // re-reads already sees the new record.
        Owner.RowChanged();
    }

    // --- The schedule the person is filling in as they go ---

    public string DocumentId
    {
        get => _entry.DocumentId;
        // A null from the view is stored as empty, so setting a field never writes null into the
        // record.
        set => Change(entry => entry with { DocumentId = value ?? string.Empty }, nameof(DocumentId));
    }

    public string Title
    {
        get => _entry.Title;
        set => Change(entry => entry with { Title = value ?? string.Empty }, nameof(Title));
    }

    public string Date
    {
        get => _entry.Date;
        set => Change(entry => entry with { Date = value ?? string.Empty }, nameof(Date));
    }

    public string DocumentType
    {
        get => _entry.DocumentType;
        set => Change(entry => entry with { DocumentType = value ?? string.Empty }, nameof(DocumentType));
    }

    public string FileName
    {
        get => _entry.FileName;
        set => Change(entry => entry with { FileName = value ?? string.Empty }, nameof(FileName));
    }

    public string Family
    {
        get => _entry.Family;
        set => Change(entry => entry with { Family = value ?? string.Empty }, nameof(Family));
    }

    public string Note
    {
        get => _entry.Note;
        set => Change(entry => entry with { Note = value ?? string.Empty }, nameof(Note));
    }

    public string Confidentiality
    {
        get => _entry.Confidentiality;
        set => Change(entry => entry with { Confidentiality = value ?? string.Empty }, nameof(Confidentiality));
    }

    public string OutputName
    {
        get => _entry.OutputName;
        set => Change(entry => entry with { OutputName = value ?? string.Empty }, nameof(OutputName));
    }

    public string CustomReason
    {
        get => _entry.CustomReason;
        set => Change(entry => entry with { CustomReason = value ?? string.Empty }, nameof(CustomReason));
    }

    /// <summary>
    /// Why it stayed, by the name the engine gives the reason. A name that
    /// matches none of the standard reasons leaves the reason as it was.
    /// </summary>
    public string Reason
    {
        // Reading gives the engine's name for the stored reason. This is the same text that
        // ReasonNames lists and the setter matches against.
        get => PlaceholderJob.Name(_entry.Reason);
        set
        {
            // An unknown name falls back to the current reason. That gives an equal record, so
            // Change announces nothing for it.
            var chosen = PlaceholderJob.AllReasons.FirstOrDefault(reason => PlaceholderJob.Name(reason) == value, _entry.Reason);
            // Choosing Custom keeps any CustomReason already typed. Choosing away from it does not
            // clear that text either.
            Change(entry => entry with { Reason = chosen }, nameof(Reason));
        }
    }

    /// <summary>
    /// The standard reasons, in the order the engine lists them so that the
    /// comparison the view makes (Reason == selected) is the same comparison
    /// this class makes going the other way.
    /// </summary>
    public static IReadOnlyList<string> ReasonNames { get; } = [.. PlaceholderJob.AllReasons.Select(PlaceholderJob.Name)];

    // --- Reading it ---

    public bool IsCustom => _entry.Reason == PlaceholderReason.Custom;

    /// <summary>
    /// Its place in the table, counted from one. Derived from position rather
    /// than stored.
    /// </summary>
    public int Number => Owner.Rows.IndexOf(this) + 1;

    /// <summary>
    /// What the list line leans on when nothing has been named yet.
    /// </summary>
    public string Heading => _entry.Label.Length > 0 ? _entry.Label : "Not named yet";

    /// <summary>
    /// The metadata the line repeats under the label, so one full name is
    /// still identifiable among several. The file name is left out when it
    /// only repeats the label itself.
    /// </summary>
    public string Detail
    {
        get
        {
            var parts = new List<string>();

            // The title joins the detail only when a document ID is also present. A title with no
            // ID adds nothing here.
            if (_entry.DocumentId.Trim().Length > 0 && _entry.Title.Trim().Length > 0)
                parts.Add(_entry.Title.Trim());

            if (_entry.Date.Trim().Length > 0) parts.Add(_entry.Date.Trim());

            // The trimmed file name is compared with the label as it stands. A label with
            // surrounding spaces therefore never matches, and the file name is shown.
            if (_entry.FileName.Trim().Length > 0 && _entry.FileName.Trim() != _entry.Label)
                parts.Add(_entry.FileName.Trim());

            // If no part applies, this returns an empty string rather than a placeholder.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The reason as a sentence, rather than as the PlaceholderReason it is
    /// stored as, so the chooser and any preview speak the same words.
    /// </summary>
    public string ReasonLabel => _entry.Reason == PlaceholderReason.Custom
        ? (_entry.CustomReason.Trim().Length > 0 ? _entry.CustomReason.Trim() : "Reason needed")
        : PlaceholderJob.Name(_entry.Reason);

    /// <summary>
    /// What is wrong with this line, or null when nothing is, as the engine
    /// judges it (PlaceholderJob.Problem).
    /// </summary>
    public string? Problem => PlaceholderJob.Problem(_entry);

    /// <summary>
    /// A row counts as having a problem exactly when the engine returns any text, including an
    /// empty one.
    /// </summary>
    public bool HasProblem => Problem is not null;

    /// <summary>
    /// The line's accent - a warning when something is missing, and nothing
    /// at all when the line is complete.
    /// </summary>
    public Flag? Flag => Problem is { } problem ? new Flag(Glyph.Warn, Tone.Err, problem) : null;

    public IBrush ReasonBackground => Palette.Surface(Tone.Info);
    public IBrush ReasonForeground => Palette.Text(Tone.Info);

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Selects this row.
    /// </summary>
    public ICommand Choose => new Act(() => Owner.Selected = this);

    /// <summary>
    /// Takes this row out of the table.
    /// </summary>
    public ICommand Remove => new Act(() => Owner.RemoveRow(this));

    /// <summary>
    /// A neighbour left the table, so this row's number may have moved;
    /// announce it again so the list shows the current one.
    /// </summary>
    public void Renumbered() => Raise(nameof(Number));
}
