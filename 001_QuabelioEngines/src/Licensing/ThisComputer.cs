using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Licensing;

/// <summary>
/// Which computer this is.
/// </summary>
/// <remarks>
/// A licence made for another computer does not open here, so this id has to stay put:
/// it is written once and then reused. No serial number, MAC address or other detail of
/// the machine is read.
/// </remarks>
public static class ThisComputer
{
    public static string Id
    {
        get
        {
            // Kept beside the licence in the same folder, so it is the same folder the stored
            // licence is read from.
            var path = Path.Combine(LocalStore.Folder("Licence"), "computer.id");
            try
            {
                if (File.Exists(path))
                {
                    var kept = File.ReadAllText(path).Trim();
                    // A file that is empty or cut short is not trusted as an id; a new one
                    // replaces it, and a licence bound to the old id then stops opening here.
                    if (kept is { Length: >= 16 })
                    {
                        return kept;
                    }
                }

                var fresh = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, fresh);
                return fresh;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // When the id cannot be kept, each run gets a different one, so a licence bound to
                // a computer never opens in that state; the D8 pads the process id to eight
                // digits.
                return "unsaved-" + Environment.ProcessId.ToString("D8");
            }
        }
    }

    /// <summary>A name for this computer when the user is offered one to tell them apart.</summary>
    public static string SuggestedName =>
        Environment.MachineName is { Length: > 0 } name ? name : "Windows computer";
}
