/*
 * Records a source file's id, path, size, UTC modification time and SHA-256 hash, and checks each
 * one in the constructor. The hash is trimmed and lower-cased before matching. It is therefore
 * stored in one form, and HasSameContent can compare it ordinally.
 */
using System.Text.RegularExpressions;

namespace Quabelio.Domain;

public sealed record SourceFileSnapshot
{
    private static readonly Regex Sha256Pattern = new("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public SourceFileSnapshot(
        Guid sourceId,
        string originalPath,
        long sizeBytes,
        DateTimeOffset modifiedAtUtc,
        string sha256)
    {
        if (sourceId == Guid.Empty)
        {
            throw new ArgumentException("A source identifier is required.", nameof(sourceId));
        }

        if (string.IsNullOrWhiteSpace(originalPath))
        {
            throw new ArgumentException("An original path is required.", nameof(originalPath));
        }

        if (sizeBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        }

        // Uppercase or space-padded hashes are accepted after this step. A length other than 64 or
        // any non-hex character throws.
        var normalisedHash = (sha256 ?? throw new ArgumentNullException(nameof(sha256))).Trim().ToLowerInvariant();
        if (!Sha256Pattern.IsMatch(normalisedHash))
        {
            throw new ArgumentException("SHA-256 must contain 64 hexadecimal characters.", nameof(sha256));
        }

        SourceId = sourceId;
        // The path is stored exactly as given, untrimmed, unlike the hash.
        OriginalPath = originalPath;
        SizeBytes = sizeBytes;
        ModifiedAtUtc = modifiedAtUtc.ToUniversalTime();
        Sha256 = normalisedHash;
    }

    public Guid SourceId { get; }
    public string OriginalPath { get; }
    public long SizeBytes { get; }
    public DateTimeOffset ModifiedAtUtc { get; }
    public string Sha256 { get; }

    /// <summary>
    /// Compares content only: the id, path and modification time are ignored, and a null argument
    /// gives false.
    /// </summary>
    public bool HasSameContent(SourceFileSnapshot other) => other is not null
        && SizeBytes == other.SizeBytes
        && StringComparer.Ordinal.Equals(Sha256, other.Sha256);
}
