/*
 * Turns a saved email, .eml or Outlook .msg, into an HTML page plus a folder of extracted files,
 * or only summarises its header and the size of its attachments. Both public entry points start
 * with Load, which checks the file size and parses it, and then CheckReadable. Body and RoleOf
 * then sort each body part into the body text, an inline picture, a meeting invitation or an
 * attachment. Read saves the pictures and attachments and unpacks winmail.dat packages, while a
 * running decoded-byte total passed by ref enforces the size limit and a shared name set keeps
 * saved file names distinct. The header block, the invitations and the body are then composed into
 * email.htm and returned with a list of issues.
 */
using System.Text;
using MimeKit;
using MimeKit.IO;
using MimeKit.Tnef;
using Quabelio.Domain;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Email;

/// <summary>
/// Reads an .eml or .msg file: sets down its header, its text and its pictures as an HTML page,
/// and saves its attachments beside it, each told whether it can be converted.
/// </summary>
public static class EmailReader
{
    /// <summary>
    /// Runs once, before the first member of the class is used, so every parse below already has
    /// the extra code pages available.
    /// </summary>
    static EmailReader()
    {
        // Older email often uses code pages such as windows-1252, which .NET does not ship without this.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Both lists are read from DocumentTypes on each access, so Classify follows whatever that
    /// class holds.
    /// </summary>
    private static IReadOnlyList<string> SpreadsheetExtensions => DocumentTypes.ExcelExtensions;
    private static IReadOnlyList<string> ImageExtensions => DocumentTypes.ImageExtensions;

    /// <summary>Reads an .eml file in full: its body, its pictures and every attachment.</summary>
    public static EmailExtraction Read(string emlPath, string workingFolder, EmailLimits? limits = null, bool fullHeaders = false)
    {
        ArgumentNullException.ThrowIfNull(emlPath);
        // With no limits given, the defaults of EmailLimits apply to the size check, the decoded
        // total and the attachment count.
        limits ??= new EmailLimits();

        MimeMessage message = Load(emlPath, limits);
        // The file name alone is passed for use in messages, and the full path is kept as the
        // source recorded in the result.
        return Read(message, Path.GetFileName(emlPath), emlPath, workingFolder, limits, fullHeaders);
    }

    /// <summary>
    /// Reads only the message's header and counts its attachments, measuring their decoded size
    /// without saving anything.
    /// </summary>
    public static EmailSummary Summarise(string emlPath, EmailLimits? limits = null)
    {
        // Reads the same file the same way as Read, but decodes attachments only into a counting
        // stream, so nothing is written to disk.
        ArgumentNullException.ThrowIfNull(emlPath);
        limits ??= new EmailLimits();

        MimeMessage message = Load(emlPath, limits);
        CheckReadable(message, Path.GetFileName(emlPath));

        // Both values are built up in the steps below.
        int withDocument;
        long decoded;
        (TextPart? bodyHtml, TextPart? bodyText, HashSet<string> referenced) = Body(message);
        // Roles come from the same RoleOf call that Read uses, so what counts as an attachment
        // here matches what Read would save.
        List<(MimeEntity Part, PartRole Role)> parts = message.BodyParts
            .Select(part => (part, RoleOf(part, message, bodyHtml, bodyText, referenced, out _)))
            .ToList();
        // Only the Attachment role is counted, so body parts, inline pictures and invitations are
        // left out.
        withDocument = parts.Count(entry => entry.Role == PartRole.Attachment);
        decoded = 0;
        // Forwarded messages are MessagePart rather than MimePart, so OfType leaves them out of
        // this measurement.
        foreach (MimePart attached in parts
            .Where(entry => entry.Role is PartRole.InlinePicture or PartRole.Attachment)
            .Select(entry => entry.Part).OfType<MimePart>())
        {
            decoded += Measure(attached);
            TnefPart? package = Packaging(attached);
            if (package is not null)
            {
                // The files inside a winmail.dat count toward the decoded total too. If the
                // package cannot be opened, only its inner sizes are lost and the summary still
                // completes.
                try { decoded += package.ExtractAttachments().OfType<MimePart>().Sum(Measure); }
                catch (Exception exception) when (exception is TnefException or InvalidOperationException or FormatException or IOException or ArgumentException) { }
            }
            // The limit is checked after each part, so an oversized message fails as soon as the
            // running total passes it, without measuring the rest.
            if (decoded > limits.MaximumDecodedBytes)
                throw TooLarge(Path.GetFileName(emlPath), limits);
        }

        return new EmailSummary(
            message.Subject ?? string.Empty,
            People(message.From),
            People(message.To),
            People(message.Cc),
            message.Headers.Contains(HeaderId.Date) ? message.Date : null,
            Math.Min(withDocument, limits.MaximumAttachments));
    }

    private static MimeMessage Load(string emlPath, EmailLimits limits)
    {
        // Every error below names only the file, never its folder.
        string name = Path.GetFileName(emlPath);
        FileInfo info = new(emlPath);
        if (!info.Exists)
            throw new EmailUnreadableException("EML-SOURCE-MISSING", $"'{name}' no longer exists.");
        // The size is checked on the raw file before any parsing. Integer division truncates the
        // MB figures, so a 31,000,000-byte file against a 30 MB limit is reported as 29 MB.
        if (info.Length > limits.MaximumMessageBytes)
            throw new EmailUnreadableException("EML-TOO-LARGE",
                $"'{name}' is {info.Length / 1048576} MB, larger than the {limits.MaximumMessageBytes / 1048576} MB this tool reads in one go.",
                "Save its attachments separately and convert them directly.");

        // The extension alone decides the format, compared without regard to case. Anything that
        // is not .msg is parsed as MIME.
        if (emlPath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
        {
            // The Outlook file is read whole into memory and converted to a MimeMessage, so both
            // formats share everything after this point.
            try { return OutlookMessage.ToMime(File.ReadAllBytes(emlPath), limits); }
            catch (Exception exception) when (exception is InvalidDataException or FormatException or ArgumentException or IndexOutOfRangeException)
            {
                throw new EmailUnreadableException("MSG-MALFORMED", $"'{name}' could not be read as an Outlook message: {exception.Message}",
                    "Open it in Outlook and save it again, or save it as .eml.");
            }
        }

        try
        {
            using FileStream stream = File.OpenRead(emlPath);
            // Only FormatException is turned into an EmailUnreadableException here. Other
            // exceptions from opening or parsing pass to the caller unchanged.
            return MimeMessage.Load(stream);
        }
        catch (FormatException exception)
        {
            throw new EmailUnreadableException("EML-MALFORMED", $"'{name}' is not a readable email: {exception.Message}",
                "Check the file really is an .eml saved from an email program.");
        }
    }

    private static void CheckReadable(MimeMessage message, string name)
    {
        // A message with no body is rejected before anything is saved or counted.
        if (message.Body is null)
            throw new EmailUnreadableException("EML-NO-BODY", $"'{name}' has no content at all.");
        // Only a top-level body that is a single S/MIME encrypted part is caught. A signed or
        // multipart message passes through.
        if (message.Body is MimePart { ContentType: { } type }
            && (type.MimeType.Equals("application/pkcs7-mime", StringComparison.OrdinalIgnoreCase)
                || type.MimeType.Equals("application/x-pkcs7-mime", StringComparison.OrdinalIgnoreCase)))
            throw new EmailUnreadableException("EML-ENCRYPTED",
                $"'{name}' is encrypted (S/MIME). It cannot be read without the recipient's private key, which this tool never asks for.",
                "Ask the recipient for a decrypted copy, or a PDF printed from their email program.");
    }

    private static (TextPart? Html, TextPart? Text, HashSet<string> Referenced) Body(MimeMessage message)
    {
        // BodyParts is copied to a list so it is enumerated once for both searches.
        List<MimeEntity> parts = [.. message.BodyParts];
        // The cid: references are collected from MimeKit's chosen HTML body, which RoleOf later
        // uses to tell inline pictures from attachments.
        string? html = message.HtmlBody;
        return (
            parts.OfType<TextPart>().FirstOrDefault(part => !part.IsAttachment && part.IsHtml),
            parts.OfType<TextPart>().FirstOrDefault(part => !part.IsAttachment && part.IsPlain),
            html is not null ? ReferencedContentIds(html) : []);
    }

    private static PartRole RoleOf(MimeEntity part, MimeMessage message, TextPart? bodyHtml,
        TextPart? bodyText, HashSet<string> referenced, out IReadOnlyList<MeetingDetails> invited)
    {
        // Assigned first because an out parameter must be set on every return path. It is
        // non-empty only for Invitation.
        invited = [];
        // Because && binds tighter than ||, the HTML part is always the body. The plain part is
        // the body only when there is no HTML part or both sit in one multipart/alternative.
        // Otherwise the plain text is treated as an attachment.
        if (ReferenceEquals(part, bodyHtml) || ReferenceEquals(part, bodyText)
            && (bodyHtml is null || IsAlternativeTo(message, bodyText, bodyHtml)))
            return PartRole.Body;

        // An inline picture the HTML body points to, shown in the page rather than listed as an attachment.
        if (part is MimePart picture && part.ContentId is { Length: > 0 } identifier
            && referenced.Contains(identifier.Trim('<', '>'))
            && picture.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase))
            return PartRole.InlinePicture;

        // A meeting invitation, kept as a page of what it says instead of an attached file.
        if (part is TextPart calendar && !part.IsAttachment && calendar.ContentType.MimeType
            .Equals("text/calendar", StringComparison.OrdinalIgnoreCase)
            && EmailCalendar.Read(calendar.Text ?? string.Empty) is { Count: > 0 } meetings)
        {
            // The parsed meetings are handed back so Read does not parse the calendar text a
            // second time.
            invited = meetings;
            return PartRole.Invitation;
        }

        // Anything not claimed above, including parts marked as attachments and unreadable
        // calendars, is treated as an attachment.
        return PartRole.Attachment;
    }

    private static EmailExtraction Read(MimeMessage message, string name, string sourcePath, string workingFolder,
        EmailLimits limits, bool fullHeaders)
    {
        // Collects warnings and errors that do not stop the read. Fatal problems are thrown as
        // EmailUnreadableException.
        List<SerialisableIssue> issues = [];
        // Checked again here because Read can be reached without Summarise.
        CheckReadable(message, name);

        Directory.CreateDirectory(workingFolder);
        string attachmentFolder = Path.Combine(workingFolder, "attachments");
        // Attachments go into their own subfolder, while inline pictures and email.htm sit in the
        // working folder itself.
        Directory.CreateDirectory(attachmentFolder);

        // One set for every saved name, compared without regard to case, so a picture and an
        // attachment never share a name even though they live in different folders.
        HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
        string? rawHtml = message.HtmlBody;
        (TextPart? bodyHtml, TextPart? bodyText, HashSet<string> referenced) = Body(message);
        // Maps each content id, without angle brackets, to the saved picture's file name, so
        // EmailHtml.Compose can point cid: links at the saved files.
        Dictionary<string, string> picturesByContentId = new(StringComparer.OrdinalIgnoreCase);
        List<EmailAttachment> attachments = [];
        List<MeetingDetails> invitations = [];
        // Only the first winmail.dat package is kept, and it is used further down as a body source
        // when the message has no body of its own.
        TnefPart? package = null; // Outlook's winmail.dat, which carries the real body
        // A running total of decoded bytes across pictures, attachments and the files unpacked
        // from packages. Save throws once it passes the limit.
        long decoded = 0;

        foreach (MimeEntity part in message.BodyParts)
        {
            // Each part's role is decided with the same referenced content ids that Summarise
            // uses.
            PartRole role = RoleOf(part, message, bodyHtml, bodyText, referenced, out IReadOnlyList<MeetingDetails> invited);
            if (role == PartRole.Body) continue;

            // An inline picture lives in the page forever, so it is saved, not listed.
            if (role == PartRole.InlinePicture)
            {
                if (part is MimePart { ContentId: { } picturesId }
                    && part is MimePart picture)
                {
                    // A picture with no file name is named from its media type, for example
                    // inline-picture.png. SafeStem is given 120, and UniqueName then adds " (2)"
                    // and so on if the name is taken.
                    string picturesName = UniqueName(OutputFiles.SafeStem(
                        picture.FileName ?? "inline-picture" + ExtensionFor(picture), 120), usedNames);
                    string picturesPath = Path.Combine(workingFolder, picturesName);
                    decoded += Save(picture, picturesPath, limits, decoded, name);
                    // The key is stored without angle brackets to match the form
                    // ReferencedContentIds stores.
                    picturesByContentId[picturesId.Trim('<', '>')] = picturesName;
                    continue;
                }
            }

            // A meeting invitation becomes a page of what it says, read from `invitations` below.
            if (role == PartRole.Invitation)
            {
                // Invitations are not saved as files. Their meetings are shown as blocks under the
                // header.
                invitations.AddRange(invited);
                continue;
            }

            // The check comes before saving, so exactly MaximumAttachments are saved and one issue
            // is recorded for the rest.
            if (attachments.Count >= limits.MaximumAttachments)
            {
                issues.Add(new SerialisableIssue("EML-TOO-MANY-ATTACHMENTS", IssueSeverity.Error,
                    $"'{name}' has more than {limits.MaximumAttachments} attachments. The rest were not extracted.",
                    "Save the attachments from the email program and convert them directly."));
                break;
            }

            // Numbers start at 1 and count only attachments, not pictures or invitations.
            EmailAttachment attachment = SaveAttachment(part, number: attachments.Count + 1, workingFolder,
                folder: attachmentFolder, usedNames, limits, ref decoded, name, issues);

            // Outlook sends its formatting in a file called winmail.dat, which can carry the real
            // body and the calendar invitation; the files inside it are unpacked here.
            if (Packaging(part) is { } tnef)
            {
                // Unpack replaces the saved entry with a copy that either lists the files inside
                // or is marked Unsupported when the package would not open.
                attachment = Unpack(tnef, attachment, workingFolder, attachmentFolder, usedNames, limits, ref decoded, name, issues);
                // Only a package that opened is kept as a body source.
                if (attachment.Kind == AttachmentKind.Package)
                    package ??= tnef;
            }

            attachments.Add(attachment);
        }

        // The header lists every saved attachment by its original name, followed by one block per
        // invitation found.
        string headerBlock = EmailHtml.HeaderBlock(
            from: People(message.From),
            sent: message.Headers.Contains(HeaderId.Date) ? message.Date : null,
            to: People(message.To),
            cc: People(message.Cc),
            bcc: People(message.Bcc),
            subject: message.Subject ?? string.Empty,
            [.. attachments.Select(a => a.OriginalName)])
            + string.Concat(invitations.Select(EmailCalendar.Block));

        // The raw internet headers are added only on request. Otherwise an empty string leaves
        // them off the page.
        string internetHeaders = fullHeaders
            ? EmailHtml.InternetHeaders(message.Headers.Select(field => (field.Field, field.Value)))
            : string.Empty;

        // Compose fills these in. They stay 0 on the plain-text path.
        int blocked = 0, kept = 0;
        string? text = message.TextBody;
        // A message that is nothing but winmail.dat: the body is inside it.
        if (rawHtml is null && text is null && package is not null && Inner(package) is { } inside)
        {
            rawHtml = inside.HtmlBody;
            text = inside.TextBody;
        }
        string page;
        // HTML is preferred over plain text whenever both exist.
        if (rawHtml is not null)
        {
            page = EmailHtml.Compose(rawHtml, headerBlock, picturesByContentId,
                out blocked, out kept, internetHeaders);
        }
        else
        {
            // A missing text body is only a warning. The page is still written with the header
            // alone, as the message says.
            if (text is null)
                issues.Add(new SerialisableIssue("EML-NO-TEXT", IssueSeverity.Warning,
                    $"'{name}' has no text body, only its header{(attachments.Count > 0 ? " and attachments" : string.Empty)}. The page shows the header alone."));
            // An empty string stands in for a missing text body, so ComposePlain is always given
            // text.
            page = EmailHtml.ComposePlain(text ?? string.Empty, headerBlock, internetHeaders);
        }

        // Remote pictures and styles are reported only when Compose actually blocked at least one.
        if (blocked > 0)
            issues.Add(new SerialisableIssue("EML-REMOTE-CONTENT-BLOCKED", IssueSeverity.Information,
                $"'{name}' asked to load {blocked} picture(s) or style(s) from the internet. They were not loaded, so opening it could not tell the sender it had been read. Their place on the page is marked."));

        string htmlPath = Path.Combine(workingFolder, "email.htm");
        // Written with a byte order mark, so a viewer that checks for one reads the page as UTF-8.
        File.WriteAllText(htmlPath, page, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        // SenderName takes the first From mailbox's trimmed display name, falls back to its
        // address when the name is blank, and is empty when there is no From.
        return new EmailExtraction
        {
            SourcePath = sourcePath,
            From = People(message.From),
            To = People(message.To),
            Cc = People(message.Cc),
            Bcc = People(message.Bcc),
            Sent = message.Headers.Contains(HeaderId.Date) ? message.Date : null,
            Subject = message.Subject ?? string.Empty,
            SenderName = message.From.Mailboxes.FirstOrDefault() is { } sender
                ? (string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : sender.Name.Trim())
                : string.Empty,
            Meetings = invitations.Count,
            RenderedHtmlPath = htmlPath,
            Attachments = attachments,
            InlineImages = picturesByContentId.Count,
            RemoteImagesBlocked = blocked,
            Issues = issues,
        };
    }

    private static EmailAttachment SaveAttachment(MimeEntity part, int number, string workingFolder,
        string folder, HashSet<string> usedNames, EmailLimits limits, ref long decoded,
        string emailName, List<SerialisableIssue> issues)
    {
        // A forwarded message carried inside another, which MIME calls message/rfc822.
        string fileName;
        // The name and media type are chosen per kind of part, then a safe, unique file name on
        // disk is built from them.
        string mediaType;
        // A forwarded message takes its disposition file name, then its subject plus .eml, then a
        // fixed name when the subject is blank.
        if (part is MessagePart inside)
        {
            string? subject = inside.Message?.Subject;
            fileName = inside.ContentDisposition?.FileName
                ?? (string.IsNullOrWhiteSpace(subject) ? "attached email.eml" : subject + ".eml");
            mediaType = "message/rfc822";
        }
        else if (part is MimePart named)
        {
            // An unnamed part gets a number and an extension from its media type, for example
            // "attachment 3.pdf". Because ?? binds looser than +, the whole concatenation is the
            // fallback.
            fileName = named.FileName ?? "attachment " + number + ExtensionFor(named);
            mediaType = named.ContentType.MimeType;
        }
        else
        {
            // Any other entity, such as a multipart, gets a bare numbered name with no extension.
            fileName = "attachment " + number;
            mediaType = part.ContentType.MimeType;
        }

        string extension = Path.GetExtension(fileName);
        // Forces .eml even when the given name carries another extension or none, so Classify and
        // a later Read treat the file as mail.
        if (mediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".eml", StringComparison.OrdinalIgnoreCase))
            extension = ".eml"; // so the next read opens it as mail
        // Only the stem passes through SafeStem, and the extension is added back after it.
        string onDisk = UniqueName(OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(fileName),
            120) + extension, usedNames);
        string path = Path.Combine(folder, onDisk);

        // A forwarded message is written out whole, headers included, rather than decoded as a
        // single part.
        if (part is MessagePart { Message: { } forwarded })
        {
            using (FileStream stream = File.Create(path))
                forwarded.WriteTo(stream);
        }
        else if (part is MimePart mimePart)
        {
            // Save throws once this file pushes the running total past the limit, deleting the
            // file first.
            decoded += Save(mimePart, path, limits, decoded, emailName);
        }
        else
        {
            // An entity with no content of its own is written as an empty file, which Classify
            // then reports as empty.
            File.WriteAllBytes(path, []);
        }

        // The size is read from disk, so it is the decoded size for a MimePart and the full
        // serialised size for a forwarded message.
        long bytes = new FileInfo(path).Length;
        (AttachmentKind kind, string? because) = Classify(extension, mediaType, bytes);
        string? rendered = null;
        // A calendar is classified as convertible first and downgraded to Unsupported if it holds
        // no meetings or cannot be read.
        if (kind == AttachmentKind.Calendar)
        {
            (rendered, string? notReadable) = Calendar(path, fileName, workingFolder);
            if (rendered is null)
            { kind = AttachmentKind.Unsupported; because = notReadable; }
        }

        // A winmail.dat gets no warning here, because Unpack either lists its contents or records
        // its own EML-TNEF issue.
        if (kind == AttachmentKind.Unsupported && Packaging(part) is null)
            issues.Add(new SerialisableIssue("EML-ATTACHMENT-NOT-CONVERTED", IssueSeverity.Warning,
                $"'{fileName}' in '{emailName}' was kept but not converted: {because}",
                "It is saved beside the PDF, and listed in the manifest."));

        // The hash is taken from the saved file, so it covers the decoded bytes.
        return new EmailAttachment
        {
            Number = number,
            OriginalName = fileName,
            SavedPath = path,
            MediaType = mediaType,
            Bytes = bytes,
            Sha256 = FileHash.Sha256(path),
            Kind = kind,
            UnsupportedBecause = because,
            RenderedPath = rendered,
        };
    }

