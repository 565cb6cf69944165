using System.Collections.Immutable;

using Quabelio.Engines.Bates;

namespace Quabelio.Desktop.Bates;

// Holds the Bates page's chosen documents, numbering options, and output settings.
public sealed record BatesState(
    IReadOnlyList<BatesDocument> Documents,
    BatesOptions Options,
    string OutputFolder,
    string IdPrefix,
    string IdDigits,
    bool FolderChosen = true);
