namespace Quabelio.Engines.Inspect;

/// <summary>Optional safety guards applied while inspecting. <c>null</c> means no limit is
/// enforced.</summary>
public sealed record InspectOptions
{
    /// <summary>Maximum megabytes to open/read when inspecting. Null = no guard.</summary>
    public double? SizeLimitMegabytes { get; init; }

    /// <summary>Maximum pages a PDF check may count. Null = no count guard.</summary>
    public int? PageLimit { get; init; }
}
