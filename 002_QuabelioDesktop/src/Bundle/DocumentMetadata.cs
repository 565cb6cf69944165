using Quabelio.Desktop.Tools;
using Quabelio.Engines.Inspect;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// What a document says about itself: the title in its own properties (an email's subject), and
/// its date, or, read off its first page, the first line written there.
/// </summary>
public sealed record DocumentMetadata(string? Title, string? Date, bool OwnDetail)
{
    /// <summary>Whether there is anything to fill in from it.</summary>
    public bool HasDetail => Title is not null || Date is not null;

    /// <summary>The document's own properties; a title that only repeats the file's name is its own detail, not news.</summary>
    public static DocumentMetadata Read(string path)
    {
        var facts = Inventory.Inspect(path, Path.GetDirectoryName(path) ?? string.Empty);
        var title = (facts.Kind == FileKind.Email ? facts.Subject : facts.Title).Trim();
        var when = facts.Kind == FileKind.Email ? facts.Sent : facts.Created;
        return new(title.Length > 0 ? title : null, when is null ? null : Words.Short(when),
            string.Equals(title, Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first line of a page's words, as the document's description.</summary>
    public static DocumentMetadata FromContent(string text) =>
        text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) is { } first
            ? new(first.Length > 120 ? first[..120] : first, null, false)
            : new(null, null, false);
}

/// <summary>The words a PDF's pages hold, as text.</summary>
public static class TextLayer
{
    /// <summary>The first page's words; nothing for a file that is not a PDF or cannot be read.</summary>
    public static string FirstPage(string path)
    {
        if (!Engines.DocumentTypes.IsPdf(path)) return string.Empty;
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            return document.NumberOfPages > 0 ? string.Join("\n", UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(document.GetPage(1))) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            return string.Empty;
        }
    }
}

/// <summary>How far a read of the documents has got: done of the total, and what is being read.</summary>
public sealed record ImportProgress(int Total, string Line)
{
    public int Done { get; init; }
}
