/*
 * Immutable records holding check inputs, output folder, and default size, page and CSV settings.
 */
using System.Collections.Generic;

namespace Quabelio.Desktop.Check
{
    public sealed record CheckDefaults(string SizeLimit = "", string PageLimit = "", bool Csv = false);

    public sealed record CheckState(IReadOnlyList<string> Inputs, CheckDefaults Settings, string OutputFolder);
}
