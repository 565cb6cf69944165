/*
 * Combines the per-input results of one operation into a single record with an overall status and
 * UTC start and end times. The constructor rejects an empty input list, duplicate sources and a
 * completion before the start. It then recomputes the status with DeriveStatus and throws if the
 * supplied status disagrees. Create avoids that mismatch by passing in the derived status.
 * Deserialised JSON goes through the constructor and is checked the same way.
 */
using System.Text.Json.Serialization;

namespace Quabelio.Domain;

public sealed record OperationResult
{
    [JsonConstructor]
    public OperationResult(
        Guid operationId,
        OperationStatus status,
        DateTimeOffset startedAtUtc,
        DateTimeOffset completedAtUtc,
        IReadOnlyList<OperationInputResult> inputs)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("An operation identifier is required.", nameof(operationId));
        }

        var inputResults = (inputs ?? throw new ArgumentNullException(nameof(inputs))).ToArray();
        if (inputResults.Length == 0)
        {
            throw new ArgumentException("An operation must reconcile at least one input.", nameof(inputs));
        }

        // Duplicate SourceIds are caught by comparing the distinct count with the total: for three
        // inputs where two share an id, the counts are 2 and 3, so it throws.
        if (inputResults.Select(input => input.SourceId).Distinct().Count() != inputResults.Length)
        {
            throw new ArgumentException("Each source must have exactly one operation result.", nameof(inputs));
        }

        // The stored times are converted to UTC. The comparison works by instant either way.
        var started = startedAtUtc.ToUniversalTime();
        var completed = completedAtUtc.ToUniversalTime();
        if (completed < started)
        {
            throw new ArgumentException("Completion cannot precede start.", nameof(completedAtUtc));
        }

        var derivedStatus = DeriveStatus(inputResults);
        if (status != derivedStatus)
        {
            throw new ArgumentException(
                $"Status {status} contradicts the reconciled input status {derivedStatus}.",
                nameof(status));
        }

        OperationId = operationId;
        Status = status;
        StartedAtUtc = started;
        CompletedAtUtc = completed;
        Inputs = inputResults;
    }

    public Guid OperationId { get; }
    public OperationStatus Status { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public DateTimeOffset CompletedAtUtc { get; }
    public IReadOnlyList<OperationInputResult> Inputs { get; }

    /// <summary>
    /// A null inputs list throws in DeriveStatus before the constructor runs. The status is derived
    /// twice: once here and again in the constructor's check.
    /// </summary>
    public static OperationResult Create(
        Guid operationId,
        DateTimeOffset startedAtUtc,
        DateTimeOffset completedAtUtc,
        IReadOnlyList<OperationInputResult> inputs) => new(
            operationId,
            DeriveStatus(inputs),
            startedAtUtc,
            completedAtUtc,
            inputs);

    /// <summary>
    /// The first match wins, in this order: Failed, Cancelled, PendingDecision,
    /// SucceededWithWarnings, Succeeded. For example, one Cancelled input plus another input
    /// carrying a Blocking issue yields Failed.
    /// </summary>
    private static OperationStatus DeriveStatus(IReadOnlyList<OperationInputResult> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        if (inputs.Any(input => input.Disposition == InputDisposition.Failed || input.Issues.Any(issue => issue.Severity == IssueSeverity.Blocking)))
        {
            return OperationStatus.Failed;
        }

        if (inputs.Any(input => input.Disposition == InputDisposition.Cancelled))
        {
            return OperationStatus.Cancelled;
        }

        if (inputs.Any(input => input.Disposition == InputDisposition.Pending))
        {
            return OperationStatus.PendingDecision;
        }

        // A Warning, or an Error on an input that was not failed, lowers success here.
        if (inputs.Any(input => input.Issues.Any(issue => issue.Severity is IssueSeverity.Warning or IssueSeverity.Error)))
        {
            return OperationStatus.SucceededWithWarnings;
        }

        return OperationStatus.Succeeded;
    }
}
