/*
 * Immutable settings record set through object initializers; unset booleans stay false and Fit
 * keeps its default value.
 */
namespace Quabelio.Engines.Pages;

public sealed record PagesOptions
{
    public bool Combine { get; init; }

    public string CombinedName { get; init; } = "Combined";

    public PaperFit Fit { get; init; }

    public bool Enlarge { get; init; }

    public bool EvenPages { get; init; }

    public bool Flatten { get; init; }

    public bool RemoveMetadata { get; init; }
}
