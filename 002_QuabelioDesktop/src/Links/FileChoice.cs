using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Links;

/// <summary>
/// One of the files a number matches – shown alongside the others so the right one can
/// be chosen.
/// </summary>
public sealed class FileChoice
{
    private readonly Action did;

    public FileChoice(string path, string folder, bool isSelected, Action choose)
    {
        did = choose;
        Path = path;
        Name = Words.FileName(path);
        Folder = folder;
        IsSelected = isSelected;
    }

    public string Path { get; }
    public string Name { get; }
    public string Folder { get; }
    public bool IsSelected { get; }
    /// <summary>
    /// Each read builds a new command around the same action.
    /// </summary>
    public ICommand Choose => new Act(did);
}
