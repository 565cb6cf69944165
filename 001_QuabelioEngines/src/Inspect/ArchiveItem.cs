namespace Quabelio.Engines.Inspect;

/// <summary>An entry inside an archive with its size in bytes.</summary>
public sealed record ArchiveItem(string Name, long Bytes);
