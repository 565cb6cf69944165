namespace Quabelio.Engines.Placeholders;

/// <summary>The outcome of writing the placeholders.</summary>
public sealed record PlaceholderResult
{
    /// <summary>Every placeholder file, in page order.</summary>
    public required IReadOnlyList<PlaceholderFile> Files { get; init; }

    /// <summary>The pages that were actually written: an existing placeholder is not one.</summary>
    public required IReadOnlyList<PlaceholderMade> Made { get; init; }

    /// <summary><c>ListPlaceholders.txt</c>, in the same folder as the placeholders.</summary>
    public string? ListPath { get; init; }

    /// <summary>What comes out of the resulting folder, verified by reading it back.</summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();

    /// <summary>Plain words: what a person reads before doing anything with the folder.</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>Writing is not going to change any more of the placeholders.</summary>
    public IReadOnlyList<string> Stopped { get; init; } = Array.Empty<string>();

    /// <summary><c>true</c> when the folder can be used as it is. Only where no error came up.</summary>
    /// <remarks>The verdict is the <c>Failures</c> list.</remarks>
    public bool Valid => Failures.Count == 0;
}
