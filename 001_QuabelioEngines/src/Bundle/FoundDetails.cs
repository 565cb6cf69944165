/*
 * Holds document details as strings that default to empty; IsEmpty looks at five of them, ignoring
 * InForce and Source.
 */
namespace Quabelio.Engines.Bundle;

/// <summary>Details read from a document to prefill editing.</summary>
public sealed record FoundDetails
{
    public string Title { get; init; } = string.Empty;
    public string Date { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string Recipient { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string InForce { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// A record with only InForce or Source set still counts as empty.
    /// </summary>
    public bool IsEmpty => Title.Length == 0 && Date.Length == 0 && Author.Length == 0
        && Recipient.Length == 0 && Type.Length == 0;
}
