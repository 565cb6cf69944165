/*
 * Holds an editable copy of one bookmark's title, page text and nesting level for a list view, and
 * rebuilds a bookmark from those values on demand. Title and page edits notify the owning view
 * model only when the value actually changes. The owner reports problems through SetIssue and
 * calls Renumbered when row order changes, because Number is derived from the owner's row list.
 */
using System.Windows.Input;
using Avalonia;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Bookmarks;

namespace Quabelio.Desktop.Bookmarks;

/// <summary>One row is one <see cref="BookmarkItem"/>.</summary>
public sealed class BookmarkRow : Observable
{
    private string _title;
    private string _pageText;
    private int _level;
    private bool _isSelected;
    private string? _issue;
    private bool _blocks;

    public BookmarkRow(BookmarksViewModel owner, BookmarkItem item)
    {
        Owner = owner;
        _title = item.Title;
        _pageText = item.Page.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _level = item.Level;
    }

    public BookmarksViewModel Owner { get; }

    /// <summary>
    /// Trimmed page text that isn't plain digits becomes page 0: "12" gives 12, while "-3" or
    /// "1,000" gives 0.
    /// </summary>
    public BookmarkItem Item => new(_title, int.TryParse(_pageText.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var page) ? page : 0, _level);

    public string Title
    {
        get => _title;
        set { if (Set(ref _title, value ?? string.Empty)) Owner.RowEdited(this); }
    }

    /// <summary>As written.</summary>
    public string PageText
    {
        get => _pageText;
        set { if (Set(ref _pageText, value ?? string.Empty)) Owner.RowEdited(this); }
    }

    public int Level
    {
        get => _level;
        set
        {
            // Negative levels are clamped to 0, so Indent and IsNested are raised only when the
            // stored level changes.
            if (!Set(ref _level, Math.Max(0, value))) return;
            Raise(nameof(Indent));
            Raise(nameof(IsNested));
        }
    }

    public bool IsNested => _level > 0;

    /// <summary>
    /// Each level indents by 22, so level 2 gives a left margin of 44.
    /// </summary>
    public Thickness Indent => new(_level * 22, 0, 0, 0);

    /// <summary>Position in the list.</summary>
    public int Number => Owner.Rows.IndexOf(this) + 1;

    public string? Issue
    {
        get => _issue;
        private set { if (Set(ref _issue, value)) { Raise(nameof(HasIssue)); Raise(nameof(Flag)); } }
    }

    public bool HasIssue => _issue is not null;

    public Flag? Flag => _issue is null ? null : new Flag(Glyph.Warn, _blocks ? Tone.Err : Tone.Warn, _issue);

    public void SetIssue(string? issue, bool blocks)
    {
        // Flag is raised again because a blocks change with unchanged issue text doesn't fire the
        // setter.
        _blocks = blocks;
        Issue = issue;
        Raise(nameof(Flag));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public ICommand Choose => new Act(() => Owner.Selected = this);

    public ICommand Remove => new Act(() => Owner.RemoveRow(this));

    public void Renumbered() => Raise(nameof(Number));
}
