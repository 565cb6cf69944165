namespace Quabelio.Engines.Workspace;

/// <summary>Which tool a job runs — and the only thing that tells a job's JSON plan apart from another's.</summary>
public enum JobTool
{
    /// <summary>What a job file written before the workspace had this field was.</summary>
    Excel,

    /// <summary>
    /// The value is the only thing that tells one saved job plan from another, so renaming or
    /// removing a member changes how existing plans are read.
    /// </summary>
    Email,

    /// <summary>
    /// Everything assembled into the one bundle — spreadsheets, emails, and the
    /// native media given their own pages ahead of it — together with the
    /// cross references between them. What the work actually hands over, so the
    /// window gathers a job toward this request by default, and
    /// <see cref="Excel"/>, <see cref="Email"/>, and <see cref="Link"/>
    /// otherwise.
    /// </summary>
    Bundle,

    /// <summary>
    /// A plan stamping Bates numbers and coversheets over a bundle — see
    /// <see cref="BatesRequest"/>. Read out of many bundle tabs: all of them,
    /// or a chosen few in the order the plan numbers them.
    /// </summary>
    Bates,

    /// <summary>Written references made live in an already-built bundle, when the test of where they point is wanted before issue.</summary>
    Link,

    /// <summary>An already-built pack reordered, re-rotated, and swapped for a text-free copy of itself — see <see cref="Quabelio.Engines.Pages.PagesRequest"/>.</summary>
    Pages,

    /// <summary>
    /// A check run over an already-built bundle.
    /// </summary>
    Check,

    /// <summary>Drafting messages and the media sheets that name a real source, promoted to the pages where the evidence is.</summary>
    Placeholders,

    /// <summary>
    /// Bookmarks written into an already-built bundle.
    /// </summary>
    Bookmarks,

    /// <summary>Printed images' words put on top of them from a finished bundle, every other page left exactly as it is to the byte.</summary>
    Searchable,

    /// <summary>A finished bundle or email rebuilt at a chosen paper and scale to read as small as the policy floor allows.</summary>
    Shrink,

    /// <summary>Cross references checked across a bundle.</summary>
    CrossRefs,

    /// <summary>Two trees of this case pressed against one another — through the workspace or the command line. The comparison's root is one of them, hashed once on this side of the boundary.</summary>
    Compare,

    /// <summary>
    /// Redaction of the patterns chosen in RedactPatterns.
    /// </summary>
    Redact,
}
