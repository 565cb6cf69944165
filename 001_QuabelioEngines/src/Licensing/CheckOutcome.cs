namespace Quabelio.Engines.Licensing;

/// <summary>
/// What asking the computer amounted to, and so what the window says next to
/// the licence it already holds. Never a reason to say the licence is gone -
/// see DESIGN_NOTES.md, Licensing, offline.
/// </summary>
public enum CheckOutcome
{
    /// <summary>
    /// None of these outcomes, Ended and NotLicensed included, removes the licence already held;
    /// they change only what the window says beside it.
    /// </summary>
    Renewed,
    Waiting,
    CodeExpired,
    Ended,
    SignedOut,
    Offline,
    NotLicensed,
}
