using Avalonia;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One printable line of the contents list: an entry, or a folder over the entries
/// it covers. Indented by depth, so a tree reads as one.
/// </summary>
public sealed record TreeLine(string Text, int Depth, bool IsFolder)
{
    /// <summary>
    /// Each depth step indents by 18; depth 2 sits 36 in from the left.
    /// </summary>
    public Thickness Indent => new(Depth * 18, 0, 0, 0);
}
