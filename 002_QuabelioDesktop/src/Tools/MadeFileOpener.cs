using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// Opens the files a tool wrote, so a result can be handed on without
/// going back through a save dialog.
/// </summary>
public static class MadeFileOpener
{
    /// <summary>
    /// Opens a result a tool wrote. Checked at the last moment, because the
    /// run is over by then and the file may have been removed since.
    /// </summary>
    public static Func<string, Task> For(Control owner)
        => async path =>
        {
            // Nothing happens when the file is gone or the control is no longer in a window.
            if (File.Exists(path) && TopLevel.GetTopLevel(owner) is { } top)
                await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        };
}
