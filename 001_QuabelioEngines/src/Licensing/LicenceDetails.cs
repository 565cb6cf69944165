namespace Quabelio.Engines.Licensing;

/// <summary>
/// What a licence file says it is. Every field is set by whoever issues the licence.
/// </summary>
public sealed record LicenceDetails
{
    /// <summary>
    /// Kind and Version take these defaults when the file leaves them out.
    /// </summary>
    public string Kind { get; init; } = "quabelio-licence";
    public int Version { get; init; } = 1;

    /// <summary>The licence's own number, to tell one issue of a customer's licence from another.</summary>
    public required string Id { get; init; }

    public required string LicensedTo { get; init; }
    /// <summary>
    /// A licence that does not give a seat count is for one seat.
    /// </summary>
    public int Seats { get; init; } = 1;
    public required DateOnly Issued { get; init; }
    public required DateOnly Expires { get; init; }

    /// <summary>Free text, and not proof a plan payment was done.</summary>
    public string? Plan { get; init; }

    public string? Email { get; init; }

    /// <summary>Optional.</summary>
    public string? Computer { get; init; }

    /// <summary>
    /// The end of the paid period, or null when there is none.
    /// </summary>
    public DateOnly? PaidThrough { get; init; }

    /// <summary>True when the paid period runs past the expiry date.</summary>
    public bool NeedsCheckIn => PaidThrough is { } paid && paid > Expires;
}
