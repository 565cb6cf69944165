namespace Quabelio.Engines.Bundle;

/// <summary>An attachment as the cache keeps it: its number, its name, where its pages start, how many there are, its outcome and its SHA-256.</summary>
public sealed record CachedAttachment(string Number, string Name, int FirstPage, int Pages, string Outcome, string Sha256);

/// <summary>A conversion kept in the cache: the PDF it made, its notes and its attachments.</summary>
public sealed record CachedConversion(string PdfPath, IReadOnlyList<string> Notes, IReadOnlyList<CachedAttachment> Attachments)
{
}
