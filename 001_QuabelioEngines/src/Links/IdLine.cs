namespace Quabelio.Engines.Links;

/// <summary>
/// One ID of a list: where it was seen and what the link generation found.
/// </summary>
/// <param name="Id">The ID, upper case.</param>
/// <param name="Status">
/// Ready is the only status that changes the document; the rest explain why an
/// ID was left alone.
/// </param>
/// <param name="Files">
/// Every file of the folder where the ID occurs. A file this engine cannot turn
/// into text matches nothing, wherever it is.
/// </param>
/// <param name="Chosen">The file that gets the link, when there is one.</param>
/// <param name="Places">The places the link is wanted in, now and later.</param>
public sealed record IdLine(
    string Id,
    IdStatus Status,
    IReadOnlyList<string> Files,
    string? Chosen,
    IReadOnlyList<string> Places);
