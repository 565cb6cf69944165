
namespace Quabelio.Engines.Bundle;

/// <summary>A preview of the composed inspection bundle, split by volume.</summary>
/// <param name="Pdf">The composed bundle PDF.</param>
/// <param name="Pages">The preview's pages.</param>
/// <param name="VolumeCount">How many volumes the bundle runs to.</param>
/// <param name="PagesKnown">Whether the preview's pages could be worked out.</param>
/// <param name="Notes">Conditions that keep the preview from being the real thing.</param>
public sealed record BundlePreview(
    byte[] Pdf,
    IReadOnlyList<PreviewPage> Pages,
    int VolumeCount,
    bool PagesKnown,
    IReadOnlyList<string> Notes);

/// <summary>A bundle item with the operator's decision on it.</summary>
public sealed record SavedItem
{
    /// <summary>Where the source file sits on disk.</summary>
    public required string SourcePath { get; init; }

    /// <summary>The source file's relative path.</summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>The item's name.</summary>
    public required string Title { get; init; }

    /// <summary>The date on it, if there is one.</summary>
    public string Date { get; init; } = string.Empty;

    /// <summary>Its small reference, if it has one.</summary>
    public string DocumentId { get; init; } = string.Empty;

    /// <summary>The piece of reasoning the operator has to see to.</summary>
    public string? Unresolved { get; init; }

    /// <summary>The operator's decision.</summary>
    public ItemDecision? Decision { get; init; }

    /// <summary>The values the filename naming pattern was filled in with.</summary>
    public IReadOnlyDictionary<string, string>? Fields { get; init; }

    /// <summary>Divider metadata.</summary>
    public string? Key { get; init; }

    /// <summary>Whether this divider is the objector's.</summary>
    public bool Objection { get; init; }

    /// <summary>The deemed-withdrawn label, if it attaches.</summary>
    public string? Withdrawn { get; init; }

    /// <summary>The page range recorded for the item.</summary>
    public string? Pages { get; init; }

    /// <summary>Where an item turns out to belong.</summary>
    public int Turn { get; init; }

    /// <summary>The page range after it turns.</summary>
    public string? TurnPages { get; init; }

    /// <summary>What representation stamped onto it, if any.</summary>
    public string? Marking { get; init; }

    /// <summary>Stamped in its own place where the source can't be bookmarked.</summary>
    public string? Placeholder { get; init; }

    /// <summary>Attachments named but left out.</summary>
    public IReadOnlyList<string>? AttachmentsLeftOut { get; init; }

    /// <summary>Whether an attachment runs behind it, named rather than shown.</summary>
    public bool AttachmentsApart { get; init; }

    /// <summary>The attachment it belongs to, if any.</summary>
    public string? Attachment { get; init; }

    /// <summary>Whether a page published more than once is left out.</summary>
    public bool NotDuplicate { get; init; }

    /// <summary>Saves a bundle item together with the operator's decision on it.</summary>
    /// <param name="item">The item.</param>
    /// <param name="decision">The decision, if any.</param>
    /// <returns>The saved item; empty values are left unset.</returns>
    public static SavedItem From(BundleItem item, ItemDecision? decision = null) => new()
    {
        SourcePath = item.SourcePath,
        Title = item.Title,
        Date = item.Date,
        DocumentId = item.DocumentId,
        Unresolved = item.Unresolved,
        Decision = decision,
        Fields = item.Fields.Count > 0 ? item.Fields : null,
        Key = item.Key.Length > 0 ? item.Key : null,
        Objection = item.Objection,
        Withdrawn = item.Withdrawn,
        Pages = item.Pages.Length > 0 ? item.Pages : null,
        Turn = item.Turn,
        TurnPages = item.TurnPages.Length > 0 ? item.TurnPages : null,
        Marking = item.Marking.Length > 0 ? item.Marking : null,
        Placeholder = item.Placeholder,
        AttachmentsLeftOut = item.AttachmentsLeftOut.Count > 0 ? item.AttachmentsLeftOut : null,
        AttachmentsApart = item.AttachmentsApart,
        Attachment = item.Attachment.Length > 0 ? item.Attachment : null,
        NotDuplicate = item.NotDuplicate,
    };

    /// <summary>Turns the saved item back into a bundle item.</summary>
    /// <returns>The bundle item, with unset values filled in as empty.</returns>
    public BundleItem ToItem() => new(SourcePath, Title, Date)
    {
        DocumentId = DocumentId,
        Unresolved = Unresolved,
        Fields = Fields ?? new Dictionary<string, string>(),
        Key = Key ?? string.Empty,
        Objection = Objection,
        Withdrawn = Withdrawn,
        Pages = Pages ?? string.Empty,
        Turn = Turn,
        TurnPages = TurnPages ?? string.Empty,
        Marking = Marking ?? string.Empty,
        Placeholder = Placeholder,
        AttachmentsLeftOut = AttachmentsLeftOut ?? Array.Empty<string>(),
        AttachmentsApart = AttachmentsApart,
        Attachment = Attachment ?? string.Empty,
        NotDuplicate = NotDuplicate,
    };
}

/// <summary>A bundle section with the operator's decisions on its items.</summary>
/// <param name="Title">The section's heading.</param>
/// <param name="Items">The items.</param>
public sealed record SavedSection(
    string Title,
    IReadOnlyList<SavedItem> Items)
{
    /// <summary>Sits under another section rather than standing on its own.</summary>
    public bool IsSubsection { get; init; }
}

/// <summary>Where an item lands in the composed bundle.</summary>
/// <param name="Order">Which item it is, counting from the first.</param>
/// <param name="Left">Where its preview starts, across the page from the left edge.</param>
/// <param name="Top">Where the top of the preview sits, down the page.</param>
/// <param name="Width">How wide the preview runs.</param>
/// <param name="Height">How tall it runs.</param>
/// <param name="PageWidth">The width of the page it sits on.</param>
/// <param name="PageHeight">The height of the page it sits on.</param>
public sealed record PreviewArea(
    int Order,
    double Left,
    double Top,
    double Width,
    double Height,
    double PageWidth,
    double PageHeight);
