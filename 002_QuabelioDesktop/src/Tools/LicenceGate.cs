using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Licensing;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// The licence check every new job passes before it starts. A job that is refused does not
/// start; its line is shown with a way to sign in, and the job is started again once a licence
/// is in place.
/// </summary>
public static class LicenceGate
{
    /// <summary>Opens sign-in, with the job to start again once a licence is in place; set by the shell.</summary>
    public static Action<Action>? SignIn { get; set; }

    /// <summary>
    /// Whether a new job may start now. When not, the reason is shown through the toast, with
    /// Sign in offered, and <paramref name="retry"/> is kept to run once signed in.
    /// </summary>
    public static bool Allows(ToastModel toast, Action retry)
    {
        if (LicenceRules.WhyNot(Licence.Current()) is not { } line)
        {
            return true;
        }
        // Read once, so a shell that clears it between the check and the click cannot make it null.
        var signIn = SignIn;
        toast.Show(line, signIn is null ? null : "Sign in", () => signIn?.Invoke(retry), Tone.Warn);
        return false;
    }

    /// <summary>A job started again by the gate that nobody awaits, its failure reported.</summary>
    public static void Failing(Task task) => task.Forget();
}
