namespace Quabelio.Engines.Excel;

/// <summary>
/// Decides whether a cell holds a formula that has no cached result.
/// </summary>
internal static class FormulaCache
{
    /// <summary>
    /// Returns true only for a string starting with '=' plus at least one character, whose cached
    /// value is null or empty.
    /// </summary>
    public static bool IsUnevaluated(object? formula, object? cachedValue)
    {
        if (!(formula is string f)) return false;
        // A lone "=" is not treated as a formula.
        if (f.Length < 2 || f[0] != '=') return false;
        if (cachedValue is not null)
        {
            // An empty cached value counts as no value.
            return cachedValue is string s && s.Length == 0;
        }
        return true;
    }
}
