using System.Collections.Generic;

namespace Quabelio.Engines.Inspect;

/// <summary>
/// Two or more registered files that share a SHA-256. Exact byte twins — never inferred from names.
/// </summary>
public sealed record DuplicateSet(int Group, string Sha256, IReadOnlyList<string> Paths);
