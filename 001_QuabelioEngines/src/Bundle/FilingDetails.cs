namespace Quabelio.Engines.Bundle;

/// <summary>
/// The 'on behalf of' block below the cause numbers. Every field is
/// empty by default; only the rows that have content are returned.
/// </summary>
public sealed record FilingDetails
{
    public string OnBehalfOf { get; init; } = string.Empty;
    public string PreparedBy { get; init; } = string.Empty;
    public string LawFirm { get; init; } = string.Empty;
    public string Telephone { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string AddressForService { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;

    /// <summary>The rows that have content, in a fixed order, with trimmed values.</summary>
    public IReadOnlyList<(string Label, string Value)> Rows()
    {
        var rows = new List<(string Label, string Value)>();
        // Rows keep this array order, whatever order the properties were set in. A whitespace-only
        // value counts as empty and is dropped. Kept values are returned trimmed, so "  Smith "
        // becomes "Smith".
        rows.AddRange(new (string Label, string Value)[]
            {
                ("Filed on behalf of", OnBehalfOf),
                ("Prepared by", PreparedBy),
                ("Law firm", LawFirm),
                ("Tel", Telephone),
                ("Email", Email),
                ("Address for service", AddressForService),
                ("Ref", Reference),
            }
            .Where(row => row.Value.Trim().Length > 0)
            .Select(row => (row.Label, row.Value.Trim())));
        return rows;
    }

    /// <summary>
    /// This rebuilds and filters every row on each read, so it is true exactly when Rows() would
    /// return nothing, including when every field is only whitespace.
    /// </summary>
    public bool IsEmpty => Rows().Count == 0;
}
