namespace Quabelio.Engines.Licensing;

/// <summary>
/// How far through the grace period account is - see DESIGN_NOTES.md,
/// Licensing, the reminder and the pause.
/// </summary>
public enum ReminderTone
{
    /// <summary>
    /// Runs from Gentle through Warning to Stopped as the grace period is used up.
    /// </summary>
    Gentle,
    Warning,
    Stopped,
}
