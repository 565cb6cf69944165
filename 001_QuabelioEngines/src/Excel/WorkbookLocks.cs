namespace Quabelio.Engines.Excel;

/// <summary>
/// Recognises workbooks that the application cannot work with: ones encrypted
/// for opening, and ones whose only protection is the password to modify,
/// which it can still read but must not write.
/// </summary>
public static class WorkbookLocks
{
    /// <summary>
    /// These eight bytes open every OLE compound file; an encrypted workbook is stored in one
    /// instead of a zip package, so its first bytes give it away.
    /// </summary>
    private static ReadOnlySpan<byte> OleMagic =>
        [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Whether the file is encrypted rather than a spreadsheet: an encrypted
    /// workbook in one of the modern formats is an OLE container rather than
    /// a zip package.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        // Only the zip-based workbook formats are checked; any other extension is never reported
        // as encrypted.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm" or ".xlsb"))
            return false;
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[8];
            // A file shorter than eight bytes reads fewer bytes and is reported as not encrypted.
            return stream.Read(head) == 8 && head.SequenceEqual(OleMagic);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            // A file that cannot be opened or read is reported as not encrypted rather than
            // failing the caller.
            return false;
        }
    }

    /// <summary>
    /// Whether the workbook carries a password to modify. It can be read
    /// without it, but must not be saved over.
    /// </summary>
    public static bool HasPasswordToModify(string path)
    {
        // Binary workbooks are left out here because the check below reads workbook.xml, which
        // only these two formats carry.
        if (Path.GetExtension(path).ToLowerInvariant() is not (".xlsx" or ".xlsm"))
            return false;
        // An encrypted file is an OLE container, not a zip, so opening it as an archive would only
        // fail.
        if (IsEncrypted(path))
            return false;  // the container is the encryption itself
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(path);
            var entry = archive.GetEntry("xl/workbook.xml");
            if (entry == null)
                return false;
            using var reader = new StreamReader(entry.Open());
            var text = reader.ReadToEnd();

            // Workbooks that have never been protected carry no element at
            // all, so this check stays false for them.
            var fileSharing = text.IndexOf("<fileSharing",
                StringComparison.Ordinal);
            // The element is looked for as plain text rather than parsed, so a prefixed or
            // differently spelt tag is not found.
            if (fileSharing < 0)
                return false;
            var end = text.IndexOf('>', fileSharing);
            // Only the opening tag is searched for the password attributes; without a closing '>'
            // the rest of the text is used.
            var element = end > fileSharing
                ? text[fileSharing..end]
                : text[fileSharing..];
            // Either the legacy reservation password or a hashed one counts as a password to
            // modify.
            return element.Contains("reservationPassword",
                    StringComparison.Ordinal)
                || element.Contains("hashValue",
                    StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or UnauthorizedAccessException)
        {
            // A damaged package or one that cannot be read is treated as carrying no password to
            // modify.
            return false;
        }
    }
}
