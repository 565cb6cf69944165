namespace Quabelio.Engines.Bundle;

/// <summary>
///     The change to a bundle between its two editions: what the later binder
///     gained, what it lost, what its text changed, and what kept its place —
///     every line carrying the identity of both editions changed, none quoted
///     or dated on the strength of someone's memory of the bundle.
///     <para>
///         The index adds an exhibit or changes one; it never rewrites either
///         edition, so the before/after account is the sharpest thing this
///         work product can show. It is also the record a court can be
///         handed: a bundle is rebuilt as positions resolve, and "what
///         changed" is read back, never reconstructed from a shared drive's
///         modification dates.
///     </para>
/// </summary>
public sealed record EditionComparison
{
    /// <summary>
    /// Rows defaults to an empty array, so an uncompared result still enumerates and counts as zero
    /// without a null check.
    /// </summary>
    public IReadOnlyList<EditionRow> Rows { get; init; } = Array.Empty<EditionRow>();

    /// <summary>
    ///     The cover sheet's own record of a renumbering — "the bundle was
    ///     renumbered [from n]", "renumbered (was n)", "renumbered from page
    ///     n" — one per page, so a shift by a page a document does not carry
    ///     can still be traced to the statement of it. The rows say WHICH
    ///     pages changed; this says WHY, when the editor wrote why. A
    ///     renumbering with nothing here was made silently, and saying so is
    ///     exactly as true as the renumbering itself.
    /// </summary>
    public IReadOnlyList<(string Before, string Now)> Pages { get; init; } =
        Array.Empty<(string, string)>();

    /// <summary>
    /// WorkbookPath, ReportPath and Warning are declared non-null but start as null through the
    /// null-forgiving operator; a reader cannot assume a value unless the builder set one.
    /// </summary>
    public string WorkbookPath { get; init; } = null!;
    /// <summary>
    /// ByPage is false unless set.
    /// </summary>
    public bool ByPage { get; init; }

    /// <summary>Where the comparison was written as documents, when it was.</summary>
    public string ReportPath { get; init; } = null!;

    /// <summary>
    ///     Why no comparison was made when none could be — an edition a
    ///     document's pages cannot be shown against — so a caller treats its
    ///     empty <see cref="Rows" /> as an inability, not a bundle identical
    ///     across editions.
    /// </summary>
    public string Warning { get; init; } = null!;

    /// <summary>
    /// Count walks every row on each call, so counting each change kind costs one pass per kind; a
    /// change kind with no rows gives zero.
    /// </summary>
    public int Count(EditionChange change) => Rows.Count(row => row.Change == change);
}
