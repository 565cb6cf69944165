namespace Quabelio.Engines.Licensing;

/// <summary>
/// A plan on the account, with this person's place in it: whether they
/// own it, belong to it, and hold one of its seats.
/// </summary>
public sealed record AccountPlan(string Id, string Kind, int Seats,
    string Status, DateOnly PaidThrough, bool IsOwner,
    bool IsMember, bool HasSeat, bool Billing,
    IReadOnlyList<AccountMember> Members)
{
    /// <summary>
    /// Derived on every read from Kind through Plans.Name, so it always follows Kind and is never
    /// stored separately.
    /// </summary>
    public string Name => Plans.Name(Kind);
}

public sealed record AccountLicence(string Plan, string Kind,
    DateOnly PaidThrough, string Status);

public sealed record AccountPerson(string Email, string Name,
    string Firm, bool TrialUsed);

/// <summary>
/// Everything the surface shows: the person and their committed
/// entitlement, the ways to get one, what is running on the account,
/// and the limits this machine is obliged to uphold.
/// </summary>
public sealed record AccountDetails(
    AccountPerson Account,
    AccountLicence Licence,
    IReadOnlyList<AccountPlan> Plans,
    IReadOnlyList<AccountComputer> Computers,
    int ComputersAllowed,
    int TrialDays,
    bool CanTrial,
    bool CanBuy,
    bool Billing,
    string ThisComputer);

/// <summary>
/// The service refused. The status a surface reads to decide whether
/// the session is gone (401) or the request just failed (anything
/// else).
/// </summary>
public sealed class LicenceRefusal(string message, int status) : Exception(message)
{
    /// <summary>
    /// Kept as given from the service, so a surface can tell apart refusals other than 401.
    /// </summary>
    public int Status { get; } = status;
    /// <summary>
    /// Only 401 counts as signed out; any other status, including 403, leaves the session in place
    /// and is treated as a failed request.
    /// </summary>
    public bool SignedOut => Status == 401;
}
