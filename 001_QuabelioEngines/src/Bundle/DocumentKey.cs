namespace Quabelio.Engines.Bundle;

/// <summary>One document's identifying metadata: index, the full path its
/// hyperlink points at, document id, tab and title.</summary>
public sealed record DocumentKey(int Index, string SourcePath, string DocumentId, string Tab, string Title);
