/*
 * Outcomes for one input; OperationInputResult enforces rules for several of them.
 */
namespace Quabelio.Domain;

public enum InputDisposition
{
    Produced,
    Excluded,
    Placeholder,
    Native,
    Failed,
    Cancelled,
    Pending
}
