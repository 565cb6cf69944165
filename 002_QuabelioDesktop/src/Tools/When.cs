/*
 * Turns a past moment into a short English readout: minutes or hours while recent or on the same
 * day, "yesterday", and otherwise a day and month name, with the year only when it differs from
 * now's.
 */
namespace Quabelio.Desktop.Tools;


public static class When
{
    public static string Ago(DateTimeOffset when, DateTimeOffset? now = null)
    {
        var current  = now ?? DateTimeOffset.Now;
        var elapsed  = current - when;

        // A moment in the future gives a negative elapsed time, so it also reads "just now".
        if (elapsed < TimeSpan.FromMinutes(1)) return "just now";
        if (elapsed < TimeSpan.FromHours(1))
        {
            var minutes = (int)elapsed.TotalMinutes;
            return minutes == 1 ? "a minute ago" : $"{minutes} minutes ago";
        }
        // Checked only after the one-hour test, so 50 minutes across midnight still reads "50
        // minutes ago", while 3 h 20 min earlier today truncates to "3 hours ago".
        if (when.Date == current.Date)
        {
            var hours = (int)elapsed.TotalHours;
            return hours == 1 ? "an hour ago" : $"{hours} hours ago";
        }
        if (when.Date == current.Date.AddDays(-1))
        {
            return "yesterday";
        }
        return when.Year == current.Year ? $"{when.Day} {Months[when.Month - 1]}" : $"{when.Day} {Months[when.Month - 1]} {when.Year}";
    }

    // English names by hand, not a culture default: a readout under a programme
    // title must speak the same way everywhere (NFR-020).
    private static readonly string[] Months =
        ["Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"];
}
