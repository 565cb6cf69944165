namespace Quabelio.Engines.Bundle;

/// <summary>The type the cover is set in.</summary>
public enum CoverStyle
{
    /// <summary>Clean sans-serif type.</summary>
    Modern,

    /// <summary>Times New Roman, as court forms usually are.</summary>
    Traditional,
}

/// <summary>What a line at the foot of the cover is, which sets how it is printed.</summary>
public enum CoverLineKind
{
    /// <summary>Any other line, printed plain.</summary>
    NotCovered,

    /// <summary>A party's name, the line above its role: printed bold.</summary>
    Name,

    /// <summary>"Plaintiff", "First respondent" and the like: printed in italics.</summary>
    Role,

    /// <summary>"and", "v" and the like between the parties.</summary>
    Join,

    /// <summary>Contact details: printed small, with room above the first.</summary>
    Detail,
}

/// <summary>Where the pages added at the front go.</summary>
public enum FrontPlacement
{
    AfterCover,
    BeforeCover,
    AfterIndex,
}

/// <summary>The parts of a bundle that are also saved as files of their own.</summary>
[Flags]
public enum SeparateParts
{
    None = 0,
    Documents = 1,
    Index = 2,
    Cover = 4,
    Dividers = 8,
}

/// <summary>Where on the page the number goes.</summary>
public enum NumberPosition
{
    BottomRight,
    BottomCentre,
    BottomLeft,
    TopRight,
    TopCentre,
    TopLeft,
}

/// <summary>How pages are numbered: straight through, or by section (A1, A2 … B1).</summary>
public enum NumberStyle
{
    Continuous,
    BySection,
}

/// <summary>The first page that carries a number. The desktop lists the choices in this order.</summary>
public enum NumberFrom
{
    /// <summary>The documents: the cover and index carry no numbers.</summary>
    Documents,

    /// <summary>The index onward; the cover is not numbered.</summary>
    Index,

    /// <summary>Every page, the cover and the pages added at the front too.</summary>
    Everything,
}

/// <summary>The colour the page numbers are printed in.</summary>
public enum NumberColour
{
    Black,
    Red,
    Blue,
    Grey,
}

/// <summary>Which edge the margin letters go down, if any.</summary>
public enum MarginLetters
{
    None,
    Left,
    Right,
}

/// <summary>The columns the index shows; the description is always there.</summary>
[Flags]
public enum IndexColumns
{
    None = 0,
    Tab = 1,
    DocumentId = 2,
    Date = 4,
    Page = 8,
    PageRange = 16,
    Document = 32,
    Standard = Tab | Date | Page,
}

/// <summary>The index files written beside the bundle.</summary>
[Flags]
public enum IndexFiles
{
    None = 0,
    Excel = 1,
    Word = 2,
}

/// <summary>The layout of the index files.</summary>
public enum IndexFileStyle
{
    Generic,

    /// <summary>The Queensland courts' eTrial (eCourtbook) index.</summary>
    QueenslandETrial,
}

/// <summary>The paper the pages Quabelio draws are printed on.</summary>
public enum GeneratedPaper
{
    A4,
    Letter,
}

/// <summary>How a Word document with tracked changes and comments is printed.</summary>
public enum WordMarkup
{
    /// <summary>As Word shows it, changes and comments included.</summary>
    Shown,

    /// <summary>Its final version: changes accepted, comments left out, in a copy.</summary>
    FinalVersion,
}

/// <summary>What became of a document of the list in the built bundle.</summary>
public enum EntryDisposition
{
    Included,
    Placeholder,
    Excluded,
    Withdrawn,
}

/// <summary>What the owner chose for a document that cannot go in as it is.</summary>
public enum DecisionKind
{
    Placeholder,
    Exclude,
}

/// <summary>Where a bundle template came from.</summary>
public enum TemplateSource
{
    Builtin,
    Firm,
    Saved,
}

/// <summary>What a page of the preview shows.</summary>
public enum PreviewPageKind
{
    Cover,
    Front,
    Back,
    Index,
    Blank,
    SectionDivider,
    SubsectionDivider,
    TabDivider,
    Withdrawn,
    Placeholder,
    Document,
}

/// <summary>How a document changed from the earlier edition to the later one.</summary>
public enum EditionChange
{
    Unchanged,
    Added,
    Removed,
    Replaced,

    /// <summary>Withdrawn or restored.</summary>
    Status,

    /// <summary>Moved or renumbered.</summary>
    Moved,
}

/// <summary>One document of the bundle plan as the preview is given it, prepared or not.</summary>
public sealed record PreviewDocument(int Order, string Section, BundleItem Item, int Pages, bool PagesKnown)
{
    public string SubSection { get; init; } = string.Empty;

    /// <summary>The PDF shown for it, or null when there is none yet.</summary>
    public string? PdfPath { get; init; }

    /// <summary>Why a placeholder page goes in its place, or null.</summary>
    public string? PlaceholderReason { get; init; }

    public long Bytes { get; init; }

    public string Sha256 { get; init; } = string.Empty;
}

/// <summary>One entry of the preview: a page, or a whole document shown as one block.</summary>
/// <param name="PdfIndex">The page of the preview's PDF that shows it, or null when none does.</param>
public sealed record PreviewPage(PreviewPageKind Kind, int Volume, int? Order, string Caption, string? Label, int? PdfIndex)
{
    /// <summary>How many bundle pages it stands for.</summary>
    public int Pages { get; init; } = 1;

    public string? LastLabel { get; init; }

    /// <summary>The index lines on the page that lead to documents.</summary>
    public IReadOnlyList<PreviewArea> Areas { get; init; } = [];

    public double WidthPoints { get; init; }

    public double HeightPoints { get; init; }
}

public sealed partial class BundleBuilder
{
    /// <summary>A section and the sub-section under it.</summary>
    private sealed record Place(string Title, string Sub);

    /// <summary>A file saved apart from the bundle: its folder, its name, its volume and the pages cut for it.</summary>
    private sealed record Part(string Folder, string Name, int Volume)
    {
        public List<int> Pages { get; } = [];

        public string? Path { get; set; }
    }
}
