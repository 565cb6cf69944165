namespace Quabelio.Engines.Licensing;

/// <summary>Whether a job may start because of the licence alone.</summary>
public static class LicenceRules
{
    /// <summary>
    /// The gate is on by default; passing false to WhyNot lets every job start.
    /// </summary>
    public const bool Required = true;

    /// <summary>
    /// The line to stop a new job with, or <c>null</c> to let it run.
    /// </summary>
    public static string? WhyNot(LicenceStatus status, bool required = Required) => required
        ? status.State switch
        {
            // Not signed in is not a lapsed licence, so its line says what to do rather
            // than that something has ended.
            LicenceState.None => "Sign in to Quabelio first (Settings → Licence) to start your free trial or use your licence. Your files are all still here.",
            LicenceState.Valid or LicenceState.Grace => null,
            _ => status.Line + " New jobs need a current licence: see Settings → Licence.",
        }
        : null;
}
