using System.Collections.Generic;

namespace Quabelio.Desktop.Pages;

/// <summary>
/// Everything the Pages section holds between visits.
/// </summary>
public sealed record PagesState(
    IReadOnlyList<string> Files,
    IReadOnlyList<SavedDocument> Documents,
    PagesDefaults Settings,
    string CombinedName,
    string OutputFolder,
    IReadOnlyList<int>? InsertedOnly = null,
    IReadOnlyList<string>? Fingerprints = null);
