/*
 * Describes one rule finding with a severity. The rule id and explanation must be non-blank and
 * are stored trimmed, while a blank remediation is stored as null. Deserialised JSON goes through
 * the same constructor by way of the attribute.
 */
using System.Text.Json.Serialization;

namespace Quabelio.Domain;

public sealed record OperationIssue
{
    [JsonConstructor]
    public OperationIssue(string ruleId, IssueSeverity severity, string explanation, string? remediation = null)
    {
        RuleId = RequireText(ruleId, nameof(ruleId));
        Severity = severity;
        Explanation = RequireText(explanation, nameof(explanation));
        Remediation = string.IsNullOrWhiteSpace(remediation) ? null : remediation.Trim();
    }

    public string RuleId { get; }
    public IssueSeverity Severity { get; }
    public string Explanation { get; }
    public string? Remediation { get; }

    /// <summary>
    /// Throws with the caller's parameter name, so the exception names the bad argument.
    /// </summary>
    private static string RequireText(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A value is required.", parameterName);
        }

        return value.Trim();
    }
}
