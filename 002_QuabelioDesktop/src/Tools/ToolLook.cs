using Avalonia;
using Avalonia.Media;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// How each tool looks wherever it is shown: its name, its icon, and its colours (the jewel
/// that marks it, a light tint to sit on, and the ink drawn on that tint).
/// </summary>
public static class ToolLook
{
    // Name, icon key, then jewel, tint and ink, per tool.
    private static readonly Dictionary<JobTool, (string Name, string Icon, IBrush Jewel, IBrush Tint, IBrush Ink)> Looks = new()
    {
        [JobTool.Bundle] = Look("Bundle", "G.Book", "#4F6BED", "#E8EDFF", "#2F47B8"),
        [JobTool.Compare] = Look("Compare", "G.Compare", "#E0A21E", "#FFF3D6", "#8F6200"),
        [JobTool.CrossRefs] = Look("Cross-refs", "G.CrossRef", "#2B9FE0", "#E0F2FD", "#135F8F"),
        [JobTool.Check] = Look("Check", "G.Search", "#F07A3A", "#FFEBDF", "#B34A12"),
        [JobTool.Bates] = Look("Stamp", "G.Stamp", "#3B82F6", "#E3EEFF", "#1E5BBF"),
        [JobTool.Redact] = Look("Redact", "G.Redact", "#4B5563", "#ECEDF1", "#2E3440"),
        [JobTool.Placeholders] = Look("Placeholders", "G.Placeholder", "#E0528A", "#FDE6EF", "#A3295A"),
        [JobTool.Link] = Look("Link", "G.Link", "#14A3B8", "#DDF6F9", "#0B6E7D"),
        [JobTool.Email] = Look("Mail", "G.Mail", "#F2A33A", "#FFF1DC", "#97590A"),
        [JobTool.Excel] = Look("Sheets", "G.Table", "#21A366", "#DFF6EA", "#0F6B41"),
        [JobTool.Pages] = Look("Pages", "G.Pages", "#A05AD6", "#F3E8FC", "#6E2FA3"),
        [JobTool.Bookmarks] = Look("Bookmarks", "G.Bookmark", "#5C6F99", "#E8ECF5", "#36476B"),
        [JobTool.Searchable] = Look("Searchable", "G.Searchable", "#1FAE7A", "#DDF7EC", "#0C7350"),
        [JobTool.Shrink] = Look("Shrink", "G.Shrink", "#6C7BF0", "#E9EBFF", "#3E49B3"),
    };

    private static (string, string, IBrush, IBrush, IBrush) Look(string name, string icon, string jewel, string tint, string ink) =>
        (name, icon, Brush(jewel), Brush(tint), Brush(ink));

    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex)).ToImmutable();

    /// <summary>The tool's name, as its card and title bar say it.</summary>
    public static string Name(JobTool tool) => Looks[tool].Name;

    /// <summary>The key of the tool's icon among the application's resources.</summary>
    public static string IconKey(JobTool tool) => Looks[tool].Icon;

    /// <summary>The tool's icon; an empty shape when the resources do not hold it.</summary>
    public static Geometry Icon(JobTool tool) =>
        Application.Current?.TryGetResource(IconKey(tool), null, out var found) == true && found is Geometry icon
            ? icon
            : new StreamGeometry();

    /// <summary>The solid colour that marks the tool.</summary>
    public static IBrush Jewel(JobTool tool) => Looks[tool].Jewel;

    /// <summary>The light surface a badge of the tool sits on.</summary>
    public static IBrush Tint(JobTool tool) => Looks[tool].Tint;

    /// <summary>What is drawn on the tint.</summary>
    public static IBrush Ink(JobTool tool) => Looks[tool].Ink;
}
