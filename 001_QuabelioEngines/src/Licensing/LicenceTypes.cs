using System;
using System.Collections.Generic;
using Quabelio.Domain;

namespace Quabelio.Engines.Licensing;

/// <summary>One licence check's answer.</summary>
/// <param name="Outcome">What the check came to.</param>
/// <param name="Line">The line printed for this outcome.</param>
/// <param name="Status">The verified token's status, or null when no token was trusted this run.</param>
/// <param name="Account">The account's answer, or null when no account was asked.</param>
public sealed record CheckResult(
	CheckOutcome Outcome,
	string Line,
	LicenceStatus? Status = null,
	AccountAnswer? Account = null);

/// <summary>
/// One plan: its kind, the day it is paid up through, and how it stands.
/// </summary>
public sealed record PlanSummary(string Kind, DateOnly PaidThrough, string Status)
{
	/// <summary>What the purchaser calls the kind.</summary>
	public string Name => Plans.Name(Kind);
}

/// <summary>
/// One computer on the account list: its id, its friendly name, when the seat was taken,
/// when it was last seen, its version, and whether it is offline.
/// </summary>
public sealed record AccountComputer(string Id, string Name, DateOnly Added, DateOnly? LastSeen, string Version, bool Offline);

/// <summary>
/// An account's answer, sorted down to one of the five states, with the words spoken
/// for each computed here so every place prints the same sentence.
/// </summary>
public sealed record AccountAnswer(AccountState State, string Email)
{
	/// <summary>
	/// In the Licensed state, a null Plan prints a bare "You’re licensed." A Plan whose Kind is
	/// "trial" gets the trial sentence instead of its plan name.
	/// </summary>
	public PlanSummary? Plan { get; init; }

	/// <summary>Named in the waiting words only.</summary>
	public string? Owner { get; init; }

	/// <summary>What has ended: "trial" (or nothing) means the trial has ended; anything else the licence.</summary>
	public string? Ended { get; init; }

	/// <summary>
	/// This starts empty rather than null, so callers can count or loop over it without checking
	/// for null.
	/// </summary>
	public IReadOnlyList<AccountComputer> Computers { get; init; } = Array.Empty<AccountComputer>();
	/// <summary>
	/// This number appears directly in the computers-full sentence. With the default it reads
	/// "already on 2 computers".
	/// </summary>
	public int ComputersAllowed { get; init; } = 2;

	/// <summary>How many days a free trial lasts.</summary>
	public int TrialDays { get; init; } = 30;

	/// <summary>The licence the account brought down, or null when there is none.</summary>
	public LicenceStatus? Licence { get; init; }

	/// <summary>The sentence printed for this state.</summary>
	public string Line => State switch
	{
		AccountState.Licensed => Plan switch
		{
			{ Kind: "trial" } p => "You’re on the free trial, until " + Plans.Day(p.PaidThrough) + ".",
			{ } p => $"You’re licensed: {p.Name}, until {Plans.Day(p.PaidThrough)}.",
			null => "You’re licensed."
		},
		AccountState.CanTrial => $"Start your {TrialDays}-day free trial. No card needed.",
		AccountState.Waiting => "You’re on " + (Owner is { Length: > 0 } o ? o + "’s" : "your firm’s") + " team, waiting for a seat. Ask them to add a seat.",
		AccountState.Ended => Ended is null or "trial" ? "Your trial has ended." : "Your licence has ended.",
		_ => $"Quabelio is already on {ComputersAllowed} computers for you. Free one to use Quabelio on this computer."
	};
}

/// <summary>
/// Day formats with the invariant culture, so month names stay English whatever the machine's
/// culture, e.g. 2026-05-12 gives "12 May 2026". Name turns any unknown or new kind into a licence
/// for one person.
/// </summary>
public static class Plans
{
	/// <summary>A plan kind in plain words; anything unread names a licence for one person.</summary>
	public static string Name(string kind) => kind switch
	{
		"trial" => "Free trial",
		"team" => "Team licence",
		_ => "Licence for one person"
	};

	/// <summary>The day, written like 12 May 2026.</summary>
	public static string Day(DateOnly day) => day.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>One seat on a team: an email, when its seat was added, whether it waits.</summary>
public sealed record AccountMember(string Email, DateOnly Added, bool Waiting);
