using System.IO;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Pages;

/// <summary>One document, as a row in the Files column.</summary>
public sealed class DocumentRow : Observable
{
    private PlannedDocument? _plan;
    private bool _isSelected;

    public required PagesViewModel Owner { get; init; }

    /// <summary>Which source the row comes from.</summary>
    public required int Source { get; init; }

    /// <summary>A further copy of a document already in hand, rather than a new file.</summary>
    public bool IsCopy { get; init; }

    /// <summary>Why a file could not be read at all, where it could not.</summary>
    public string? Problem { get; init; }
    public bool IsUnreadable => Problem is not null;

    /// <summary>The file is locked and needs a password.</summary>
    public bool NeedsPassword { get; init; }

    /// <summary>The pages as they stand to go in at the moment.</summary>
    public PlannedDocument? Plan
    {
        get => _plan;
        set
        {
            if (Set(ref _plan, value))
            {
                Raise(nameof(Title));
                Raise(nameof(Meta));
                Raise(nameof(Flag));
                Raise(nameof(HasFlag));
            }
        }
    }

    /// <summary>The file the document was read from.</summary>
    public string SourcePath { get; init; } = string.Empty;

    public string Title => _plan?.Name ?? FileTitle(SourcePath);

    /// <summary>
    /// Rows with no path take the badge for a PDF name.
    /// </summary>
    public FileBadge Badge => IsCopy ? CopyBadge : FileBadge.For(SourcePath.Length > 0 ? SourcePath : "x.pdf");
    private static readonly FileBadge CopyBadge = new(
        "COPY",
        new SolidColorBrush(Color.Parse("#F6EEFC")).ToImmutable(),
        new SolidColorBrush(Color.Parse("#8A3FBF")).ToImmutable());

    public string Meta
    {
        get
        {
            if (IsUnreadable || _plan is null) return "Cannot be used";
            var parts = new List<string> { Words.Plural(_plan.Pages.Count, "page") };
            // The route is left out for copies and PDF files; picture and email routes get their
            // own wording.
            if (!IsCopy && Route != "PDF")
                parts.Add(Route switch { "Picture" => "from a picture", "Email" => "from an email", _ => "from " + Route });
            // Blank pages are never counted as turned, even if they carry a turn.
            var turned = _plan.Pages.Count(page => page.Turn != 0 && !page.IsBlank);
            if (turned > 0) parts.Add(turned.ToString(Words.Culture) + " turned");
            if (_plan.Removed.Count > 0) parts.Add(_plan.Removed.Count.ToString(Words.Culture) + " taken out");
            var empty = _plan.Pages.Count(page => page.IsBlank);
            if (empty > 0) parts.Add(Words.Plural(empty, "blank"));
            // One more file than pages marked as starting a new one; e.g. two marks give "split
            // into 3".
            var splits = _plan.Pages.Count(page => page.StartsNewFile) + 1;
            // An empty plan never claims a split.
            if (splits > 1 && _plan.Pages.Count > 0) parts.Add("split into " + splits.ToString(Words.Culture));
            return string.Join(" · ", parts);
        }
    }

    public Flag? Flag
    {
        get
        {
            if (IsUnreadable)
                return new Flag(Glyph.Lock, Tone.Err, Problem ?? "Cannot be used");
            // An unreadable file flags first; otherwise an empty plan warns that nothing will be
            // written.
            if (_plan is { Pages.Count: 0 })
                return new Flag(Glyph.Warn, Tone.Warn, "Every page is taken out, so no file will be written for it");
            return null;
        }
    }

    public bool HasFlag => Flag is not null;

    /// <summary>Which route it came in by: PDF, a picture or an email.</summary>
    public string Route { get; init; } = "PDF";

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public System.Windows.Input.ICommand Choose => new Act(() => Owner.Select(this));

    /// <summary>Leaving this file out of what is done.</summary>
    public System.Windows.Input.ICommand Remove => new Act(() => Owner.RemoveDocument(this));

    private static string FileTitle(string path) => Path.GetFileNameWithoutExtension(Words.FileName(path));
}
