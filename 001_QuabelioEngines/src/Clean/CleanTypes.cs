namespace Quabelio.Engines.Clean;

/// <summary>What to strip from a Word or Excel file when it is made shareable.</summary>
public sealed record CleanOptions
{
    /// <summary>Accept every tracked change instead of keeping it visible.</summary>
    public bool AcceptChanges { get; init; } = true;

    /// <summary>Delete comments and the discussions anchored to them.</summary>
    public bool RemoveComments { get; init; } = true;

    /// <summary>Blank the author, last editor, company, manager and revision history.</summary>
    public bool RemoveAuthors { get; init; } = true;
}

/// <summary>What one file lost in cleaning.</summary>
public sealed record CleanResult
{
    /// <summary>The file as it was before cleaning.</summary>
    public required string SourcePath { get; init; }

    /// <summary>The cleaned copy, or null when the file could not be cleaned.</summary>
    public string? OutputPath { get; init; }

    /// <summary>Tracked changes that were in the file and have now been accepted.</summary>
    public int ChangesAccepted { get; init; }

    /// <summary>Comments and their replies that were removed.</summary>
    public int CommentsRemoved { get; init; }

    /// <summary>Document properties that held something identifying and were emptied.</summary>
    public IReadOnlyList<string> PropertiesRemoved { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What a reader of the cleaned file must be told that cleaning makes them
    /// unable to know: a field or a macro that may hold a person's name, a
    /// revision a hash of the original will no longer match.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Parts of the file the cleaner could not rewrite.</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>Why the cleaned copy could not be produced; nothing was written.</summary>
    public string? Problem { get; init; }

    /// <summary>The original file was never opened for writing.</summary>
    public bool SourceUnchanged { get; init; } = true;

    /// <summary>The cleaned copy was written with no problem and no failed part.</summary>
    public bool Cleaned => Problem is null && OutputPath is not null && Failures.Count == 0;
}
