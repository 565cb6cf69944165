/*
 * Positional record of six counts, compared by value like any record.
 */
namespace Quabelio.Engines.Pages;

public sealed record PagesSummary(int Files, int Pages, int Turned, int Removed, int Blanks, int Documents);
