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
    /// <summary>
    /// A null or empty Owner falls back to "your firm’s" in the waiting sentence.
    /// </summary>
    Waiting,
    /// <summary>
    /// An Ended of null or "trial" prints the trial sentence. Any other value prints the licence
    /// sentence.
    /// </summary>
    Ended,
    /// <summary>
    /// Line's switch has no arm for this state. Its default arm prints the computers-full sentence,
    /// so any value not named above also gets that sentence.
    /// </summary>
    Full,
}
