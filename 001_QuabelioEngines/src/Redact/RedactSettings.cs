namespace Quabelio.Engines.Redact;

/// <summary>The way a redaction covers things.</summary>
/// <param name="Label">The label written over each redacted page, when a page is redacted whole.</param>
/// <param name="EveryPage">Redact every page whole.</param>
/// <param name="MakeSearchable">Keep the result searchable.</param>
public sealed record RedactSettings(
    string Label = "Redacted",
    bool EveryPage = false,
    bool MakeSearchable = true);

/// <summary>A document redacted ahead of time, as it was saved.</summary>
/// <param name="Source">The document as it was uploaded.</param>
/// <param name="DocumentId">The id of the PDF it became, when it was.</param>
/// <param name="Boxes">The places covered.</param>
public sealed record RedactSavedDocument(
    string Source,
    string? DocumentId,
    IReadOnlyList<RedactBox> Boxes);
