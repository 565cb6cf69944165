using Avalonia.Media;
using System.IO;


namespace Quabelio.Desktop.Tools;

// INVARIANT — A file row shows a tile naming its kind, so a list of nine PDFs
//   does not look like nine plain boxes. Tints, not one purple for everything:
//   the colour is a second cue, never the only one (NFR-027).
public sealed record FileBadge(string Label, IBrush Background, IBrush Foreground)
{
    // Immutable brushes are freely shareable, so one instance serves every row
    // of that colour. For lives on the UI thread (binding conversion); the lock
    // just keeps that true if that ever changes.
    private static readonly Dictionary<string, FileBadge> Cache = new Dictionary<string, FileBadge>();


    /// <summary>
    /// Distinct kinds get distinct tints, and every unlisted kind shares one grey pair. A path with
    /// no extension gets a dash. Any other extension shows up to four letters in capitals, so
    /// ".json" becomes "JSON" and ".xhtml" falls back to "FILE".
    /// </summary>
    public static FileBadge For(string path)
    {

        var (text, back, fore) = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf"                      => ("PDF", "#FDECEF", "#C8364E"),

            ".doc"  or ".docx" or ".docm" or ".rtf" or ".odt" or ".txt"
                                        or ".html" or ".htm"
                                        => ("DOC", "#E8F0FE", "#2B63D9"),

            ".xls"  or ".xlsx" or ".xlsm" or ".xlsb" or ".csv"
                                        => ("XLS", "#E3F5EC", "#13804F"),

            ".png"  or ".jpg"  or ".jpeg" or ".tif" or ".tiff" or ".bmp" or ".gif"
                                        => ("IMG", "#F1EBFE", "#7A45D0"),

            ".eml"                      => ("EML", "#FFF3DF", "#AD6800"),

            ".msg"                      => ("MSG", "#FFF3DF", "#AD6800"),

            ""                          => ("—", "#EEF0F5", "#667085"),

            var other                   =>
                other.TrimStart('.').ToUpperInvariant() is { Length: <= 4 } extension
                    ? (extension, "#EEF0F5", "#667085")
                    : ("FILE", "#EEF0F5", "#667085")
        };

        // The cache is keyed by label alone. This holds only while each label maps to one colour
        // pair, as in the switch above. ".eml" and ".msg" share colours but keep separate entries.
        lock (Cache)
        {
            if (!Cache.TryGetValue(text, out var badge))
            {
                Cache[text] = badge = new FileBadge(text,
                    new SolidColorBrush(Color.Parse(back)).ToImmutable(),
                    new SolidColorBrush(Color.Parse(fore)).ToImmutable());
            }

            return badge;
        }
    }
}
