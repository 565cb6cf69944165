namespace Quabelio.Engines.Links;

/// <summary>
/// Where a written reference fails, so the command line and the report say the
/// same thing.
/// </summary>
public enum ReferenceIssue
{
    /// <summary>
    /// The command line and the report both use these values, so renaming one changes what both of
    /// them say.
    /// </summary>
    NoSuchPage,
    NoSuchVolume,
    Ambiguous,
    WrongPrefix,
    UnknownPrefix,
    WhichBundle,
    Moved,
    Gone,
    NotInEarlier,
}
