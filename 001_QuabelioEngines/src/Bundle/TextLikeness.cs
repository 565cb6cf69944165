using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// How alike two documents read: a fingerprint of their exact words, and a sketch of runs of
/// words (a min-hash) whose share of equal values says how much of the wording the two have in common.
/// </summary>
internal static partial class TextLikeness
{
    // Runs of five words, and 64 values to a sketch.
    private const int Run = 5, Size = 64;

    /// <summary>The SHA-256 of the words, lower-cased and one space apart; empty when there are none.</summary>
    public static string Fingerprint(string text)
    {
        var words = string.Join(' ', Words(text));
        return words.Length == 0 ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(words)));
    }

    /// <summary>The sketch of the text; empty when it has too few words to tell documents apart.</summary>
    public static IReadOnlyList<ulong> Sketch(string text)
    {
        var words = Words(text).ToList();
        if (words.Count < Run)
            return [];
        var sketch = Enumerable.Repeat(ulong.MaxValue, Size).ToArray();
        for (var at = 0; at + Run <= words.Count; at++)
        {
            // FNV-1a over the run, then one mix per value of the sketch.
            var hash = 14695981039346656037UL;
            foreach (var letter in string.Join(' ', words, at, Run))
                hash = (hash ^ letter) * 1099511628211UL;
            for (var value = 0; value < Size; value++)
                sketch[value] = Math.Min(sketch[value], Mix(hash + (ulong)value * 0x9E3779B97F4A7C15UL));
        }
        return sketch;
    }

    /// <summary>The share of the two sketches' values that are equal, from 0 to 1.</summary>
    public static double Likeness(IReadOnlyList<ulong> one, IReadOnlyList<ulong> other) =>
        one.Count == 0 || one.Count != other.Count ? 0 : one.Zip(other).Count(pair => pair.First == pair.Second) / (double)one.Count;

    private static IEnumerable<string> Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(match => match.Value);

    private static ulong Mix(ulong value)
    {
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();
}
