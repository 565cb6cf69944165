namespace Quabelio.Engines.Bundle;

using System.Collections.Generic;
using System.Linq;
using Quabelio.Domain;

/// <summary>What preflight decided about one item. Carried per item so that a CHARGE can point a
/// coordinator at exactly the documents that need to go back through the portal, instead of leaving them to
/// hunt the listing down from a sentence that mentions none of them.</summary>
/// <param name="Kind">The disposition.</param>
/// <param name="Reason">Why, in one sentence, without a newline.</param>
public sealed record ItemDecision(DecisionKind Kind, string Reason);

/// <summary>One thing preflight wants a coordinator's eyes on. Deliberately different from
/// <see cref="DocumentFinding"/>: those are lines extracted out of the PDF itself, this is a
/// judgement about the whole submission.</summary>
/// <param name="Rule">Stable identifier, so a reviewer can tell why the gate fired.</param>
/// <param name="Severity">Shared with the rest of the system.</param>
/// <param name="Order">Which item it concerns, or null for a claim about the submission as a whole.</param>
/// <param name="Text">A coordinator reads this aloud at a hearing, unprepared.</param>
public sealed record PreflightFinding(string Rule, IssueSeverity Severity, int? Order, string Text)
{
	/// <summary>A finding about the submission as a whole.</summary>
	public PreflightFinding(string rule, IssueSeverity severity, string message) : this(rule, severity, null, message) { }
}

/// <summary>The result of checking an applied listing before anything is written: what the run will do,
/// where it will stop, and what a coordinator needs to be called about first.</summary>
public sealed record BundlePreflight(
	IReadOnlyList<PreflightFinding> Findings,
	int DocumentPages,
	int Included,
	int Placeholders,
	int Excluded)
{
	/// <summary>Items withdrawn before the run started — counted apart from exclusions, because a
	/// withdrawal is something the filer did and an exclusion is a decision we made.</summary>
	public int Withdrawn { get; init; }

	/// <summary>False when any finding is an error.</summary>
	public bool CanBuild => !Findings.Any(finding => finding.Severity >= IssueSeverity.Error);
}
