using System;
using System.IO;
using System.Runtime.Versioning;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines;
using Quabelio.Engines.Workspace;
namespace Quabelio.Desktop.Email;

/// Scratch folders for mail taken straight out of Outlook, which otherwise leaves no file.
public static class OutlookItems
{
    public static string Folder => Path.Combine(Scratch.Root, "From Outlook");

    /// <summary>
    /// Both sides are made full paths so relative or differently written paths compare alike; the
    /// match is case-insensitive and by prefix.
    /// </summary>
    public static bool IsFromOutlook(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase);
}
