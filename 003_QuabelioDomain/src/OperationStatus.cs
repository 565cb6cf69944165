namespace Quabelio.Domain;

/// <summary>
/// Derived from inputs by OperationResult, never chosen freely.
/// </summary>
public enum OperationStatus
{
    Succeeded,
    SucceededWithWarnings,
    PendingDecision,
    Failed,
    Cancelled
}
