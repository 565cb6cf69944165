namespace Quabelio.Engines.Bundle;

/// <summary>
///     One document as recorded by the edition: the fields the Index,
///     document-manifest and chronology sheets carry, read from one edition.
///     Nothing here is invented; every value is a value those sheets print.
///     <para>
///         The index does not trust an edition it cannot verify, so
///         <see cref="Sha256" /> is the fingerprint every sheet carries and
///         <see cref="Source" /> the path it was read from — a comparison
///         that may be defended names both, byte for byte, not "compare
///         v1/ and v2/".
///     </para>
/// </summary>
public sealed record EditionDocument
{
    /// <summary>
    /// Every field defaults to an empty string rather than null, so a document missing from a sheet
    /// reads as blank text and string checks need no null guard.
    /// </summary>
    public string Tab { get; init; } = string.Empty;
    public string DocumentId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Date { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string Volume { get; init; } = string.Empty;
    /// <summary>
    /// Pages prints a range only when FirstPage is non-empty and differs from LastPage; an empty
    /// FirstPage gives an empty Pages even if LastPage is set.
    /// </summary>
    public string FirstPage { get; init; } = string.Empty;
    public string LastPage { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// Sha256 and Source are kept as plain strings; nothing in this record parses or checks their
    /// format.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public string Words { get; init; } = string.Empty;

    /// <summary>
    ///     The single or spanning numbering the manifest prints, as one
    ///     string: "395", or "290–301" when the document spans pages.
    /// </summary>
    public string Pages => FirstPage.Length > 0 && FirstPage != LastPage
        ? $"{FirstPage}–{LastPage}"
        : FirstPage;
}

/// <summary>One document placed against another, with how it moved.</summary>
public sealed record EditionRow(
    EditionChange Change,
    EditionDocument? Earlier,
    EditionDocument? Later,
    string Note);
