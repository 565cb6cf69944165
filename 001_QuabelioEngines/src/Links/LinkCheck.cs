namespace Quabelio.Engines.Links;

/// <summary>
/// What a list of IDs would give back over a folder and a network, with the flag
/// off and nothing written: the same decisions a run takes, so the run and the
/// report never disagree.
/// </summary>
public sealed record LinkCheck
{
    /// <summary>One line per ID, in the order of the list.</summary>
    public required IReadOnlyList<IdLine> Lines { get; init; } = [];

    /// <summary>How many IDs would be linked.</summary>
    public int Ready => Lines.Count(line => line.Status == IdStatus.Ready);

    /// <summary>How many IDs match several files of their folder.</summary>
    public int SeveralFiles => Lines.Count(line => line.Status == IdStatus.SeveralFiles);

    /// <summary>How many IDs match no file of their folder.</summary>
    public int NoFile => Lines.Count(line => line.Status == IdStatus.NoFile);

    /// <summary>How many IDs are not found in the document.</summary>
    public int NotInDocument => Lines.Count(line => line.Status == IdStatus.NotInDocument);

    /// <summary>
    /// How many links the check counts; set by whoever builds the check, not derived from the
    /// lines, so it can differ from Ready when one ID is wanted in several places.
    /// </summary>
    public int Links { get; init; }
}
