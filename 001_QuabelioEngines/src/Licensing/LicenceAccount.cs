using System.Text.Json.Serialization;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Licensing;

/// <summary>
/// What Quabelio knows about its account: who is signed in, when it last asked the service
/// about the licence, what that check said, and whether the start screen has been
/// shown.
/// </summary>
/// <remarks>
/// One small JSON file in the user profile.
/// </remarks>
public sealed record LicenceAccount
{
    /// <summary>Set to a service address to test against another licence service.</summary>
    public const string ServiceVariable = "QUABELIO_LICENCE_SERVICE";

    /// <summary>The service every copy asks unless that environment variable points it elsewhere.</summary>
    public const string DefaultService = "https://licence-service.example/api/";

    /// <summary>
    /// How many days may pass after a licence was issued before it is checked again
    /// while signed in.
    /// </summary>
    public const int CheckAfterDays = 7;

    public string? Email { get; init; }

    /// <summary>Who is signed in: never empty while signed in, absent while not.</summary>
    public string? Refresh { get; init; }

    /// <summary>When any check was last tried, so a failed one is tried next time, not every open.</summary>
    public DateTime? LastTried { get; init; }

    /// <summary>When the licence was last seen.</summary>
    public DateTime? LastChecked { get; init; }

    /// <summary>The newest release and where to put it, for the update check to compare.</summary>
    public string? Latest { get; init; }

    public string? Download { get; init; }

    /// <summary>What the licence's state is, in the account's own words for the screens.</summary>
    public string? Notice { get; init; }

    /// <summary>When the start screen has been shown, so asking happens once.</summary>
    public DateTime? Offered { get; init; }

    /// <summary>
    /// Derived from Refresh and left out of the file, so it can never disagree with what is stored.
    /// </summary>
    [JsonIgnore]
    public bool SignedIn => Refresh is { Length: > 0 };

    /// <summary>Whether the start screen should be shown now: only until somebody answers it.</summary>
    public static bool OfferAtStart()
    {
        // Once there is a licence on file, whatever it says, the start screen is not offered.
        if (Licence.Current().State != LicenceState.None)
        {
            return false;
        }

        var account = Load();
        // A missing or unreadable account file means nobody has answered, so the screen is
        // offered.
        return account is null || (account.Offered is null && !account.SignedIn);
    }

    /// <summary>Records that the start screen has been shown, whichever way somebody answered it.</summary>
    public static void MarkOffered() => ((Load() ?? new()) with { Offered = DateTime.Now }).Save();

    private static string StatePath => Path.Combine(LocalStore.Folder("Licence"), "account.json");

    public static LicenceAccount? Load() => LocalStore.ReadJson<LicenceAccount>(StatePath);

    public void Save() => LocalStore.WriteJson(StatePath, this);

    /// <summary>
    /// Where the licence service is, always ending in "/" so that adding a name to it
    /// gives the right address. The variable above wins, so a test can point it elsewhere.
    /// </summary>
    public static Uri Service
    {
        get
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(ServiceVariable);
            return new(fromEnvironment is { Length: > 0 } one ? one.TrimEnd('/') + "/" : DefaultService);
        }
    }

    /// <summary>
    /// Whether the release the service named is newer than the one running: a three-part
    /// comparison.
    /// </summary>
    public bool HasUpdate(Version running)
    {
        // A release name that does not parse never counts as an update.
        if (running is null || Latest is null || !Version.TryParse(Latest, out var latest))
        {
            return false;
        }

        return latest > new Version(running.Major, Math.Max(running.Minor, 0), Math.Max(running.Build, 0));
    }

    /// <summary>
    /// Whether a check should be asked for: signed in, not already tried today, and not
    /// within the days a licence in hand still covers.
    /// </summary>
    public static bool Due(DateTime now)
    {
        var account = Load();
        // Nobody signed in means there is nothing to check with the service.
        if (account is null || !account.SignedIn)
        {
            return false;
        }

        // At most once a day is enough to notice a licence ending.
        if (account.LastTried is { } tried && tried.Date == now.Date)
        {
            return false;
        }

        // Only the day matters here, and it goes through the same Current as the rest of the
        // programme, so a bound licence on another computer reads as not valid.
        var status = Licence.Current(DateOnly.FromDateTime(now));
        if (status.Details is { } details
            && DateOnly.FromDateTime(now).DayNumber - details.Issued.DayNumber < CheckAfterDays)
        {
            // A recently issued licence is only checked again if it is not valid.
            return status.State != LicenceState.Valid;
        }

        // With no licence at all, or one issued seven or more days ago, a check is due.
        return true;
    }
}
