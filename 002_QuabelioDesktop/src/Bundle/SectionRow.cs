using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One section of the bundle, with the documents that go in it.
/// </summary>
public sealed class SectionRow : Observable
{
    private string _title;
    private bool _isSubsection;
    private bool _dragging;
    private string _letter = "A";
    public ObservableCollection<DocumentRow> Documents { get; } = [];

    public SectionRow(BundleViewModel owner, string title, bool isSubsection = false)
    {
        Owner = owner;
        _title = title;
        _isSubsection = isSubsection;
        // Any add, remove or move within the section changes the bundle's structure and so updates
        // the owner.
        Documents.CollectionChanged += (_, _) => Owner.StructureChanged();
    }

    /// <summary>
    /// Whether this section is a sub-section of the one above.
    /// </summary>
    public bool IsSubsection
    {
        get => _isSubsection;
        set
        {
            if (Set(ref _isSubsection, value))
            {
                Raise(nameof(SubsectionLine));
                Raise(nameof(Indent));
                // structure is false: becoming a sub-section changes how the section is shown, not
                // which documents are in it.
                Owner.Changed(false);
            }
        }
    }

    /// <summary>Joins or separates from the section above.</summary>
    public ICommand ToggleSubsection => new Act(() => Owner.ToggleSubsection(this));

    public string SubsectionLine => _isSubsection ? "Make it a section again" : "Make it a sub-section of the one above";

    /// <summary>Sub-sections sit indented under the section they join.</summary>
    public Thickness Indent => new(_isSubsection ? 22 : 0, 0, 0, 0);

    public BundleViewModel Owner { get; }

    public string Title
    {
        get => _title;
        set
        {
            if (Set(ref _title, value ?? string.Empty))
            {
                // CanRemove depends on whether the title is blank, so it is raised with each
                // change of title.
                Raise(nameof(CanRemove));
                Owner.Changed();
            }
        }
    }

    /// <summary>What is written before the title.</summary>
    public string Letter
    {
        get => _letter;
        set
        {
            if (Set(ref _letter, value))
            {
                Raise(nameof(HasLetter));
            }
        }
    }

    public ICommand Up => new Act(() => Owner.MoveSection(this, -1));

    public ICommand Down => new Act(() => Owner.MoveSection(this, 1));

    public ICommand Remove => new Act(() => Owner.RemoveSection(this));

    /// <summary>The last section in hand can only be cleared, not removed.</summary>
    public bool CanRemove => Owner.Sections.Count > 1 || _title.Trim().Length > 0;

    /// <summary>
    /// For when the number of sections changes, which this row has no way to see.
    /// </summary>
    public void RaiseCanRemove() => Raise(nameof(CanRemove));

    /// <summary>Sorts the section's documents by name.</summary>
    public ICommand SortAz => new Act(() => Owner.SortSection(this, DocumentOrder.Folder));

    /// <summary>The same sorts as for the whole bundle, here applied within this
    /// section alone. Takes which one, since one command can only hold one argument.</summary>
    public ICommand SortBy => new ActOf<string>(word => Owner.SortSection(this, BundleViewModel.OrderFrom(word)));

    public bool HasLetter => _letter.Length > 0;

    public bool IsDragging
    {
        get => _dragging;
        set => Set(ref _dragging, value);
    }

    public string CountLine => Words.Plural(Documents.Count, "document");

    public string CountShort => Documents.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>How a section reads as written down — its letter, then its name.</summary>
    public string Name => _title.Trim().Length == 0
        ? "No heading (above the sections)"
        : _letter.Length == 0
            ? _title.Trim()
            : !_letter.Contains('.', StringComparison.Ordinal) ? _letter + ". " + _title.Trim() : _letter + " " + _title.Trim();

    /// <summary>
    /// Name is raised with the counts, so that whoever shows them together refreshes them together.
    /// </summary>
    public void RaiseCount()
    {
        Raise(nameof(CountLine));
        Raise(nameof(CountShort));
        Raise(nameof(Name));
    }
}
