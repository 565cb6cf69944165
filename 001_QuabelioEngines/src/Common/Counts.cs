using System.Globalization;

namespace Quabelio.Engines;

/// <summary>A count with its noun, as the checks and progress lines say it: "1 page", "3 pages".</summary>
public static class Counts
{
    /// <summary>The count and the noun, made plural by adding "s" ("es" after s, x, ch and sh) unless the count is one.</summary>
    public static string Of(int count, string noun) =>
        Of(count, noun, noun + (noun.EndsWith('s') || noun.EndsWith('x') || noun.EndsWith("ch") || noun.EndsWith("sh") ? "es" : "s"));

    /// <summary>The count and the noun, with the plural given.</summary>
    public static string Of(int count, string noun, string nouns) =>
        count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? noun : nouns);
}
