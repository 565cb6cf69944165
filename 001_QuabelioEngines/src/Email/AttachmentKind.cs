namespace Quabelio.Engines.Email;

/// <summary>What an attachment can become once it is a file on disk.</summary>
public enum AttachmentKind
{
    /// <summary>A PDF, taken as it is.</summary>
    Pdf,

    /// <summary>A workbook, printed by Excel.</summary>
    Spreadsheet,

    /// <summary>A document, printed by Word.</summary>
    Document,

    /// <summary>A presentation, printed by PowerPoint.</summary>
    Presentation,

    /// <summary>A meeting invitation, set out as a page of what it says.</summary>
    Calendar,

    /// <summary>A picture, on a page of its own.</summary>
    Image,

    /// <summary>An email attached to this one, read in turn.</summary>
    Email,

    /// <summary>Outlook's winmail.dat packaging, opened; the files inside follow it.</summary>
    Package,

    /// <summary>Kept, but with no way to make pages from it.</summary>
    Unsupported,
}
