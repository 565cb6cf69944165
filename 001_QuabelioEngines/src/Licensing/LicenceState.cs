namespace Quabelio.Engines.Licensing;

/// <summary>
/// What a licence amounts to, decided from nothing but the file and today's
/// date. None of the engine behind the window withholds itself from a run
/// whose licence is anything but <see cref="Valid"/> or <see cref="Grace"/> -
/// see DESIGN_NOTES.md, Licensing.
/// </summary>
public enum LicenceState
{
    /// <summary>No licence has ever been saved, so there is nothing to check.</summary>
    None,

    /// <summary>
    /// Valid means the file checks out and WorksUntil has not passed. Runs go ahead under Valid and
    /// Grace alike, so nothing here on its own stops the engine.
    /// </summary>
    Valid,

    /// <summary>Past <see cref="Licensing.Licence.WorksUntil"/>, still inside the week's grace.</summary>
    Grace,

    /// <summary>Past the grace, so the window asks for a first licence instead.</summary>
    Expired,

    /// <summary>Damaged, tampered with, or signed by something not trusted.</summary>
    Invalid,
}
