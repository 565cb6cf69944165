namespace Quabelio.Engines.Placeholders;

using Quabelio.Engines.Bates;

/// <summary>One withholding row: which document, by how much detail, why.</summary>
public sealed record PlaceholderEntry
    {
    /// <summary>Optional identifier of the withheld document.</summary>
    public string DocumentId { get; init; } = string.Empty;

    /// <summary>Report-level description of the document.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Report-level date, if disclosable.</summary>
    public string Date { get; init; } = string.Empty;

    /// <summary>Report-level document type.</summary>
    public string DocumentType { get; init; } = string.Empty;

    /// <summary>Withheld file's own name (often suppressed without privilege).</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Mail/conversation family the document belongs to, if disclosable.</summary>
    public string Family { get; init; } = string.Empty;

    /// <summary>Withholding reason.</summary>
    public PlaceholderReason Reason { get; init; }

    /// <summary>Free-text reason for <see cref="PlaceholderReason.Other"/>.</summary>
    public string CustomReason { get; init; } = string.Empty;

    /// <summary>Explanatory note shown on the replacement.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>Source confidentiality label, for identity stamps.</summary>
    public string Confidentiality { get; init; } = string.Empty;

    /// <summary>Output base name (Bates or safe document id), set when applied.</summary>
    public string OutputName { get; init; } = string.Empty;

    /// <summary>Absolute path of the withheld source (never written to the CSV).</summary>
    public string SourcePath { get; init; } = string.Empty;

    /// <summary>Source size in bytes.</summary>
    public long Bytes { get; init; }

    /// <summary>Source SHA-256.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>Best short label for messages.</summary>
    public string Label => DocumentId.Trim().Length > 0 ? DocumentId.Trim()
        : Title.Trim().Length > 0 ? Title.Trim() : FileName.Trim();
    }

/// <summary>User options for placeholder generation.</summary>
public sealed record PlaceholderOptions
    {
    /// <summary>Write one combined PDF.</summary>
    public bool Combine { get; init; }

    /// <summary>Combined-PDF file name.</summary>
    public string CombinedName { get; init; } = "Placeholders";

    /// <summary>Letterhead-style cover (organisation line + company stamp).</summary>
    public bool Letter { get; init; }

    /// <summary>Organisation line for the cover.</summary>
    public string Organisation { get; init; } = string.Empty;

    /// <summary>Fallback confidentiality label when a source has none; empty = Confidential.</summary>
    public string Confidentiality { get; init; } = string.Empty;

    /// <summary>Optional Bates-style identity stamp placed on every placeholder.</summary>
    public StampSlot? IdStamp { get; init; }

    /// <summary>Also copy each withheld source beside its placeholder PDF.</summary>
    public bool CopyNatives { get; init; }

    /// <summary>Write the placeholder list CSV.</summary>
    public bool WriteList { get; init; } = true;
    }

/// <summary>One placeholder produced for one withheld source.</summary>
public sealed record PlaceholderMade(
    PlaceholderEntry Entry, string Output, int Page, bool Passed,
    string OutputSha256, string Native);

/// <summary>Outcome of importing a placeholder list.</summary>
public sealed record PlaceholderImport(
    IReadOnlyList<PlaceholderEntry> Entries, IReadOnlyList<string> Notes,
    string? Problem = null);

/// <summary>Outcome of applying placeholders to one document.</summary>
public sealed record PlaceholderFile(string Path, int Pages, bool Passed);
