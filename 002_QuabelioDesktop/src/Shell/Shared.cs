using System.Windows.Input;

namespace Quabelio.Desktop.Shell;

/// <summary>One computer on the plan, with the command that frees it.</summary>
public sealed record PlanComputerRow(string Name, string Detail, bool IsThis, ICommand Free)
{ public bool IsOther => !IsThis; }

/// <summary>One member of the team, with the command that removes them.</summary>
public sealed record MemberRow(string Email, string Detail, bool IsYou, ICommand Remove)
{
    /// <summary>
    /// You cannot remove yourself; only other members get the command shown.
    /// </summary>
    public bool CanRemove => !IsYou;

    /// <summary>
    /// Upper case, invariant of culture; an empty email shows a question mark.
    /// </summary>
    public string Initial => Email.Length > 0 ? char.ToUpperInvariant(Email[0]).ToString() : "?";
}
