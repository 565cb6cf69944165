namespace Quabelio.Desktop.Shell
{
    /// <summary>Which screen a launch opens on.</summary>
    public enum StartScreen { Home, WhereILeftOff }

    /// <summary>Whether the side panel sizes itself or is held in one form.</summary>
    public enum SidebarMode { Automatic, Wide, Narrow }

    /// <summary>
    /// The reason the sign-in screen is up, which decides what it says and what it waits for.
    /// </summary>
    public enum SignInReason
    {
        /// <summary>
        /// No account has been set up yet, so there is no earlier sign-in to go back to.
        /// </summary>
        FirstLaunch,
        /// <summary>Asked for on the way into a job.</summary>
        JobRefused,
        /// <summary>Raised from Settings.</summary>
        Settings,
    }

    /// <summary>Which of the sign-in screen's steps it is showing.</summary>
    public enum SignInStep
    {
        /// <summary>
        /// Several steps stand for outcomes rather than input, so the screen may show one without
        /// waiting on the user.
        /// </summary>
        Email, Code, Checking, Trial, Licensed, Waiting, Ended, Full, Offline, Browser
    }
}
