/*
 * Holds the checked outcome for one source input of an operation: its disposition, trimmed output
 * paths, issues and an optional reason. The constructor normalises its arguments first and then
 * checks the rules tied to the disposition, so an instance it builds satisfies them. The JSON
 * constructor attribute sends deserialised data through the same checks.
 */
using System.Text.Json.Serialization;

namespace Quabelio.Domain;

public sealed record OperationInputResult
{
    [JsonConstructor]
    public OperationInputResult(
        Guid sourceId,
        InputDisposition disposition,
        IReadOnlyList<string>? outputPaths = null,
        IReadOnlyList<OperationIssue>? issues = null,
        string? decisionReason = null)
    {
        if (sourceId == Guid.Empty)
        {
            throw new ArgumentException("A source identifier is required.", nameof(sourceId));
        }

        // Null lists become empty. A blank path throws from NormalisePath rather than being
        // dropped, so [" a.txt ", ""] fails while [" a.txt "] becomes ["a.txt"].
        var outputs = (outputPaths ?? []).Select(NormalisePath).ToArray();
        var issueList = (issues ?? []).ToArray();
        // Whitespace-only reasons count as missing, which matters for the Excluded and Placeholder
        // check below.
        var reason = string.IsNullOrWhiteSpace(decisionReason) ? null : decisionReason.Trim();

        if (disposition == InputDisposition.Produced && outputs.Length == 0)
        {
            throw new ArgumentException("A produced input requires at least one output path.", nameof(outputPaths));
        }

        if (disposition is InputDisposition.Excluded or InputDisposition.Placeholder && reason is null)
        {
            throw new ArgumentException("Exclusions and placeholders require an approved reason.", nameof(decisionReason));
        }

        // Only Error or Blocking counts, so a Failed input that carries only Warning issues is
        // rejected.
        if (disposition == InputDisposition.Failed && !issueList.Any(issue => issue.Severity is IssueSeverity.Error or IssueSeverity.Blocking))
        {
            throw new ArgumentException("A failed input requires an error or blocking issue.", nameof(issues));
        }

        // Native, Excluded, Placeholder and Failed inputs have no rule on outputs.
        if (disposition is InputDisposition.Cancelled or InputDisposition.Pending && outputs.Length != 0)
        {
            throw new ArgumentException("Cancelled or pending inputs cannot declare final outputs.", nameof(outputPaths));
        }

        SourceId = sourceId;
        Disposition = disposition;
        OutputPaths = outputs;
        Issues = issueList;
        DecisionReason = reason;
    }

    public Guid SourceId { get; }
    public InputDisposition Disposition { get; }
    public IReadOnlyList<string> OutputPaths { get; }
    public IReadOnlyList<OperationIssue> Issues { get; }
    public string? DecisionReason { get; }

    private static string NormalisePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Output paths cannot be blank.", nameof(path));
        }

        return path.Trim();
    }
}
