namespace Quabelio.Engines;

/// <summary>The kinds of file Quabelio takes, by extension.</summary>
public static class DocumentTypes
{
    public static IReadOnlyList<string> PdfExtensions { get; } = [".pdf"];
    public static IReadOnlyList<string> WordExtensions { get; } = [".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf", ".odt", ".txt", ".htm", ".html"];
    public static IReadOnlyList<string> ExcelExtensions { get; } = [".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", ".csv", ".ods"];
    public static IReadOnlyList<string> PowerPointExtensions { get; } = [".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".odp"];
    public static IReadOnlyList<string> EmailExtensions { get; } = [".eml", ".msg", ".mbox"];
    public static IReadOnlyList<string> ImageExtensions { get; } = [".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif"];
    public static IReadOnlyList<string> MediaExtensions { get; } = [".mp3", ".wav", ".m4a", ".wma", ".mp4", ".mov", ".avi", ".wmv", ".mkv"];

    /// <summary>Every extension a bundle or page job takes.</summary>
    public static IReadOnlyList<string> AllExtensions { get; } =
        [.. PdfExtensions, .. WordExtensions, .. ExcelExtensions, .. PowerPointExtensions, .. EmailExtensions, .. ImageExtensions];

    /// <summary>Every extension a bundle or page job takes, as file-picker patterns ("*.pdf").</summary>
    public static IReadOnlyList<string> PickerPatterns { get; } = [.. AllExtensions.Select(extension => "*" + extension)];

    /// <summary>Whether the path ends in one of the extensions.</summary>
    public static bool Is(IEnumerable<string> extensions, string path) =>
        extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static bool IsPdf(string path) => Is(PdfExtensions, path);
}
