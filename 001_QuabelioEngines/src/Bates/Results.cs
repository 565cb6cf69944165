namespace Quabelio.Engines.Bates;

/// The documents to be numbered.
/// SourcePath is where on disk the document lives (PDF or TIFF).
public sealed record BatesDocument(string SourcePath, string DocumentId = "")
{
    public string Confidentiality { get; init; } = "";   // e.g. ATTORNEYS EYES ONLY
    public string Box { get; init; } = "";
    public string Folder { get; init; } = "";
}

/// One source document with its pages numbered, as laid out — the numbering
/// pass's answer. `Texts` is each page's words with their 0–1 boxes: the stamps
/// are themselves text once laid out, so the confirmation pass can read them
/// without opening OCR'd output files. `Numbers` is every number actually
/// imprinted on the page, cant or shrink aside — the confirmation's comparison
/// material; a box over the imprint misses by a pixel and over the whole page
/// matches anything. `Problem` set means the file was skipped (not a PDF,
/// unreadable, no pages). The union of non-skipped documents' pages is the
/// numbering's domain — uncovered pages are a defect.
public sealed record PlannedDocument
{
    public required int Order { get; init; }
    public required BatesDocument Document { get; init; }
    public required int Pages { get; init; }
    public required IReadOnlyList<IReadOnlyList<string>> Texts { get; init; }
    /// <summary>
    /// Empty by default, so a plan built without Numbers gives the confirmation nothing to compare.
    /// </summary>
    public IReadOnlyList<string> Numbers { get; init; } = Array.Empty<string>();
    public required string FirstNumber { get; init; }
    public required string LastNumber { get; init; }
    /// <summary>
    /// Running count of the first page; later pages follow as FirstRunning + page index, so 3 pages
    /// from 120 cover 120 to 122.
    /// </summary>
    public required long FirstRunning { get; init; }
    public string? Problem { get; init; }

    /// <summary>
    /// Only a document with no Problem and at least one page takes part in numbering; a zero-page
    /// file with no Problem set is still excluded.
    /// </summary>
    public bool CanStamp => Problem is null && Pages > 0;
    /// <summary>
    /// A single page shows just FirstNumber, so LastNumber is ignored there even if it differs.
    /// </summary>
    public string Range => Pages > 1 ? $"{FirstNumber} – {LastNumber}" : FirstNumber;
}

/// What the stamping pass did with one source document — judged against the
/// planned numbering by the confirmation step, not by trusting its own report.
public sealed record StampedDocument
{
    public required int Order { get; init; }                // ordinal in the unit's source order
    public required string SourcePath { get; init; }
    public string DocumentId { get; init; } = "";
    public string? OutputPath { get; init; }                // null when skipped
    public int Pages { get; init; }
    public string FirstStamp { get; init; } = "";
    public string LastStamp { get; init; } = "";
    public string FirstNumber { get; init; } = "";
    public string LastNumber { get; init; } = "";
    public IReadOnlyList<int> Shrunk { get; init; } = Array.Empty<int>();
    public string? Problem { get; init; }                   // failed closed at the volume boundary
    /// <summary>
    /// Defaults to empty rather than null, so null reads as unreadable source only when set
    /// explicitly; empty means no hash was recorded.
    /// </summary>
    public string? Sha256 { get; init; } = "";              // of the source bytes; null when unreadable
    /// <summary>
    /// Defaults to true, so a record that never compared bytes reports the source as unchanged.
    /// </summary>
    public bool SourceUnchanged { get; init; } = true;      // bytes still match what was planned
    /// Word boxes of what was imprinted — the page's following-number check,
    /// accumulated during stamping rather than re-opened from the PDF.
    public IReadOnlyList<IReadOnlyList<string>> Texts { get; init; } = Array.Empty<IReadOnlyList<string>>();
    /// <summary>
    /// Same rule as Sha256: empty by default, null only when set.
    /// </summary>
    public string? OutputSha256 { get; init; } = "";        // of what was written
    /// What the imprint protocol did, so the exchange letter can report it
    /// transparently. Covered: uncovered pages the GC second
    /// pass numbered. SetAside: coded result, the file never leaves the pile.
    public IReadOnlyList<int> Covered { get; init; } = Array.Empty<int>();
    public string? SetAside { get; init; }
    public string Confidentiality { get; init; } = "";   // per-document label
    public string FamilyId { get; init; } = "";           // NAS imprint: 10-digit family id
    public string HostId { get; init; } = "";             // NAS imprint: parent family id (21-digit)
    public string Attachments { get; init; } = "";        // NAS imprint: "N/NNN" attachment position
    public IReadOnlyList<string> Numbers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stamped needs both no Problem and a written output; a Problem set after OutputPath was
    /// assigned still counts as not stamped.
    /// </summary>
    public bool Stamped => Problem is null && OutputPath is not null;
}