    /// <summary>
    /// Reads a .ics meeting invitation and writes what it says as an HTML page of its own.
    /// </summary>
    private static (string? HtmlPath, string? NotReadableBecause) Calendar(string path, string original, string workingFolder)
    {
        // Read fails only through the two caught exception types. Any other exception passes to
        // the caller.
        IReadOnlyList<MeetingDetails> meetings;
        try { meetings = EmailCalendar.Read(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException or DecoderFallbackException)
        { return (null, "the calendar file could not be read (" + exception.Message + ")."); }

        // A calendar with no events gives a reason instead of a page, and SaveAttachment turns
        // that into Unsupported.
        if (meetings.Count == 0)
            return (null, "it is a calendar file with no meeting or appointment in it.");

        string folder = Path.Combine(workingFolder, "calendar");
        Directory.CreateDirectory(folder);
        // The page is named from the first 12 hex characters of a new GUID rather than from the
        // attachment's own name.
        string htmlPath = Path.Combine(folder, Guid.NewGuid().ToString("N")[..12] + ".htm");
        File.WriteAllText(htmlPath, EmailCalendar.Page(meetings, original), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return (htmlPath, null);
    }

    private static EmailAttachment Unpack(TnefPart tnef, EmailAttachment saved, string workingFolder,
        string folder, HashSet<string> usedNames, EmailLimits limits, ref long decoded,
        string emailName, List<SerialisableIssue> issues)
    {
        // Filled only if the package opens. Every failure returns early with the saved entry
        // downgraded.
        List<MimeEntity> inside;
        try
        {
            // The saved file is checked to start the way a winmail.dat does before it is unpacked.
            if (!StartsLikeTnef(saved.SavedPath))
                throw new FormatException("it does not start the way a winmail.dat does");
            inside = [.. tnef.ExtractAttachments()];
        }
        catch (Exception exception) when (exception is TnefException or InvalidOperationException or FormatException or IOException or ArgumentException)
        {
            issues.Add(new SerialisableIssue("EML-TNEF", IssueSeverity.Warning,
                $"'{saved.OriginalName}' in '{emailName}' is Outlook’s winmail.dat packaging, and it could not be opened ({exception.Message}). It was kept but not unpacked.",
                "Ask for the email to be sent again in HTML or plain text, or saved as a PDF from Outlook."));
            // The saved file stays on disk, and the returned copy only changes its kind and
            // reason.
            return saved with { Kind = AttachmentKind.Unsupported, UnsupportedBecause = "it is Outlook’s winmail.dat packaging, and it could not be opened." };
        }

        // Files from the package are numbered from 1 again and saved in the same attachment
        // folder, using the shared name set and decoded total.
        List<EmailAttachment> unpacked = [];
        foreach (MimeEntity entry in inside)
        {
            // This cap applies to each package separately from the message's own attachment count.
            if (unpacked.Count >= limits.MaximumAttachments)
            {
                issues.Add(new SerialisableIssue("EML-TOO-MANY-ATTACHMENTS", IssueSeverity.Error,
                    $"'{saved.OriginalName}' in '{emailName}' holds more than {limits.MaximumAttachments} files. The rest were not extracted.",
                    "Save the attachments from Outlook and convert them directly."));
                break;
            }

            // Each inner file goes through SaveAttachment, so it is classified and warned about
            // like a top-level attachment.
            unpacked.Add(SaveAttachment(entry, number: unpacked.Count + 1, workingFolder, folder, usedNames,
                limits, ref decoded, emailName, issues));
        }

        // A successful unpack clears any reason Classify gave and lists the saved inner files.
        return saved with { Kind = AttachmentKind.Package, UnsupportedBecause = null, Inside = unpacked };
    }

    /// <summary>
    /// Outlook's winmail.dat packaging, whether MimeKit recognised it or the part only carries its name.
    /// </summary>
    private static TnefPart? Packaging(MimeEntity part)
        => part switch
        {
            TnefPart direct => direct,
            MimePart { FileName: { } name, Content: { } content }
                when name.Equals("winmail.dat", StringComparison.OrdinalIgnoreCase)
                    => new TnefPart { Content = content },
            _ => null,
        };

    /// <summary>
    /// Reads only the first four bytes of the saved copy on disk.
    /// </summary>
    private static bool StartsLikeTnef(string path)
    {
        // Opened for reading on its own, so the stream the message was read from is never moved.
        Span<byte> first = stackalloc byte[4];
        using FileStream stream = File.OpenRead(path);
        // A file shorter than four bytes fails the length test before its bytes are compared.
        return stream.Read(first) == 4 && first.SequenceEqual(new byte[] { 0x78, 0x9F, 0x3E, 0x22 });
    }

    /// <summary>
    /// Rebuilds a whole message from the package so its HTML or text body can be used. Returns null
    /// instead of throwing for the caught failure types.
    /// </summary>
    private static MimeMessage? Inner(TnefPart tnef)
    {
        try { return tnef.ConvertToMessage(); }
        catch (Exception exception) when (exception is TnefException or InvalidOperationException or FormatException or IOException or ArgumentException)
        { return null; }
    }

    /// <summary>Decides what an attachment can become once it is a file on disk.</summary>
    public static (AttachmentKind Kind, string? BecauseUnsupported) Classify(string extension, string mediaType, long bytes)
    {
        // An empty file is Unsupported whatever its extension or type, because the size test comes
        // first.
        if (bytes == 0)
            return (AttachmentKind.Unsupported, "it is empty.");

        // Extensions are lowercased before matching, so ".PDF" and ".pdf" both give Pdf. Media
        // types are compared without regard to case.
        extension = extension.ToLowerInvariant();
        // The order of the tests decides ties: a file that matches both PDF and a later test is
        // still classed as Pdf.
        if (extension == ".pdf" || mediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
            return (AttachmentKind.Pdf, null);
        if (extension is ".eml" or ".msg"
            || mediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/vnd.ms-outlook", StringComparison.OrdinalIgnoreCase))
            return (AttachmentKind.Email, null);
        if (SpreadsheetExtensions.Contains(extension))
            return (AttachmentKind.Spreadsheet, null);
        if (DocumentTypes.WordExtensions.Contains(extension))
            return (AttachmentKind.Document, null);
        if (DocumentTypes.PowerPointExtensions.Contains(extension))
            return (AttachmentKind.Presentation, null);
        if (extension == ".ics" || mediaType.Equals("text/calendar", StringComparison.OrdinalIgnoreCase))
            return (AttachmentKind.Calendar, null);
        if (ImageExtensions.Contains(extension))
            return (AttachmentKind.Image, null);

        // Every remaining case is Unsupported, and only the reason differs. A .txt file falls to
        // the default here, for example.
        return extension switch
        {
            ".zip" or ".rar" or ".7z" => (AttachmentKind.Unsupported, "it is an archive; extract it and add the files inside directly."),
            ".dat" when mediaType.Contains("tnef", StringComparison.OrdinalIgnoreCase) =>
                (AttachmentKind.Unsupported, "it is Outlook's winmail.dat packaging."),
            ".vcf" => (AttachmentKind.Unsupported, "it is a contact card, not a document."),
            ".mp3" or ".mp4" or ".wav" or ".mov" or ".m4a" or ".avi" =>
                (AttachmentKind.Unsupported, "it is audio or video, which has no pages."),
            _ => (AttachmentKind.Unsupported, "this tool has no way to make pages from a " +
                (extension.Length > 0 ? extension : mediaType) + " file."),
        };
    }

    /// <summary>
    /// Mailboxes are joined with "; ". A display name appears, followed by the address in angle
    /// brackets, only when it is not blank and differs from the address.
    /// </summary>
    private static string People(InternetAddressList list) => string.Join("; ",
        list.Mailboxes.Select(mailbox => string.IsNullOrWhiteSpace(mailbox.Name) || mailbox.Name == mailbox.Address
            ? mailbox.Address
            : mailbox.Name + " <" + mailbox.Address + ">"));

    // Referenced by message/alternative, the two are versions of the same text and
    // showing both would print the message twice over.
    private static bool IsAlternativeTo(MimeMessage message, TextPart plain, TextPart html)
    {
        // Searches every multipart/alternative in the tree, nested ones included, not only the top
        // level.
        foreach (MultipartAlternative alternative in Alternatives(message.Body))
        {
            // The descendants are copied to a list so the two Contains checks do not walk the tree
            // twice.
            List<MimeEntity> inside = [.. Descendants(alternative)];
            // Both parts must sit under the same alternative. A plain and an HTML part in
            // different alternatives do not count.
            if (inside.Contains(plain) && inside.Contains(html)) return true;
        }
        return false;
    }

    private static IEnumerable<MimeEntity> Descendants(MimeEntity entity)
    {
        // The entity itself is yielded first, then its children depth-first, so a part is found
        // whether it is the alternative or nested inside it.
        yield return entity;
        if (entity is Multipart multipart)
            foreach (MimeEntity child in multipart)
                foreach (MimeEntity nested in Descendants(child)) yield return nested;
    }

    private static IEnumerable<MultipartAlternative> Alternatives(MimeEntity entity)
    {
        // An alternative is yielded and then also searched, so alternatives nested inside it are
        // found too.
        if (entity is MultipartAlternative alternative) yield return alternative;
        if (entity is Multipart multipart)
            foreach (MimeEntity child in multipart)
                foreach (MultipartAlternative nested in Alternatives(child)) yield return nested;
    }

    // The content ids the HTML body points to with cid: links.
    private static HashSet<string> ReferencedContentIds(string html)
    {
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        // The search restarts just past each "cid:", so every occurrence is read in one pass
        // without looping on the same one.
        for (int at = 0; (at = html.IndexOf("cid:", at, StringComparison.OrdinalIgnoreCase)) >= 0;)
        {
            at += 4;
            int end = at;
            // An id ends at a space, a quote, ")" or ">", or at the end of the text. For
            // src="cid:logo%40x" the id runs to the closing quote.
            while (end < html.Length && html[end] is not (' ' or '"' or '\'' or ')' or '>'))
                end++;
            // Escapes are undone and angle brackets trimmed, so "logo%40x" is stored as "logo@x"
            // to match a Content-Id header.
            ids.Add(Uri.UnescapeDataString(html[at..end]).Trim('<', '>'));
        }
        return ids;
    }

    private static long Save(MimePart part, string path, EmailLimits limits, long decodedSoFar, string emailName)
    {
        // The whole part is decoded to disk before the limit is checked. A part with no content
        // leaves an empty file.
        using (FileStream stream = File.Create(path))
            part.Content?.DecodeTo(stream);
        long bytes = new FileInfo(path).Length;
        // For example, with 20 MB already decoded, a 15 MB part and a 30 MB limit, the file is
        // deleted and the read stops.
        if (decodedSoFar + bytes > limits.MaximumDecodedBytes)
        {
            File.Delete(path);
            throw TooLarge(emailName, limits);
        }
        // Returns only this part's size, and the caller adds it to its own total.
        return bytes;
    }

    // Counted without keeping the bytes: decoding to a measuring stream makes no file and
    // counts the same amount Save would write.
    private static long Measure(MimePart part)
    {
        using MeasuringStream counting = new();
        // Counts the same decoded bytes Save would write, so Summarise measures sizes the same way
        // Read does.
        part.Content?.DecodeTo(counting);
        return counting.Length;
    }

    /// <summary>
    /// The MB figure in the message is truncated by integer division, just like the one in Load.
    /// </summary>
    private static EmailUnreadableException TooLarge(string emailName, EmailLimits limits) =>
        new("EML-ATTACHMENTS-TOO-LARGE",
            $"The attachments in '{emailName}' add up to more than {limits.MaximumDecodedBytes / 1048576} MB.",
            "Save the attachments from the email program and convert them directly.");

    /// <summary>
    /// Used only when a part has no file name. Media types are lowercased first, and any type not
    /// listed gets .bin.
    /// </summary>
    private static string ExtensionFor(MimePart part) => part.ContentType.MimeType.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpg" or "image/jpeg" or "image/pjpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/tiff" => ".tif",
        "application/pdf" => ".pdf",
        "text/plain" => ".txt",
        "text/html" => ".htm",
        "text/calendar" => ".ics",
        _ => ".bin",
    };

    /// <summary>
    /// The extension is split off so the copy number goes before it.
    /// </summary>
    private static string UniqueName(string file, HashSet<string> used)
    {
        string stem = Path.GetFileNameWithoutExtension(file);
        string extension = Path.GetExtension(file);
        string candidate = file;
        // HashSet.Add both tests and reserves a name, so "report.pdf" taken twice gives "report
        // (2).pdf" and then "report (3).pdf". Matching ignores case.
        for (int copy = 2; !used.Add(candidate); copy++)
            candidate = $"{stem} ({copy}){extension}";
        return candidate;
    }

    /// <summary>
    /// The four roles a body part can play, as decided by RoleOf.
    /// </summary>
    private enum PartRole
    {
        Body = 0,
        InlinePicture = 1,
        Invitation = 2,
        Attachment = 3,
    }
}
