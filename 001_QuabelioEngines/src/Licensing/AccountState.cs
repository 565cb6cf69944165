namespace Quabelio.Engines.Licensing;

/// <summary>
/// What the account page leads with, decided by asking — see
/// DESIGN_NOTES.md, Licensing, person accounts and installations.
/// </summary>
public enum AccountState
{
    /// <summary>
    /// Exactly one of these leads the account page, and it is decided by asking rather than from
    /// the saved file.
    /// </summary>
    Licensed,
    CanTrial,
    Waiting,
    Ended,
    Full,
}
