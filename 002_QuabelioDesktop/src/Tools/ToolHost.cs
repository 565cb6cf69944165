using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using Quabelio.Engines;
using Quabelio.Desktop.Conversion;


namespace Quabelio.Desktop.Tools;

// INVARIANT — The platform services a tool's surface may touch, implemented
//   once. Not the product layer: it only picks files and folders and reports,
//   which is desktop presentation. A workflow is handed the host and never
//   opens a window of its own.
public sealed class ToolHost(Control owner, string title, params string[] patterns) : IConversionHost
{
    /// <summary>
    /// Looked up on each use, because a control has no top level until it is attached. Calling a
    /// picker earlier throws.
    /// </summary>
    private TopLevel Top => TopLevel.GetTopLevel(owner)
        ?? throw new InvalidOperationException("The tool is not in a window yet.");

    // What a drop may contain, by a surface that has no picker to filter it.
    public bool Accepts(string path) =>
        patterns.Any(pattern => path.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase)) ||
        (patterns.Contains("*.pdf", StringComparer.OrdinalIgnoreCase) && DocumentTypes.IsPdf(path));


    /// <summary>
    /// Uses the host's own title and patterns. Picked items with no local path, such as some
    /// sandboxed or remote ones, are silently dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var files = await Top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add " + title,
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(title) { Patterns = patterns }]
        });

        // Only local paths go on, because the workflows open files by path.
        return [.. files.Select(file => file.TryGetLocalPath()).OfType<string>()];
    }


    // One file or many, any kind: the checker's two intakes are not the same
    // filter, and the host must not fix either of them.
    public async Task<IReadOnlyList<string>> PickAsync(string what, string[] kinds, bool many)
    {
        var files = await Top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose " + what,
            AllowMultiple = many,
            FileTypeFilter = [new FilePickerFileType(what) { Patterns = kinds }]
        });

        return [.. files.Select(file => file.TryGetLocalPath()).OfType<string>()];
    }


    // A produced file goes where the person says, under the name the tool
    // suggests; nothing is ever written into the user's directory silently.
    public async Task<string?> SaveAsAsync(string title, string suggested, string what, string pattern)
    {
        var file = await Top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggested,
            DefaultExtension = pattern.TrimStart('*', '.'),
            FileTypeChoices = [new FilePickerFileType(what) { Patterns = [pattern] }]
        });

        return file?.TryGetLocalPath();
    }


    public Task<string?> PickFolderAsync() => PickFolderAsync("Save in");

    // The caller's own title, because the same picker is asking a different
    // question per workflow: a chooser in the checker, a save spot elsewhere.
    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await Top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });

        // A cancelled picker returns an empty list, which becomes null here.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }


    // Reveal a folder in the platform's own browser. Best effort on purpose: a
    // folder that no longer exists is simply not opened.
    public async Task OpenFolderAsync(string path)
    {
        if (Directory.Exists(path))
        {
            await Top.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
        }
    }


    // A dropped folder is opened with everything beneath it, in name order;
    // every file is judged alone. Files this tool cannot open are left out and
    // named afterwards in a notice, up to three of them and "and N more".
    public void AcceptDrops(Func<bool> idle, Func<IReadOnlyList<string>, Task> add)
    {
        // The copy cursor shows only while the tool is idle and the drag carries files, so a
        // running job refuses drops visually.
        owner.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects =
            idle() && e.DataTransfer.TryGetFiles() is { Length: > 0 }
                ? DragDropEffects.Copy : DragDropEffects.None);

        owner.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            try
            {
                if (e.DataTransfer.TryGetFiles() is not { } items)
                    return;

                var files = new List<string>();
                var skipped = new List<string>();

                foreach (var path in items.Select(item => item.TryGetLocalPath()).OfType<string>())
                {
                    if (Directory.Exists(path))
                    {
                        // Ordinal case-blind ordering keeps the file order the same across
                        // machines and locales.
                        foreach (var inside in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
                        {
                            (Accepts(inside) ? files : skipped).Add(inside);
                        }

                        continue;
                    }

                    (Accepts(path) ? files : skipped).Add(path);
                }

                // Dropping a folder puts its own housekeeping inside the
                // enumeration: an explorer settings file, a Windows thumbnail
                // cache, an open Office owner file. None of them is a document
                // someone could mistake for one, so left in, each would be named
                // in our own notice, announcing a removal the user never asked
                // to be shown. They leave the list nameless instead.
                skipped.RemoveAll(file =>
                    Path.GetFileName(file) is { } name &&
                    (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("~$", StringComparison.Ordinal)));

                // Accepted files are handed over before the notice, so the notice never delays or
                // blocks the add. An empty list is still passed.
                await add(files);

                // The notice is found by reflection on a "Toast" property of the data context. A
                // context without one means skipped files go unreported.
                if (skipped.Count > 0 &&
                    owner.DataContext?.GetType().GetProperty("Toast")?.GetValue(owner.DataContext) is ToastModel toast)
                {
                    // With seven skipped files, three names are shown, followed by "and 4 more".
                    var names = string.Join(", ", skipped.Take(3).Select(Path.GetFileName));
                    var more = skipped.Count > 3 ? $" and {skipped.Count - 3} more" : "";
                    toast.Show(skipped.Count == 1
                        ? "Left out 1 file this tool cannot open: " + names + "."
                        : $"Left out {skipped.Count} files this tool cannot open: {names}{more}.");
                }
            }
            catch (Exception failure)
            {
                // A throwing async void handler is rethrown on the
                // synchronization context and can end the process, so the
                // failure is reported here instead.
                Failures.Report(failure);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}
