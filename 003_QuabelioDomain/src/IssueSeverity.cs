/*
 * Issue levels: Error or Blocking satisfies Failed inputs, and Blocking fails operations.
 */
namespace Quabelio.Domain;

public enum IssueSeverity
{
    Information,
    Warning,
    Error,
    Blocking
}
