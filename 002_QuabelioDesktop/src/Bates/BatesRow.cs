using Quabelio.Desktop.Conversion;
using System.Windows.Input;
using Quabelio.Engines;
using Quabelio.Engines.Bates;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Bates;

/// <summary>One document on the worktop, with the numbers it would land on.</summary>
public sealed class BatesRow : Observable
{
    private string _documentId;
    private int? _pages;
    private string? _problem;
    private bool _isSelected;
    private bool _isDragging;
    private int _clashes;
    private int _covered;
    private bool _isCounting;
    private string _range = string.Empty;
    private string _confidentiality = string.Empty;
    private string _box = string.Empty;
    private string _folder = string.Empty;

    public BatesRow(BatesViewModel owner, string path, string documentId = "")
    {
        Owner = owner;
        SourcePath = path;
        _documentId = documentId;
    }

    /// <summary>The window this row belongs to, for the clicks it answers.</summary>
    public BatesViewModel Owner { get; }

    public string SourcePath { get; }
    public string FileName => Words.FileName(SourcePath);
    public string Title => Path.GetFileNameWithoutExtension(FileName);
    public FileBadge Badge => FileBadge.For(SourcePath);

    /// <summary>Whether the file being stamped is a PDF, which the window can show.</summary>
    public bool IsPdf => DocumentTypes.IsPdf(SourcePath);

    /// <summary>The PDF rendering of this row, once the window has prepared one — which a Word
    /// file needs before a stamp can print.</summary>
    public Quabelio.Engines.Bundle.PreparedItem? Prepared { get; set; }

    /// <summary>The path the window should preview: the prepared copy if there is one, the file
    /// itself if it is a PDF, otherwise nothing the window can show.</summary>
    public string? PdfForPreview
    {
        get
        {
            // A ready prepared copy wins even for a PDF source, so what is previewed is what gets
            // stamped.
            if (Prepared is { IsReady: true, PdfPath: not null } prepared)
            {
                return prepared.PdfPath;
            }
            // A PDF with a problem is not previewed, so the window never shows a file it could not
            // stamp.
            return IsPdf && File.Exists(SourcePath) && _problem is null ? SourcePath : null;
        }
    }

    public string DocumentId
    {
        get => _documentId;
        set { if (Set(ref _documentId, value ?? string.Empty)) { Raise("Meta"); Owner.ChangedSoon(); } }
    }

    public string Confidentiality
    {
        get => _confidentiality;
        set { if (Set(ref _confidentiality, value ?? string.Empty)) { Raise("Meta"); Owner.ChangedSoon(); } }
    }

    public string Box
    {
        get => _box;
        set { if (Set(ref _box, value ?? string.Empty)) { Owner.ChangedSoon(); } }
    }

    public string Folder
    {
        get => _folder;
        set { if (Set(ref _folder, value ?? string.Empty)) { Owner.ChangedSoon(); } }
    }

    public bool IsCounting { get => _isCounting; set { if (Set(ref _isCounting, value)) { Raise("Meta"); } } }
    public int? Pages { get => _pages; set { if (Set(ref _pages, value)) { Raise("Meta"); } } }
    public string? Problem
    {
        get => _problem;
        // Problem decides Meta, Flag, HasFlag and HasProblem, so all four are raised or the row
        // keeps showing a stale state.
        set { if (Set(ref _problem, value)) { Raise("Meta"); Raise("Flag"); Raise("HasFlag"); Raise("HasProblem"); } }
    }
    public bool HasProblem => _problem is not null;
    public string Range { get => _range; set { if (Set(ref _range, value)) { Raise("Meta"); } } }
    /// <summary>
    /// Clashes and Covered feed only Flag, not Meta, so Meta is left alone.
    /// </summary>
    public int Clashes { get => _clashes; set { if (Set(ref _clashes, value)) { Raise("Flag"); Raise("HasFlag"); } } }
    public int Covered { get => _covered; set { if (Set(ref _covered, value)) { Raise("Flag"); Raise("HasFlag"); } } }

    public string Meta
    {
        get
        {
            if (_problem is not null)
            {
                return "Cannot be stamped";
            }
            if (_isCounting)
            {
                return "Counting pages…";
            }
            // Example with 12 pages, range "ABC-0001–0012", ID " X1 ": "12 pages · ABC-0001–0012 ·
            // X1". Empty parts are dropped with their separator.
            return _pages is null
                ? "Pages counted when checked"
                : Words.Plural(_pages.Value, "page")
                  + (_range.Length > 0 ? " · " + _range : string.Empty)
                  + (_documentId.Trim().Length > 0 ? " · " + _documentId.Trim() : string.Empty)
                  + (_confidentiality.Trim().Length > 0 ? " · " + _confidentiality.Trim() : string.Empty);
        }
    }

    /// <summary>Worked out where the stamp would land on an old page; null when it fits.</summary>
    public Flag? Flag
    {
        get
        {
            if (_problem is not null)
            {
                return new Flag(Glyph.Warn, Tone.Err, _problem);
            }
            // A covered page outranks a clash, and a problem outranks both; only one flag shows at
            // a time.
            if (_covered > 0)
            {
                return new Flag(Glyph.Hidden, Tone.Warn,
                    "The stamp’s white box would hide text or a picture on " + Words.Plural(_covered, "page"));
            }
            if (_clashes > 0)
            {
                return new Flag(Glyph.Warn, Tone.Warn,
                    "A stamp would print over something on " + Words.Plural(_clashes, "page"));
            }
            return null;
        }
    }

    /// <summary>
    /// Builds a new Flag on every read; only the null test matters here.
    /// </summary>
    public bool HasFlag => Flag is not null;

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsDragging { get => _isDragging; set => Set(ref _isDragging, value); }

    /// <summary>
    /// A fresh command on each read; each one acts on this row through its owner.
    /// </summary>
    public ICommand Choose => new Act(() => Owner.Select(this));
    public ICommand Remove => new Act(() => Owner.RemoveRow(this));

    /// <summary>The row as the planner reads it.</summary>
    public BatesDocument ToDocument() =>
        new(SourcePath, _documentId.Trim())
        {
            Confidentiality = _confidentiality.Trim(),
            Box = _box.Trim(),
            Folder = _folder.Trim()
        };
}
