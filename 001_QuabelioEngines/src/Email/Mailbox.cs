using System.Globalization;
using Quabelio.Engines.Workspace;
using MimeKit;

namespace Quabelio.Engines.Email;

/// <summary>The result of splitting a mailbox into separate emails.</summary>
/// <param name="Folder">Where the individual emails were written.</param>
/// <param name="Emails">The full path of each email, in the order they were read.</param>
/// <param name="Reused">True when an earlier split was looked up rather than done again.</param>
public sealed record MailboxSplit(string Folder, IReadOnlyList<string> Emails, bool Reused);

/// <summary>
/// Breaks a Unix mailbox — the usual way e-mail is passed around as one file a
/// gigabyte long — into ordinary .eml files.
///
/// Everything downstream here treats a message as a file, so a mailbox is
/// handled by doing this first, once, and then searching the files.
/// </summary>
public static class Mailbox
{
    /// <summary>True when the file looks like a mailbox rather than one letter.</summary>
    public static bool IsMailbox(string path) =>
        path.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Writes one .eml per message and returns their paths.
    ///
    /// Messages are read with MimeKit's mbox parser; a message that will not
    /// parse ends the run, and the ones already written are kept.
    /// </summary>
    public static IReadOnlyList<string> Split(string mboxPath, string folder,
        CancellationToken cancellationToken = default, IProgress<int>? progress = null)
    {
        var written = new List<string>();

        using var stream = File.OpenRead(mboxPath);
        var parser = new MimeParser(stream, MimeFormat.Mbox);

        while (!parser.IsEndOfStream)
        {
            // Checked before each message, so cancellation takes effect between messages as well
            // as inside a parse.
            cancellationToken.ThrowIfCancellationRequested();

            MimeMessage message;
            try
            {
                message = parser.ParseMessage(cancellationToken);
            }
            catch (FormatException)
            {
                // Parsing stops at the first malformed message; everything read before it is
                // returned, and everything after it is never reached.
                break;                      // a message that will not parse ends the run; the others survive
            }

            Directory.CreateDirectory(folder);

            var subject = string.IsNullOrWhiteSpace(message.Subject)
                ? "No subject" : message.Subject.Trim();

            // The number is the message's position among those written, padded to three digits, so
            // "001 Hello.eml" sorts before "002 ...". Past 999 the numbers grow to four digits and
            // stop sorting as text.
            var name = (written.Count + 1).ToString("000", CultureInfo.InvariantCulture)
                       + " " + OutputFiles.SafeStem(subject, 80) + ".eml";

            // Two messages can share a number-free stem only if their numbers match, yet Unique
            // still guards against files left in the folder by other means.
            var destination = OutputFiles.Unique(folder, name);
            message.WriteTo(destination, cancellationToken);
            written.Add(destination);
            progress?.Report(written.Count);
        }

        return written;
    }
    /// <summary>
    /// Breaks a mailbox, and keeps the result: asked again, the answer comes off
    /// disk rather than out of the file, which may be gigabytes long.
    ///
    /// What is kept is the list of paths, never their contents. A change of size
    /// or of date is a new file, and the old record is replaced.
    /// </summary>
    /// <param name="mboxPath">The mailbox, as it is on disk now.</param>
    /// <param name="cancellationToken">Stops the pass. A cancelled one keeps nothing.</param>
    /// <param name="progress">Reports the count of messages written so far.</param>
    public static MailboxSplit SplitBeside(string mboxPath,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mboxPath, nameof(mboxPath));
        // The full path is the key into the index, so relative and absolute forms of the same
        // mailbox find the same record.
        var mailbox = Path.GetFullPath(mboxPath);
        var info = new FileInfo(mailbox);

        var index = LocalStore.ReadJson<List<SplitRecord>>(IndexPath) ?? [];
        var record = index.FirstOrDefault(r =>
            string.Equals(r.Mailbox, mailbox, StringComparison.OrdinalIgnoreCase));

        // The record is reused only while the mailbox keeps the exact size and last-write time it
        // had when split, and every listed email still exists; an empty list never counts as a
        // hit.
        if (record is not null
            && record.Bytes == info.Length
            && record.Changed == info.LastWriteTimeUtc
            && Directory.Exists(record.Folder)
            && record.Emails.Count > 0
            && record.Emails.All(File.Exists))
            // Every email the record names must still be there: if the folder has
            // been cleared out, a reused result would point at files that are gone.
        {
            return new MailboxSplit(record.Folder, record.Emails, Reused: true);
        }

        var directory = Path.GetDirectoryName(mailbox) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(mailbox);

        // A fresh result goes beside the last one, and never over it: a crash in
        // the middle of this would otherwise leave the record naming a folder
        // that no longer holds the letters the numbers were taken from.
        var folder = Path.Combine(directory, stem + " (emails)");
        // The folder number starts at 2 and climbs until a name is free, so a plain file with the
        // same name is skipped as well as a folder.
        for (var clash = 2; Directory.Exists(folder) || File.Exists(folder); clash++)
            folder = Path.Combine(directory, $"{stem} (emails {clash.ToString(
                System.Globalization.CultureInfo.InvariantCulture)})");

        IReadOnlyList<string> emails;
        try
        {
            // Split creates the folder only once a message has parsed, so a mailbox with nothing
            // readable leaves no folder behind.
            emails = Split(mailbox, folder, cancellationToken, progress);
        }
        catch
        {
            // A half-written folder is not kept: the next run would read it back
            // and number the letters from a file that was cut off part-way.
            Scratch.TryDelete(folder);
            throw;
        }

        // An empty result is returned but never recorded.
        if (emails.Count > 0)
        {
            // Any earlier record for this mailbox is dropped first, so the index holds at most one
            // entry per full path, compared without regard to case.
            index.RemoveAll(r => string.Equals(r.Mailbox, mailbox, StringComparison.OrdinalIgnoreCase));
            index.Add(new SplitRecord(mailbox, info.Length, info.LastWriteTimeUtc, folder, emails));
            // A failure to save the index is swallowed: the split itself succeeded, and the only
            // loss is that the next call splits again.
            try { LocalStore.WriteJson(IndexPath, index); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new MailboxSplit(folder, emails, Reused: false);
    }
    /// <summary>Where the record of split mailboxes is kept.</summary>
    private static string IndexPath => Path.Combine(LocalStore.Folder("Mail"), "mailboxes.json");
    /// <summary>
    /// One mailbox's split: the size and the time of last change the mailbox had
    /// when it was split, and where the emails from that split were written.
    /// </summary>
    private sealed record SplitRecord(string Mailbox, long Bytes, DateTime Changed,
        string Folder, IReadOnlyList<string> Emails);
}
