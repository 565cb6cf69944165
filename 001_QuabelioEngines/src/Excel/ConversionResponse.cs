/*
 * Holds the outcome of one conversion as immutable data: whether it succeeded, what became of the
 * input, outputs, issues, optional inspection, source hashes and page count. Issues are kept in a
 * serialisable form that converts back to operation issues.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public sealed record ConversionResponse
{
    public required bool Succeeded { get; init; }
    public required InputDisposition Disposition { get; init; }

    /// <summary>
    /// Both lists start empty, so a response that omits them still gives readers an empty list and
    /// not null.
    /// </summary>
    public IReadOnlyList<string> OutputPaths { get; init; } = [];
    public IReadOnlyList<SerialisableIssue> Issues { get; init; } = [];
    public WorkbookInspection? Inspection { get; init; }
    public string? SourceSha256After { get; init; }
    public string? SourceSha256Before { get; init; }
    public int PageCount { get; init; }

    /// <summary>
    /// Every failure built here reports the input as failed, whatever the rule
    /// that failed.
    /// </summary>
    public static ConversionResponse Failure(string ruleId, string explanation, string? remediation = null) => new()
    {
        Succeeded = false,
        Disposition = InputDisposition.Failed,
        Issues = [new SerialisableIssue(ruleId, IssueSeverity.Error, explanation, remediation)],
    };
}

public sealed record SerialisableIssue(
    string RuleId,
    IssueSeverity Severity,
    string Explanation,
    string? Remediation = null)
{
    /// <summary>
    /// Copies all four fields, in the same order, into an OperationIssue.
    /// </summary>
    public OperationIssue ToOperationIssue() => new(RuleId, Severity, Explanation, Remediation);
}
