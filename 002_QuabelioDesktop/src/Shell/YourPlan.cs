using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// Your licence: the plan, the days left, the computers it runs on, your team, and the way to
/// buy or change the plan on the website.
/// </summary>
public sealed class YourPlan : Observable
{
    private readonly ToastModel _toast;
    private readonly Func<LicenceClient> _client;
    private AccountDetails? _details;
    private string _problem = string.Empty;
    private string _newPerson = string.Empty;
    private bool _isLoading;
    private bool _awayInBrowser;

    /// <summary>Ask (with Yes or No) before freeing a computer or taking someone off the team.</summary>
    public IDialogs? Dialogs { get; set; }

    /// <summary>Open a page of the website in the browser.</summary>
    public Func<string, Task>? OpenLink { get; set; }

    /// <summary>The ribbon reads the licence again (the plan changes what it unlocks).</summary>
    public Func<Task>? Changed { get; set; }

    public YourPlan(ToastModel toast, Func<LicenceClient> client)
    {
        _toast = toast;
        _client = client;
        Computers = [];
        Members = [];
    }

    public bool HasDetails => _details is not null;

    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    /// <summary>Why the licence could not be read just now. Empty when it could.</summary>
    public string Problem
    {
        get => _problem;
        private set
        {
            if (Set(ref _problem, value))
            {
                Raise(nameof(HasProblem));
            }
        }
    }

    public bool HasProblem => _problem.Length > 0;

    private AccountPlan? Current =>
        _details?.Licence is { } licence ? _details.Plans.FirstOrDefault(plan => plan.Id == licence.Plan) : null;

    /// <summary>
    /// The team shown here is only one this account owns, of kind team, not ended, and with a
    /// member list; any other plan leaves the team section empty and Members null-safe.
    /// </summary>
    private AccountPlan? Team =>
        _details?.Plans.FirstOrDefault(plan => plan.IsOwner && plan.Kind == "team" && plan.Status != "ended" && plan.Members is not null);

    /// <summary>The plan name in words.</summary>
    public string PlanName => _details?.Licence is { } licence ? Plans.Name(licence.Kind) : "No licence";

    /// <summary>The plan as the words the pill shows.</summary>
    public string PlanPill
    {
        get
        {
            if (_details?.Licence is { Status: "past_due" })
            {
                return "Payment due";
            }

            if (_details?.Licence is { Kind: "trial" })
            {
                return "Free trial";
            }

            if (_details?.Licence is not null)
            {
                return "Active";
            }

            // No licence of its own: either waiting for a seat, or none at all.
            bool waiting = _details is not null && _details.Plans.Any(plan => plan is { IsMember: true, HasSeat: false, Status: "active" or "past_due" });
            return waiting ? "Waiting for a seat" : "None";
        }
    }

    /// <summary>Under the plan name: what the licence is paid up to.</summary>
    public string PlanLine
    {
        get
        {
            if (_details is null)
            {
                return string.Empty;
            }

            if (_details.Licence is { } licence)
            {
                if (licence.Kind == "trial")
                {
                    return "Your free trial runs until " + Plans.Day(licence.PaidThrough) + ".";
                }

                if (licence.Status == "past_due")
                {
                    return "The renewal payment didn’t go through. Update your card under Manage billing by " + Plans.Day(licence.PaidThrough) + " to keep using Quabelio.";
                }

                // Checked after trial and past due, so a team member whose licence lapsed still
                // sees the payment warning first.
                if (Current is { IsOwner: false, Kind: "team" })
                {
                    return "On your firm’s team licence, paid until " + Plans.Day(licence.PaidThrough) + ". Your firm manages it.";
                }

                if (Current is { Billing: true })
                {
                    return "Renews on " + Plans.Day(licence.PaidThrough) + ".";
                }

                return "Paid until " + Plans.Day(licence.PaidThrough) + ".";
            }

            if (_details.CanTrial)
            {
                return $"You can start your {_details.TrialDays}-day free trial. No card needed.";
            }

            // Relies on the exact pill text; changing the words in PlanPill changes this branch
            // too.
            if (PlanPill == "Waiting for a seat")
            {
                return "You’re on your firm’s team, but all its seats are in use. Ask whoever manages it to add a seat.";
            }

            return "You don’t have a licence at the moment.";
        }
    }

    public bool IsTrial => _details?.Licence?.Kind == "trial";

    /// <summary>
    /// Falls back to 30 when the account is unknown or reports zero or fewer trial days, so
    /// DaysLeft and the bar always have a positive full length.
    /// </summary>
    public int TrialDays => _details is { TrialDays: > 0 } details ? details.TrialDays : 30;

