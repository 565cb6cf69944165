using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Pages;

/// <summary>A planned document, the source it came from, and whether it is a copy.</summary>
public sealed record SavedDocument(int Source, bool IsCopy, PlannedDocument Plan);
