using Quabelio.Engines.Bates;
using Quabelio.Engines.Placeholders;
using System.Collections.Generic;

namespace Quabelio.Desktop.Placeholders;

/// <summary>
/// View state: the rows, the shared settings, the combined filename and the output folder.
/// </summary>
public sealed record PlaceholderState(IReadOnlyList<PlaceholderEntry> Entries,
                                      PlaceholderDefaults Settings,
                                      string CombinedName,
                                      string OutputFolder);

/// <summary>
/// The shared settings the placeholder rows default to. <c>IdStamp</c> is an optional
/// <see cref="StampSlot"/>; <c>null</c> means no stamp.
/// </summary>
public sealed record PlaceholderDefaults(
    bool Combine = false,
    bool Letter = false,
    string Organisation = "",
    string Confidentiality = "",
    StampSlot? IdStamp = null,
    bool CopyNatives = false,
    bool WriteList = true);