    public int DaysLeft
    {
        get
        {
            if (_details?.Licence is not { } licence)
            {
                return 0;
            }

            // PaidThrough counts as a day still left, hence the +1: a licence paid through today
            // gives 1, through tomorrow gives 2. Past dates go negative and clamp to 0, and a long
            // paid plan is capped at the trial length so the bar never overflows.
            int days = licence.PaidThrough.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber + 1;
            return Math.Clamp(days, 0, TrialDays);
        }
    }

    /// <summary>The days left in words, for the trial's progress line.</summary>
    public string DaysLeftLine => Words.Plural(DaysLeft, "day") + " left";

    /// <summary>How much of the trial is already used, out of the full length (for the bar).</summary>
    public double TrialUsed => TrialDays - DaysLeft;

    public IReadOnlyList<PlanComputerRow> Computers { get; private set; }

    public string ComputersCount => _details is { } details ? $"{details.Computers.Count} of {details.ComputersAllowed} in use" : string.Empty;

    public bool IsTeamOwner => Team is not null;

    /// <summary>
    /// Members can outnumber seats after seats are cut, so the count is capped: 7 members on 5
    /// seats reads 5 of 5 seats.
    /// </summary>
    public string SeatsCount => Team is { } team ? $"{Math.Min(team.Members.Count, team.Seats)} of {Words.Plural(team.Seats, "seat")} in use" : string.Empty;

    public IReadOnlyList<MemberRow> Members { get; private set; }

    public bool CanAddPerson => Team is { } team && team.Members.Count < team.Seats;

    /// <summary>What the add-someone box says, typed by hand.</summary>
    public string NewPerson
    {
        get => _newPerson;
        set => Set(ref _newPerson, value ?? string.Empty);
    }

    /// <summary>Billing-page buttons follow whether the website can take a payment.</summary>
    public bool CanManageBilling => _details?.Billing ?? false;

    /// <summary>
    /// Buying is offered only with no licence or a trial, and only when no owned, billed plan is
    /// active or past due, so a lapsed payment sends the user to Manage billing rather than a
    /// second purchase.
    /// </summary>
    public bool CanBuy => _details is { CanBuy: true } && (_details.Licence is null || _details.Licence.Kind == "trial") &&
        !_details.Plans.Any(plan => plan is { IsOwner: true, Billing: true, Status: "active" or "past_due" });

