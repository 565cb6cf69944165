/*
 * Two immutable records hold email options and the working state: the input file list, those
 * options, and an output folder.
 */
using System.Collections.Generic;

namespace Quabelio.Desktop.Email;

/// <summary>
/// Flags left out take their defaults: Combine, Placeholders and KeepCopies are on, and the rest
/// are off.
/// </summary>
public sealed record EmailDefaults(
    bool Combine = true,
    bool Placeholders = true,
    bool KeepCopies = true,
    bool Chronology = false,
    bool NameByDate = false,
    bool FullHeaders = false,
    bool SpreadsheetsAsTheyAre = false);

public sealed record EmailState(
    IReadOnlyList<string> Files,
    EmailDefaults Settings,
    string OutputFolder);
