namespace Quabelio.Engines.Bundle;

/// <summary>
/// Column headings on a produced index. Every field defaults to the
/// form's own wording and can be overridden.
/// </summary>
public sealed record IndexLabels
{
    /// <summary>
    /// Each default applies only when an initializer leaves that field unset, so `with { Tab =
    /// "..." }` replaces one heading and keeps the rest.
    /// </summary>
    public string Heading { get; init; } = "INDEX";
    public string Subheading { get; init; } = "SECTION I - LIST OF DOCUMENTS FILED";
    public string Tab { get; init; } = "TAB";
    public string DocumentId { get; init; } = "DOC ID";
    public string Document { get; init; } = "DOCUMENT";
    public string Date { get; init; } = "DATE";
    public string Page { get; init; } = "PAGE";
    /// <summary>
    /// This is a separate heading from Page, so a range column can be labelled differently from a
    /// single-page column.
    /// </summary>
    public string PageRange { get; init; } = "PAGES";
    public string Volume { get; init; } = "VOL";
}
