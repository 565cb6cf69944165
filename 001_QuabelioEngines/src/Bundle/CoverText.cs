/*
 * Labels each cover-page line as a party role, a join word, a detail, a party name or not covered.
 * IsRole strips bracketed text and trailing punctuation, splits on slashes, semicolons and commas,
 * drops leading ordinals, makes simple plurals singular and requires every part to be a known
 * role. Classify gives saved overrides, keyed by trimmed line text, first say; otherwise it tries
 * role, join and detail in that order, and names a line only when the next line is a role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quabelio.Engines.Bundle;

/// <summary>Sorts the lines of a cover page into party names, roles, joins and details.</summary>
public static class CoverText
{
    /// <summary>
    /// Matched against the whole role phrase after leading ordinals go, so multi-word roles must
    /// match exactly.
    /// </summary>
    private static readonly HashSet<string> RoleWords = new(StringComparer.OrdinalIgnoreCase) {
        "applicant", "respondent", "plaintiff", "defendant", "appellant", "cross-claimant", "cross-respondent",
        "cross-defendant", "cross-appellant", "intervener", "intervenor", "prosecutor", "accused",
        "claimant", "petitioner", "interested party", "party", "third party", "fourth party", "fifth party",
        "contemnor", "interested person", "defendant by counterclaim", "plaintiff by counterclaim",
        "amicus curiae", "proposed respondent", "proposed applicant", "caveator", "caveatee", "deponent",
        "liquidator", "administrator", "executor", "trustee", "creditor", "debtor", "garnishee"
    };
    /// <summary>
    /// "the", "and" and "&amp;" let phrases such as "The First and Second" be skipped, but only as
    /// leading words.
    /// </summary>
    private static readonly HashSet<string> Ordinals = new(StringComparer.OrdinalIgnoreCase) {
        "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth",
        "eleventh", "twelfth", "thirteenth", "fourteenth", "fifteenth", "sixteenth", "seventeenth",
        "eighteenth", "nineteenth", "twentieth", "the", "and", "&"
    };
    /// <summary>
    /// Compared with the whole trimmed line, so "v" matches but "v Smith" does not.
    /// </summary>
    private static readonly HashSet<string> Joins = new(StringComparer.OrdinalIgnoreCase) {
        "and", "v", "v.", "vs", "vs.", "versus", "between", "against", "in", "in the" };
    /// <summary>
    /// Matched as prefixes with no word boundary, so "Tel" also catches "Telephone".
    /// </summary>
    private static readonly string[] Details = { "Filed", "Prepared", "Date", "Dated", "Tel", "Phone", "Email",
        "Solicitor", "Address", "Ref", "Our ref", "Law firm", "Counsel" };

    /// <summary>True when every alternative in the line is a party role, allowing ordinal prefixes.</summary>
    public static bool IsRole(string line) {
        // "First Respondent (sued as agent)." becomes "First Respondent".
        string stripped = Regex.Replace(line.Trim(), @"\([^)]*\)", " ").Trim().TrimEnd('.', ',', ';');
        if (stripped.Length == 0 || stripped.Length > 80) return false;
        // "Applicant/Respondent" is a role only if both parts are.
        foreach (string alternative in Regex.Split(stripped, @"\s*(?:/|;|,)\s*")) {
            List<string> words = alternative.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(word => Ordinals.Contains(word) || Regex.IsMatch(word, @"^\d+(st|nd|rd|th)?$",
                    RegexOptions.IgnoreCase)).ToList();
            string role = string.Join(' ', words);
            if (role.Length == 0) return false;
            // "Parties" becomes "Party" and "Second and Third Defendants" gives "Defendants", then
            // "Defendant"; a word already in the set keeps its final s.
            string singular = role.EndsWith("ies", StringComparison.OrdinalIgnoreCase)
                ? role[..^3] + "y" : role.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !RoleWords.Contains(role) ? role[..^1] : role;
            if (!RoleWords.Contains(singular) && !RoleWords.Contains(role)) return false;
        }
        return true;
    }

    /// <summary>Applies saved overrides, then the default rules.</summary>
    public static IReadOnlyList<CoverLineKind> Classify(IReadOnlyList<string> lines,
        IReadOnlyDictionary<string, CoverLineKind>? chosen = null) {
        var kinds = new CoverLineKind[lines.Count];
        for (int i = 0; i < lines.Count; i++) {
            string line = lines[i].Trim();
            if (chosen != null && chosen.TryGetValue(line, out var saved)) kinds[i] = saved;
            else kinds[i] = IsRole(line) ? CoverLineKind.Role
                : Joins.Contains(line) ? CoverLineKind.Join
                : Details.Any(word => line.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                    ? CoverLineKind.Detail
                    : i + 1 < lines.Count && IsRole(lines[i + 1]) ? CoverLineKind.Name
                    : CoverLineKind.NotCovered;
        }
        return kinds;
    }
}
