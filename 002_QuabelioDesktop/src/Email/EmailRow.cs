using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Email;

/// <summary>
/// One email on the list, as read when it was added: who it is from and to, what it holds, and
/// what will be made of each part. An email that could not be read keeps its row, with the reason.
/// </summary>
public sealed class EmailRow : Observable
{
    private bool _isSelected;
    private string? _duplicateOf;

    public required EmailViewModel Owner { get; init; }
    public required string SourcePath { get; init; }

    /// <summary>What makes two copies of one email the same email; null when it could not be read.</summary>
    public string? Identity { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Cc { get; init; } = string.Empty;
    public string Sent { get; init; } = string.Empty;

    /// <summary>The email and each of its attachments, in the order they go into the PDF.</summary>
    public IReadOnlyList<PartRow> Parts { get; init; } = [];
    public int Attachments { get; init; }

    /// <summary>How many attachments cannot be made into pages.</summary>
    public int CannotShow { get; init; }

    /// <summary>The Office programs its parts need.</summary>
    public IReadOnlySet<ConversionKind> Needs { get; init; } = new HashSet<ConversionKind>();

    /// <summary>Why it could not be read, or null when it was.</summary>
    public string? Problem { get; init; }
    public bool IsUnreadable => Problem is not null;

    public string FileName => Words.FileName(SourcePath);

    /// <summary>Its subject, or its file name when it has none or could not be read.</summary>
    public string Title => Subject.Length > 0 ? Subject : FileName;
    public string DisplayName => Title;
    public string FullPath => SourcePath;
    public FileBadge Kind => FileBadge.For(SourcePath);

    public string Meta => IsUnreadable
        ? "Cannot be read"
        : From + " · " + Sent + " · " + Words.Plural(Attachments, "attachment");

    /// <summary>The copy added first, when this one is the same email added again.</summary>
    public string? DuplicateOf
    {
        get => _duplicateOf;
        set
        {
            if (Set(ref _duplicateOf, value))
            {
                Raise(nameof(Flag));
                Raise(nameof(HasFlag));
            }
        }
    }

    public Flag? Flag => IsUnreadable ? new Flag(Glyph.Lock, Tone.Err, "Cannot be read")
        : _duplicateOf is not null ? new Flag(Glyph.Warn, Tone.Warn, "Also added as " + Words.FileName(_duplicateOf))
        : CannotShow > 0 ? new Flag(Glyph.Warn, Tone.Warn, "Cannot be shown")
        : null;
    public bool HasFlag => Flag is not null;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public ICommand SelectCommand => new Act(() => Owner.Select(this));
    public ICommand RemoveCommand => new Act(() => Owner.RemoveEmail(this));
}

/// <summary>One part of an email as its row lists it: the email itself, or an attachment, indented by depth.</summary>
public sealed record PartRow(string Number, string Name, string Detail, Tone Tone, int Depth)
{
    public IBrush Foreground => Palette.Text(Tone);
    public double Indent => Depth * 16;
}
