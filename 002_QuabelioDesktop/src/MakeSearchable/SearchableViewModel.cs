/*
 * Wires the tool's commands to actions on the selected path: creating files and folders, renaming,
 * deleting, revealing in the OS, opening a terminal, copying the path and reloading. RebotFile
 * checks the selection and skips names containing "(searchable_". Otherwise it asks RebotEngine
 * for a searchable version, stores that path in OutputFile and copies the selected file into the
 * EN folder under the docs directory with a unique name. IsBusy and HasBeenSearchedAlready are set
 * around this work, and errors are logged and reported in a dialog.
 */
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.MakeSearchableEngine;
using Quabelio.Engines.FileSystemEngine;
using Quabelio.FileSystem;
using System.Text.Json.Serialization;
using TextCopy;
using MessageBox = Avalonia.Controls.MessageBox;
using MessageBoxButtons = Avalonia.Controls.MessageBoxButtons;
using MessageBoxIcon = Avalonia.Controls.MessageBoxIcon;
using ShellEngine = Quabelio.Engines.FileSystemEngine.ShellEngine;

namespace Quabelio.Desktop.MakeSearchable
{
    public class SearchableViewModel : Tool
    {
        /// <summary>
        /// Each command ignores its parameter. Actions that use SelectedPath read it when the
        /// command runs, not when the command is built.
        /// </summary>
        public SearchableViewModel()
        {
            RenameCmd = new SimpleCommand(_ => RenameNow());
            DeleteCmd = new SimpleCommand(_ => DeleteNow());
            RebotCmd = new SimpleCommand(_ => RebotFile());
            NewFileCmd = new SimpleCommand(_ => CreateNewFile());
            NewFolderCmd = new SimpleCommand(_ => CreateNewFolder());
            ExploreCmd = new SimpleCommand(_ => RevealInOS(SelectedPath));
            RefreshCmd = new SimpleCommand(_ => LoadSelected());
            CopyPathCmd = new SimpleCommand(_ => Clipboard.Copy(SelectedPath));
            OpenFileCmd = new SimpleCommand(_ =>
            {
            });
            OpenTerminalCmd = new SimpleCommand(_ => OpenTerminal());
        }

        /// <summary>
        /// Execute rebot on the selected file and, if successful, copy it
        /// to DocsDir/EN. Pops a dialog when it fails.
        /// </summary>
        private void RebotFile()
        {
            // An empty or missing selection only shows a warning, and no state flags change.
            if (string.IsNullOrWhiteSpace(SelectedPath) || !File.Exists(SelectedPath))
            {
                MessageBox.Show(
                    "No file selected or file does not exist.",
                    "Rebot Error",
                    MessageBoxButtons.Ok,
                    MessageBoxIcon.Warning);
                return;
            }
            string fileName = Path.GetFileNameWithoutExtension(SelectedPath);

            // This is cleared before the work and set true again in finally or in the
            // already-searchable branch, so it ends true on every path past this point.
            HasBeenSearchedAlready = false;

            // Only the file name without its extension is checked for the marker.
            if (!fileName.Contains("(searchable_"))
            {

                try
                {
                    IsBusy = true;

                    string tempFile = "";
                    SearchResult sr = new SearchResult();
                    sr = SearchEngine.GetFirstNonSearchableFile(ProjectRoot);
                    if (sr.FilePath is not null)
                        tempFile = sr.FilePath;
                    // origin keeps the selected path so that the destination name comes from the
                    // input file, not from the searchable output.
                    var origin = SelectedPath;
                    var newPath = RebotEngine.CreateSearchableVersion(SelectedPath);
                    
                    // A null result is turned into an exception so the catch block logs it and
                    // shows the failure dialog.
                    if (newPath == null)
                        throw new Exception("Error in creating searchable version.\nCheck Log."); ;
                    OutputFile = newPath;
                    bool _IsSearchable =(bool)CheckIfSearchable(newPath);
                    // Copy to DocsDir/EN
                     string docsDir =Path.Combine( Quabelio.Domain.IntuneConfig.DocsDir,"EN");
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(docsDir);

                    string baseName = Path.GetFileNameWithoutExtension(origin);
                    string ext = Path.GetExtension(origin);
                    string dest = Path.Combine(docsDir, baseName + ext);

                    // For example, if "Report.pdf" exists, the loop tries "Report (1).pdf", then
                    // "Report (2).pdf", until it finds a free name.
                    int n = 1;
                    while (File.Exists(dest))
                    {
                        dest = Path.Combine(docsDir, $"{baseName} ({n}){ext}");
                        n++;
                    }

                    // This copies the selected file, not newPath. DocsFile and DatoryPath then
                    // both point at the copy.
                    File.Copy(SelectedPath, dest);
                    DocsFile = dest; DatoryPath = dest;
                    
                }
                catch (Exception ex)
                {
                    // Any exception from the block ends up here, and only its message is logged.
                    Logger.Log($"[Rebot] Unexpected error processing '{SelectedPath}': {ex.Message}");
                    MessageBox.Show(
                        $"Processed file was NOT produced as expected.\nSee the log file for details..",
                        "Done - Failure",
                        MessageBoxButtons.Ok,
                        MessageBoxIcon.Warning);
                }
                finally{
                    // This runs after success or failure, so IsBusy never stays true after a run.
                    IsBusy = false;
                HasBeenSearchedAlready = true;
                }
            }
            else
            {
                MessageBox.Show("Selected file is already searchable!",
                        "Searchable Fie Check",
                        MessageBoxButtons.Ok,
                        MessageBoxIcon.Information);
                HasBeenSearchedAlready = true;

                IsBusy = false;
            }
        }
        

        // -------- File/Folder creation + actions
        private void CreateNewFolder() => FileSystemOps.CreateNewFolder(SelectedPath);
        private void CreateNewFile() => CreateNewFileInteractive();
        private void RenameNow() => FileSystemOps.Rename(SelectedPath);
        private void DeleteNow() => FileSystemOps.Delete(SelectedPath);
        /// <summary>
        /// An empty or whitespace path is ignored, and a failed reveal is logged instead of thrown.
        /// </summary>
        private static void RevealInOS(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { ShellEngine.Reveal(path); }
            catch (Exception ex) { Logger.Log($"Reveal failed:{ex.Message}"); }

        }
        /// <summary>
        /// Nothing happens when SelectedPath is null, but an empty string is still passed on.
        /// </summary>
        private void OpenTerminal() { if (SelectedPath != null) TerminalLauncher.OpenSafe(SelectedPath); }
    }
    }
