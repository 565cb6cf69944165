using System.Collections.Generic;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// What a tool has collected for one run: the files, the folder the results
/// go to, and the tool's own settings.
/// </summary>
public sealed record FileToolState<TSettings>(
    IReadOnlyList<string> Files,
    string OutputFolder,
    TSettings Settings);
