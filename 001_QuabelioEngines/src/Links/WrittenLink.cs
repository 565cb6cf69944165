namespace Quabelio.Engines.Links;

/// <summary>
/// One link that went into an output file: the ID, the exact place that got it,
/// where it points and the file it is in.
/// </summary>
public sealed record WrittenLink(string Id, string Place, string Target, string File);
