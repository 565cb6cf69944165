namespace Quabelio.Engines.Excel;

/// <summary>Switches Excel's communication with the printer off for the duration of a
/// call, so nothing re-paginates behind a change that is already underway.</summary>
/// <remarks>
/// With communication on, every page-setup change is sent to the printer, which
/// re-paginates the workbook. Switching it off makes Excel take the geometry it is
/// given; it is switched on again on the way out.
/// </remarks>
internal static class PrintCommunication
{
    /// <summary>Runs <paramref name="change"/> with communication switched off.</summary>
    public static void Paused(dynamic application, Action change)
    {
        ArgumentNullException.ThrowIfNull(change);

        /// Only a host that answers for it may be switched. Its absence is not
        /// a reason to fail the conversion.
        var switched = TrySet(application, false);

        try
        {
            // The finally block switches communication back on even when the change throws, but
            // only if this call was the one that switched it off.
            change();
        }
        finally
        {
            if (switched)
            {
                TrySet(application, true);
            }
        }
    }

    /// <summary>Switches communication, swallowing a host that does not support it.</summary>
    private static bool TrySet(dynamic application, bool on)
    {
        try
        {
            // The dynamic binding resolves at run time, so a host without the property throws
            // here, not at compile time.
            application.PrintCommunication = on;
            return true;
        }
        catch
        {
            /// A binder error on a host without the property, or a COM error
            /// from one that has it but is busy. Returning rather than letting
            /// either through means no caller has to care which.
            return false;
        }
    }
}
