namespace Quabelio.Engines.Shrink;

/// <summary>
/// What shrinking a PDF produced, which can be a set of files rather than
/// one.
/// </summary>
public sealed record ShrinkResult
{
    /// <summary>
    /// The file given to the engine.
    /// </summary>
    public required string Source { get; init; }

    /// <summary>
    /// Every file that came out. Empty rather than null when none was set.
    /// </summary>
    public IReadOnlyList<string> Paths { get; init; } = [];

    /// <summary>
    /// Size of the source in bytes, to compare with BytesAfter.
    /// </summary>
    public long BytesBefore { get; init; }

    /// <summary>
    /// Bytes after shrinking; with several paths this is presumably their total.
    /// </summary>
    public long BytesAfter { get; init; }

    public int PicturesMade { get; init; }

    public int Pictures { get; init; }

    /// <summary>
    /// What was checked and found.
    /// </summary>
    public IReadOnlyList<string> Checks { get; init; } = [];

    /// <summary>
    /// What was adjusted on the way.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>
    /// Something was found that must not reach the client.
    /// </summary>
    public IReadOnlyList<string> Failures { get; init; } = [];

    /// <summary>
    /// Why nothing came back, as opposed to <see cref="Failures"/>.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>
    /// The resolution actually applied, which can differ from the requested PicturesDotsPerInch.
    /// </summary>
    public double DotsPerInchUsed { get; init; }

    /// <summary>
    /// Starts true, so a result that never sets it reads as having met the target, including when
    /// TargetMegabytes was zero.
    /// </summary>
    public bool ReachedTarget { get; init; } = true;

    /// <summary>
    /// Valid needs no Problem, no Failures and at least one path, so a result with paths but any
    /// failure still counts as invalid.
    /// </summary>
    public bool Valid => Problem is null && Failures.Count == 0 && Paths.Count > 0;
}
