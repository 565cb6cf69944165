/*
 * Immutable record for one written file; Passed stays true unless an initializer sets it.
 */
namespace Quabelio.Engines.Pages;

public sealed record WrittenFile
{
    public required string Path { get; init; }

    public required int Pages { get; init; }

    public required string From { get; init; }

    public bool Passed { get; init; } = true;
}
