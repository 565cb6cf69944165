namespace Quabelio.Engines.Pages;

/// <summary>What <see cref="PdfUnlock.Unlock"/> gave: the unlocked copy, a wrong password, or why it failed.</summary>
public sealed record UnlockResult
{
    /// <summary>The unlocked copy; null when none was written.</summary>
    public string? Path { get; init; }

    /// <summary>True when the password given does not open the file.</summary>
    public bool WrongPassword { get; init; }

    /// <summary>Why the file could not be unlocked, other than a wrong password.</summary>
    public string? Problem { get; init; }

    /// <summary>What the copy lost on the way.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
