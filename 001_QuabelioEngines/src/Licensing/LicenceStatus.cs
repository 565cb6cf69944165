namespace Quabelio.Engines.Licensing;

/// <summary>What a file reads as, before anything asks whether to use it.</summary>
public sealed record LicenceStatus(LicenceState State, LicenceDetails? Details, string Line);
