using System.Security.Cryptography;

namespace Quabelio.Engines;

/// <summary>Fingerprints of files, to tell whether one has changed.</summary>
public static class FileHash
{
    /// <summary>The file's SHA-256 as upper-case hex.</summary>
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