    /// <summary>
    /// Reads the account (the plan, the computers and the team) over the network. Call it when the
    /// page is shown, after a check, or after anything the page did.
    /// </summary>
    public async Task LoadAsync(bool afterCheck = false)
    {
        LicenceAccount account = LicenceAccount.Load();

        // Signed out: no network call is made, and any earlier details and problem are cleared so
        // the page shows no stale plan.
        if (account is null || !account.SignedIn)
        {
            Show(null);
            Problem = string.Empty;
            return;
        }

        IsLoading = true;

        try
        {
            // Problem is cleared only after a successful read; a refusal or network failure keeps
            // the last details shown alongside the message.
            Show(await _client().AccountAsync());
            Problem = string.Empty;
        }
        catch (LicenceRefusal refusal) when (refusal.SignedOut)
        {
            // The sign-in is gone on this computer.
            Show(null);
            // After a check the caller is already rereading the licence, so the ribbon is told
            // only when this load was started from the page itself.
            if (!afterCheck && Changed is not null)
            {
                await Changed();
            }
        }
        catch (LicenceRefusal refusal)
        {
            Problem = refusal.Message;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Timeouts surface as TaskCanceledException, so they get the same unreachable message
            // as a failed request.
            Problem = "Cannot reach licensing-service.example just now, so your plan is not shown. Quabelio keeps working.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds both lists from the details and then raises every derived property, because they
    /// all read _details and change together. A property added above must be added to this list or
    /// the view will not update.
    /// </summary>
    private void Show(AccountDetails? details)
    {
        _details = details;
        string? mine = details?.Account.Email;

        Computers = details is null
            ? []
            : [..details.Computers.Select(computer =>
            {
                string detail = computer.Offline
                    ? "Licence file, made " + Plans.Day(computer.Added)
                    : computer.LastSeen is { } lastSeen
                        ? "Last checked " + Plans.Day(lastSeen) + (computer.Version is { Length: > 0 } version ? " · Quabelio " + version : string.Empty)
                        : "Added " + Plans.Day(computer.Added);
                // The current computer is flagged by id so the row can mark it; freeing it still
                // goes through the same question.
                return new PlanComputerRow(computer.Name, detail, computer.Id == details.ThisComputer,
                    new Act(async () => await FreeAsync(computer)));
            })];

        AccountPlan? team = Team;
        Members = team is null
            ? []
            : [..team.Members.Select(member => new MemberRow(
                member.Email,
                member.Waiting ? "Waiting for a seat" : "Added " + Plans.Day(member.Added),
                string.Equals(member.Email, mine, StringComparison.OrdinalIgnoreCase),
                new Act(async () => await RemoveAsync(team, member.Email))))];

        foreach (string name in new[]
        {
            nameof(HasDetails), nameof(PlanName), nameof(PlanPill), nameof(PlanLine), nameof(IsTrial), nameof(TrialDays), nameof(DaysLeft),
            nameof(DaysLeftLine), nameof(TrialUsed), nameof(Computers), nameof(ComputersCount), nameof(IsTeamOwner), nameof(SeatsCount), nameof(Members), nameof(CanAddPerson),
            nameof(CanManageBilling), nameof(CanBuy),
        })
        {
            Raise(name);
        }
    }

    /// <summary>Frees one of the plan's computers (a Yes or No question first).</summary>
    private async Task FreeAsync(AccountComputer computer)
    {
        // Without a dialog service the computer is freed with no question asked.
        if (Dialogs is not null && !await Dialogs.ConfirmAsync("Free " + computer.Name + "?", "Quabelio on that computer is signed out the next time it checks its licence, and its place is free for another. Files on it stay exactly where they are.", "Free it", false))
        {
            return;
        }

        if (await Try(() => _client().FreeComputerAsync(computer.Id)))
        {
            _toast.Show(computer.Name + " is freed. It is signed out of Quabelio the next time it checks its licence.", null, null, Tone.Ok, 6);
            await LoadAsync();
        }
    }

    /// <summary>Adds the person in the box to the team's seats, and tells them by email.</summary>
    public ICommand AddPerson => new Act(AddPersonAsync);

    public async Task AddPersonAsync()
    {
        // Blank or whitespace-only input, or no owned team, does nothing and leaves the box as
        // typed.
        string email = _newPerson.Trim();
        AccountPlan? team = Team;

        if (team is null || email.Length == 0)
        {
            return;
        }

        bool emailed = false;
        // The lambda captures whether the invitation email went out; it stays false when the call
        // throws, and then the toast is not shown.
        if (await Try(async () => emailed = await _client().AddPersonAsync(team.Id, email)))
        {
            NewPerson = string.Empty;
            _toast.Show(emailed ? "Added " + email + ". They have been emailed how to sign in." : "Added " + email + ". The email telling them could not be sent, so tell them to sign in to Quabelio with that address.", null, null, Tone.Ok, 8);
            await LoadAsync();
        }
    }

    /// <summary>Takes a person off the team, after a Yes or No.</summary>
    private async Task RemoveAsync(AccountPlan team, string email)
    {
        // Without a dialog service the person is removed with no question asked.
        if (Dialogs is not null && !await Dialogs.ConfirmAsync("Take " + email + " off the team?", "Their seat is free for someone else, and Quabelio on their computers is signed out the next time it checks its licence.", "Take them off", false))
        {
            return;
        }

        if (await Try(() => _client().RemovePersonAsync(team.Id, email)))
        {
            _toast.Show(email + " is off the team.", null, null, Tone.Ok, 6);
            await LoadAsync();
        }
    }

    /// <summary>Open the website's billing page.</summary>
    public ICommand ManageBilling => new Act(() => OpenWebsiteAsync(WebsitePage.Billing));
    public ICommand Buy => new Act(() => OpenWebsiteAsync(WebsitePage.Checkout));
    public ICommand OpenAccount => new Act(() => OpenWebsiteAsync(WebsitePage.Account));

    private async Task OpenWebsiteAsync(WebsitePage page)
    {
        string? link = null;

        if (OpenLink is not null && await Try(async () => link = await _client().WebsiteLinkAsync(page)) && link is not null)
        {
            await OpenLink(link);
            // Set only after the link really opened, so returning focus triggers a reread only
            // when the website may have changed something.
            _awayInBrowser = true;
        }
    }

    /// <summary>
    /// Called when the window regains focus (back from the browser). If the website was opened,
    /// the licence is read again so a change lands without reopening Quabelio.
    /// </summary>
    public async Task ReturnedFromBrowserAsync()
    {
        if (!_awayInBrowser)
        {
            return;
        }

        // Cleared before awaiting so repeated focus events during the reread do not start a second
        // one.
        _awayInBrowser = false;

        if (Changed is not null)
        {
            await Changed();
        }
    }

    /// <summary>
    /// Clears any old problem first, so a success leaves none behind. Refusals and network failures
    /// become Problem and false; other exceptions still propagate to the caller.
    /// </summary>
    private async Task<bool> Try(Func<Task> work)
    {
        Problem = string.Empty;
        try
        {
            await work();
            return true;
        }
        catch (LicenceRefusal refusal)
        {
            Problem = refusal.Message;
            return false;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            Problem = "Cannot reach licensing-service.example just now. Check the internet connection and try again.";
            return false;
        }
    }
}
