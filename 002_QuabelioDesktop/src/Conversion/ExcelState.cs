/*
 * Groups the chosen files, page settings, per-sheet choices and output folder in one record.
 */
using System.Collections.Generic;

namespace Quabelio.Desktop.Conversion;

public sealed record ExcelState(
    IReadOnlyList<string> Files,
    ExcelSettingsRecord Settings,
    IReadOnlyList<SheetChoice> Sheets,
    string OutputFolder);
