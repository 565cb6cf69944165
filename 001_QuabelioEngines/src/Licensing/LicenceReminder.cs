/*
 * Turns a licence status and today's date into the reminder the app should show, or null when
 * nothing should be shown. For picks the wording from the account state; trial plans get "Buy"
 * wording and other plans get "Renew" wording. The record and the tone enum carry the result to
 * whatever displays it.
 */
using System.Globalization;

namespace Quabelio.Engines.Licensing;

/// <summary>What the app shows about the licence: a short line for the window, a longer
/// explanation, how much it disturbs, and the action with its link.</summary>
public sealed record LicenceReminder(string Short, string Long, ReminderTone Tone, string Action, string Link);

/// <summary>How much a reminder disturbs.</summary>
public enum ReminderTone
{
    Gentle,

    Warning,

    Stopped
}

/// <summary>Wording for renewal, keyed off the account status.</summary>
public static class LicenceReminders
{
    /// <summary>
    /// Trial reminders appear only when 0 to 6 days remain; with 7 or more days left, no reminder
    /// is returned.
    /// </summary>
    public const int TrialNoticeDays = 7;

    public const string BuyLink = "https://licensing.example/account/";
    public const string SignInAction = "Sign in";

    /// <summary>
    /// Returns null when the details are missing, for a valid non-trial licence, for a trial with 7
    /// or more days left or already past its end, and for any unlisted state.
    /// </summary>
    public static LicenceReminder? For(LicenceStatus status, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Only exactly 1 is singular, so 0 gives "0 days".
        string Days(int count) => count == 1 ? "1 day" : $"{count} days";
        // Invariant culture keeps English month names whatever the machine's settings, e.g. "5
        // March".
        string OnDate(DateOnly value) => value.ToString("d MMMM", CultureInfo.InvariantCulture);

        // Checked before the details are read, so this reminder needs no details and carries an
        // empty link.
        if (status.State == LicenceState.None)
        {
            return new LicenceReminder(
                "Not signed in",
                "Sign in with your email to start your 30-day free trial, or to use your licence. "
                + "Opening and checking files needs no sign-in.",
                ReminderTone.Gentle,
                SignInAction,
                string.Empty);
        }

        var details = status.Details;
        if (details is null)
        {
            return null;
        }

        var trial = details.Plan is "trial";
        // When PaidThrough is set, it replaces Expires for the trial countdown and the end date.
        var ends = details.PaidThrough ?? details.Expires;
        var endDate = OnDate(ends);

        switch (status.State)
        {
            case LicenceState.Valid when trial:
            {
                // For example, if ends is 10 March and today is 5 March, then daysLeft is 5,
                // giving "Trial: 5 days left" and "ends in 5 days".
                var daysLeft = ends.DayNumber - today.DayNumber;
                if (daysLeft is >= TrialNoticeDays or < 0)
                {
                    return null;
                }

                var when = daysLeft switch
                {
                    0 => "today",
                    1 => "tomorrow",
                    _ => $"in {Days(daysLeft)}"
                };

                return new LicenceReminder(
                    daysLeft == 0 ? "Trial ends today" : "Trial: " + Days(daysLeft) + " left",
                    $"Your free trial ends {when}, on {endDate}. Buy a licence to keep making bundles; your files and saved work stay as they are either way.",
                    ReminderTone.Gentle,
                    "Buy",
                    BuyLink);
            }

            case LicenceState.Grace:
                {
                    // A due check-in takes priority over the countdown, and its long text relies
                    // on status.Line being set.
                    if (details.NeedsCheckIn)
                    {
                        return new LicenceReminder("Licence check due", status.Line!,
                            ReminderTone.Warning, "Open Settings", string.Empty);
                    }

                    // The grace period is counted as 14 days from Expires, ignoring PaidThrough;
                    // if it expired 3 days ago, 11 days are left.
                    var daysLeft = 14 - (today.DayNumber - details.Expires.DayNumber);
                    var subject = trial
                        ? "Your free trial"
                        : "Your licence";
                    return new LicenceReminder(
                        trial ? "Trial ended · " + Days(daysLeft) + " to buy" : "Licence ended · " + Days(daysLeft) + " to renew",
                        $"{subject} ended on {OnDate(details.Expires)}. Everything still works for {Days(daysLeft)} more; after that new jobs stop until you {(trial ? "buy a licence" : "renew")}. Your files and saved work stay as they are.",
                        ReminderTone.Warning,
                        trial ? "Buy" : "Renew",
                        BuyLink);
                }

            case LicenceState.Expired:
                // A needed check-in again takes priority, here with the Stopped tone.
                if (details.NeedsCheckIn)
                {
                    return new LicenceReminder("Licence check needed", status.Line!,
                        ReminderTone.Stopped, "Open Settings", string.Empty);
                }

                return new LicenceReminder(
                    trial ? "Trial ended" : "Licence ended",
                    (trial ? "Your free trial" : "Your licence") + " has ended, so new jobs are stopped. "
                    + $"Everything you made is still here and still opens. {(trial ? "Buy a licence" : "Renew")} to carry on.",
                    ReminderTone.Stopped,
                    trial ? "Buy" : "Renew",
                    BuyLink);

            // Reached by Valid non-trial licences and any other state, so no reminder is shown.
            default:
                return null;
        }
    }
}
