/*
 * Turns Outlook mail dropped on an Avalonia control into files on disk and passes their paths to a
 * callback. Attach registers DragOver and Drop handlers, and both check idle() and IsOutlookDrag
 * first. On drop, Names parses the descriptor. A single item whose name lacks .msg is written
 * straight from the FileContents bytes. Any other drop goes to SaveSelectedAsync, which asks the
 * running Outlook over COM to save each selected item, using Retry when a call is rejected. Paths
 * reach add on the UI thread, problems appear as toasts, and every drop gets its own timestamped
 * subfolder of OutlookItems.Folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Quabelio.Engines;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
namespace Quabelio.Desktop.Email;

/// Mail dragged straight out of Outlook. Outlook leaves no file to hand over: it writes a
/// FileGroupDescriptorW (a FILEDESCRIPTORW per item, only the names kept) with a FileContents in
/// the same order. Taking Contents as the requested file covers the single-item case; for
/// several, the selected items are saved as .msg from the running Outlook.
[SupportedOSPlatform("windows")]
internal static class OutlookDrop
{
    /// <summary>
    /// Both formats are read as raw bytes, and the null-forgiving operator assumes creation
    /// succeeds on Windows.
    /// </summary>
    private static readonly DataFormat<byte[]> Descriptor = DataFormat.CreateBytesPlatformFormat("FileGroupDescriptorW")!;
    private static readonly DataFormat<byte[]> Contents = DataFormat.CreateBytesPlatformFormat("FileContents")!;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object running);

    /// <summary>
    /// While idle returns false, no copy effect is offered and drops are ignored. The toast factory
    /// is only called when a notifier is needed.
    /// </summary>
    public static void Attach(Control owner, Func<bool> idle, Func<IReadOnlyList<string>, Task> add, Func<ToastModel> toast)
    {
        owner.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (idle() && IsOutlookDrag(e.DataTransfer))
            {
                // The effect is set only for qualifying drags, and other drags keep whatever
                // effect they already had.
                e.DragEffects = DragDropEffects.Copy;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        owner.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            try
            {
                // A missing or empty descriptor ends the drop without any message.
                if (!idle() || !IsOutlookDrag(e.DataTransfer) || Names(e.DataTransfer) is not { Count: > 0 } names)
                {
                    return;
                }
                // The invariant culture keeps the folder name's digits and separators independent
                // of locale. OutputFiles.Unique still picks distinct names inside it.
                string folder = Path.Combine(OutlookItems.Folder, DateTime.Now.ToString("yyyy-MM-dd HHmmss fff", System.Globalization.CultureInfo.InvariantCulture));
                // Only a lone non-.msg name is read from Contents. A single .msg name takes the
                // Outlook path, just like several items.
                if (names.Count == 1 && !names[0].EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
                {
                    // Missing or zero-length contents count as failure and lead to the warning
                    // toast.
                    if (e.DataTransfer.TryGetValue(Contents) is { Length: > 0 } bytes)
                    {
                        Directory.CreateDirectory(folder);
                        string saved = OutputFiles.Unique(folder, Safe(names[0]));
                        File.WriteAllBytes(saved, bytes);
                        // The task returned by add is handed to Failures.Forget with a label
                        // rather than awaited here.
                        Dispatcher.UIThread.Post(() => Failures.Forget(add([saved]), "Adding a file dragged from Outlook"));
                    }
                    else
                    {
                        toast().Show(names[0] + " could not be taken from Outlook. Save it from Outlook first, then add it.", tone: Tone.Warn, seconds: 6);
                    }
                    return;
                }
                // The dragged count is passed so the Outlook selection can be checked against it.
                // toast() runs inside the posted lambda.
                Dispatcher.UIThread.Post(() => Failures.Forget(SaveSelectedAsync(names.Count, folder, add, toast()), "Adding emails dragged from Outlook"));
            }
            catch (Exception ex)
            {
                // Synchronous failures in the handler go to Failures.Report instead of escaping
                // into the event dispatch.
                Failures.Report(ex);
            }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// A drag that also offers real files is not treated as an Outlook drag.
    /// </summary>
    private static bool IsOutlookDrag(IDataTransfer data) =>
        data.Contains(Descriptor) && (data.TryGetFiles()?.Length ?? 0) == 0;

    private static List<string> Names(IDataTransfer data)
    {
        var names = new List<string>();
        // At least the 4-byte item count must be present.
        if (data.TryGetValue(Descriptor) is not { Length: >= 4 } descriptor)
        {
            return names;
        }
        int count = BitConverter.ToInt32(descriptor, 0);
        // The loop stops at the stated count or when the next record would pass the buffer end.
        // For example, a count of 2 needs 4 + 2 × 592 = 1188 bytes.
        for (int index = 0; index < count && 4 + (index + 1) * size <= descriptor.Length; index++)
        {
            // The second item's name starts at 4 + 592 + 72 = 668, and its 520 bytes decode as
            // UTF-16.
            string decoded = Encoding.Unicode.GetString(descriptor, 4 + index * size + nameStart, nameBytes);
            // The name field has a fixed size, so text after the first NUL is padding.
            int cut = decoded.IndexOf('\0', StringComparison.Ordinal);
            names.Add(cut >= 0 ? decoded[..cut] : decoded);
        }
        return names;
    }

    /// <summary>
    /// SafeStem limits the stem to 120, and the original extension is appended unchanged.
    /// </summary>
    private static string Safe(string name) =>
        OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(name), 120) + Path.GetExtension(name);

    private static async Task SaveSelectedAsync(int dragged, string folder, Func<IReadOnlyList<string>, Task> add, ToastModel toast)
    {
        // Paths saved before a failure are kept, so they are still added after the warning.
        var saved = new List<string>();
        string? problem = null;
        try
        {
            // GetActiveObject only finds an Outlook that is already running, so no instance is
            // started here.
            if (Running("Outlook.Application") is not { } application)
            {
                problem = "Outlook could not be reached";
            }
            else
            {
                // The calls are late-bound through dynamic, and binder failures are caught below
                // as RuntimeBinderException.
                dynamic selection = ((dynamic)application).ActiveExplorer().Selection;
                int count = selection.Count;
                // For example, dragging 3 items with 2 selected gives "Outlook has 2 items
                // selected, not the 3 dragged", and nothing is saved.
                if (count != dragged)
                {
                    problem = $"Outlook has {count} item{(count == 1 ? string.Empty : "s")} selected, not the {dragged} dragged";
                }
                else
                {
                    Directory.CreateDirectory(folder);
                    // Outlook collections are indexed from 1.
                    for (int index = 1; index <= count; index++)
                    {
                        dynamic item = selection.Item(index);
                        string subject = (string)(item.Subject ?? string.Empty);
                        // An empty subject becomes "No subject". Unique keeps mails with the same
                        // subject from overwriting each other.
                        string path = OutputFiles.Unique(folder, OutputFiles.SafeStem(subject.Length > 0 ? subject : "No subject", 80) + ".msg");
                        // Each save is awaited, so items are saved one after another.
                        await Retry(() => item.SaveAs(path, 3));
                        saved.Add(path);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or IOException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only these exception kinds become a toast, and any other exception faults the
            // returned task.
            problem = "Outlook said: " + FileProblems.Describe(ex);
        }
        if (problem is not null)
        {
            // This warning appears even when some items were already saved.
            toast.Show("The emails could not be taken straight from Outlook (" + problem + "). Select just the emails to add and drag them again, or save them from Outlook as .msg files and add those.", tone: Tone.Warn, seconds: 12);
        }
        if (saved.Count > 0)
        {
            await add(saved);
        }
    }

    /// Saving right after the drop can land while Outlook finishes the drag.
    private static async Task Retry(Action call)
    {
        // There are at most ten attempts, with 200 ms between them (about 1.8 s of waiting) before
        // the tenth failure is rethrown.
        for (int attempt = 1; ; attempt++)
        {
            // Only this one HResult is retried, and any other COM error is thrown at once.
            try
            {
                call();
                return;
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x80010001) && attempt < 10)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>
    /// Both calls return 0 on success, and any failure gives null, which the caller reports as
    /// Outlook being unreachable.
    /// </summary>
    private static object? Running(string progId) =>
        CLSIDFromProgID(progId, out var id) == 0 && GetActiveObject(ref id, nint.Zero, out var running) == 0
            ? running
            : null;

    /// FILEDESCRIPTORW is 592 bytes with cFileName starting at byte 72.
    private const int size = 592;
    private const int nameStart = 72;
    /// <summary>
    /// 520 bytes hold 260 UTF-16 characters.
    /// </summary>
    private const int nameBytes = 520;
}
