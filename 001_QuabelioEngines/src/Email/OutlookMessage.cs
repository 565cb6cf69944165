/*
 * Converts an Outlook .msg compound file into a MimeKit message, walking the root storage and any
 * attached messages inside it. ToMime opens the container, reads the named-property map once and
 * passes it, with a shared Budget, to Convert. Convert reads each storage's property streams and
 * fixed-property table into a Properties bag through Read. From those it sets the sender,
 * recipients, date, body, attachments and any calendar part, then copies leftover transport
 * headers. Attached messages re-enter Convert one level deeper, so the attachment count, byte
 * total and depth limits hold across the whole tree.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using MimeKit;

namespace Quabelio.Engines.Email;

/// <summary>
/// Reads a Microsoft Outlook .msg (a compound-file container of MAPI properties) and converts it into a MIME message.
/// </summary>
internal static class OutlookMessage
{
    /// <summary>
    /// Running totals shared by every Convert call for one file, so the limits in EmailLimits apply
    /// to the whole message tree and not to each nested message separately.
    /// </summary>
    private sealed class Budget(EmailLimits limits)
    {
        private int _attachments;
        private long _bytes;

        /// <summary>
        /// The root is depth 0, so the limit is one more than the nesting allowed: with
        /// MaximumNesting 2 this gives 3, and Convert accepts depths 0 to 3 and throws at depth 4.
        /// </summary>
        public int MaximumDepth => limits.MaximumNesting + 1;

        public void Attachment()
        {
            if (++_attachments > limits.MaximumAttachments)
                throw new InvalidDataException(
                    $"it has more than {limits.MaximumAttachments} attachments, more than this tool opens from one email.");
        }

        /// <summary>
        /// The running total only grows. The check fires on the call that pushes it over the limit,
        /// after the size has already been added.
        /// </summary>
        public void Bytes(long size)
        {
            _bytes += size;
            if (_bytes > limits.MaximumDecodedBytes)
                throw new InvalidDataException(
                    $"its contents come to more than {limits.MaximumDecodedBytes / 1_048_576} MB, more than this tool unpacks from one email.");
        }
    }

    // The MAPI properties this reader extracts.
    private const int Subject = 0x0037;                      // PR_SUBJECT
    private const int SenderName = 0x0C1A;                   // PR_SENDER_NAME
    private const int SenderAddress = 0x0C1F;                // PR_SENDER_EMAIL_ADDRESS
    private const int SenderAddressType = 0x0C1E;            // PR_SENDER_ADDRTYPE
    private const int SenderSmtp = 0x5D01;                   // PR_SENDER_SMTP_ADDRESS
    private const int SentRepresentingName = 0x0042;         // PR_SENT_REPRESENTING_NAME
    private const int SentRepresentingSmtp = 0x5D02;         // PR_SENT_REPRESENTING_SMTP_ADDRESS
    private const int TransportHeaders = 0x007D;             // PR_TRANSPORT_MESSAGE_HEADERS (internet headers)
    private const int Body = 0x1000;                         // PR_BODY (plain text)
    private const int RtfCompressed = 0x1009;                // PR_RTF_COMPRESSED
    private const int Html = 0x1013;                         // PR_HTML
    private const int ClientSubmitTime = 0x0039;             // PR_CLIENT_SUBMIT_TIME
    private const int DeliveryTime = 0x0E06;                 // PR_MESSAGE_DELIVERY_TIME
    private const int InternetCodepage = 0x3FDE;             // PR_INTERNET_CPID
    private const int MessageCodepage = 0x3FFD;              // PR_MESSAGE_CODEPAGE

    // Recipient and attachment properties.
    private const int DisplayName = 0x3001;                  // PR_DISPLAY_NAME
    private const int EmailAddress = 0x3003;                 // PR_EMAIL_ADDRESS
    private const int AddressType = 0x3002;                  // PR_ADDRTYPE
    private const int SmtpAddress = 0x39FE;                  // PR_SMTP_ADDRESS
    private const int RecipientType = 0x0C15;                // PR_RECIPIENT_TYPE
    private const int AttachData = 0x3701;                   // PR_ATTACH_DATA_BIN
    private const int AttachFilename = 0x3704;               // PR_ATTACH_FILENAME
    private const int AttachMethod = 0x3705;                 // PR_ATTACH_METHOD
    private const int AttachLongFilename = 0x3707;           // PR_ATTACH_LONG_FILENAME
    private const int AttachMimeTag = 0x370E;                // PR_ATTACH_MIME_TAG
    private const int AttachContentId = 0x3712;              // PR_ATTACH_CONTENT_ID
    private const int AttachHidden = 0x7FFE;                 // PR_ATTACHMENT_HIDDEN

    // The message and appointment properties an invitation is built from.
    private const int MessageClass = 0x001A;                 // PR_MESSAGE_CLASS
    private const int InternetMessageId = 0x1035;            // PR_INTERNET_MESSAGE_ID
    private const int StartDate = 0x0060;                    // PR_START_DATE
    private const int EndDate = 0x0061;                      // PR_END_DATE
    private static readonly Guid AppointmentProperties = new("00062002-0000-0000-C000-000000000046");
    private const int LocationLid = 0x8208;                  // PidLidLocation

    /// <summary>
    /// Registers the code-page encodings so that Encoding.GetEncoding can resolve Windows code
    /// pages such as 1252, which Decode and Properties.Text depend on.
    /// </summary>
    static OutlookMessage()
        => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Builds the named-property map from the root once; embedded messages reuse it rather than
    /// reading it again.
    /// </summary>
    public static MimeMessage ToMime(byte[] file, EmailLimits limits)
    {
        var compound = new CompoundFile(file);
        var budget = new Budget(limits);
        return Convert(compound, compound.Root, isEmbedded: false, depth: 0, budget, NamedProperties(compound));
    }

    /// <summary>Reads the properties of one storage; its table of fixed properties starts after a header of the given size.</summary>
    private static Properties Read(CompoundFile compound, CompoundFile.Entry storage, int headerSize)
    {
        var properties = new Properties();
        foreach (var stream in compound.Children(storage).Where(child => child.IsStream))
        {
            // A property stream name is the prefix plus a four-digit hex id and a four-digit hex
            // type, 20 characters in all. For example, "__substg1.0_0037001F" gives id 0x0037
            // (Subject) and type 0x001F. A later stream with the same id replaces an earlier one.
            if (stream.Name.StartsWith("__substg1.0_", StringComparison.Ordinal)
                && stream.Name.Length == 20
                && int.TryParse(stream.Name.AsSpan(12, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id)
                && int.TryParse(stream.Name.AsSpan(16, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var type))
            {
                properties.Streams[id] = compound.Read(stream);
                properties.StreamTypes[id] = type;
                continue;
            }

            if (stream.Name != "__properties_version1.0")
                continue;

            // Each fixed entry: 16 bits type, 16 bits id, 32 bits flags, 64 bits of value.
            var table = compound.Read(stream);
            // The table's header is skipped, and a partial entry at the end is ignored because
            // each pass needs all 16 bytes.
            for (var offset = headerSize; offset + 16 <= table.Length; offset += 16)
            {
                var definition = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(offset));
                // The low 16 bits of the first word are the type and the high 16 bits are the id.
                // Only the 8-byte value is kept, and a repeated id overwrites the earlier entry.
                properties.Fixed[(int)(definition >> 16)] = ((int)(definition & 0xFFFF), table.AsSpan(offset + 8, 8).ToArray());
            }
        }

        // Integer only reads fixed entries whose type is the 32-bit integer type. If neither
        // code-page property is present, 1252 is used for every 8-bit string in this storage.
        properties.Codepage = properties.Integer(InternetCodepage) ?? properties.Integer(MessageCodepage) ?? 1252;
        return properties;
    }

    private static MimeMessage Convert(CompoundFile compound, CompoundFile.Entry storage, bool isEmbedded, int depth,
        Budget budget, IReadOnlyDictionary<(Guid Set, int Id), int> named)
    {
        // Checked before anything is read, so a chain of attached messages fails as soon as it
        // goes past the limit.
        if (depth > budget.MaximumDepth)
            throw new InvalidDataException("its attached messages are nested more deeply than this tool opens.");

        // The fixed-property table header is 32 bytes in the root storage and 24 in an embedded
        // message; recipient and attachment storages below use 8.
        var properties = Read(compound, storage, isEmbedded ? 24 : 32);
        var children = compound.Children(storage);
        var message = new MimeMessage();
        // Removes any Date and Message-Id the new message starts with, so only values found in the
        // file are set.
        message.Headers.Remove(HeaderId.Date);
        message.Headers.Remove(HeaderId.MessageId);

        var internetId = properties.Text(InternetMessageId);
        if (!string.IsNullOrEmpty(internetId))
            message.MessageId = internetId.Trim().Trim('<', '>');

        var name = properties.Text(SenderName) ?? properties.Text(SentRepresentingName) ?? string.Empty;
        // Prefers the explicit SMTP-address properties. After them it takes the sender address,
        // whatever its address type; an empty result still adds a mailbox when a name exists.
        var address = properties.Text(SenderSmtp) ?? properties.Text(SentRepresentingSmtp)
            ?? (string.Equals(properties.Text(SenderAddressType), "SMTP", StringComparison.OrdinalIgnoreCase)
                ? properties.Text(SenderAddress) : null)
            ?? properties.Text(SenderAddress) ?? string.Empty;
        if (name.Length > 0 || address.Length > 0)
            message.From.Add(Mailbox(name, address));
        message.Subject = properties.Text(Subject) ?? string.Empty;

        var headers = properties.Text(TransportHeaders);
        // The Date line of the internet headers wins over the submit time, which in turn wins over
        // the delivery time. With none of them, the message has no Date header.
        var sent = HeaderDate(headers) ?? properties.Time(ClientSubmitTime) ?? properties.Time(DeliveryTime);
        if (sent is { } date) message.Date = date;

        // Ordinal sorting of the storage names gives the recipients a fixed order that does not
        // depend on the order of the directory entries.
        foreach (var recipient in children
            .Where(child => child.IsStorage && child.Name.StartsWith("__recip_version1.0_", StringComparison.Ordinal))
            .OrderBy(child => child.Name, StringComparer.Ordinal))
        {
            var recip = Read(compound, recipient, 8);
            var display = recip.Text(DisplayName) ?? string.Empty;
            var adr = recip.Text(SmtpAddress)
                ?? (string.Equals(recip.Text(AddressType), "SMTP", StringComparison.OrdinalIgnoreCase)
                    ? recip.Text(EmailAddress) : null)
                ?? recip.Text(EmailAddress) ?? string.Empty;
            var type = recip.Integer(RecipientType);
            // Type 2 goes to Cc and 3 to Bcc. Any other value, including a missing one, puts the
            // recipient in To.
            var list = type switch
            {
                2 => message.Cc,
                3 => message.Bcc,
                _ => message.To,
            };
            list.Add(Mailbox(display, adr));
        }

        // Looks for HTML in three places: the HTML property as a string, the same property as
        // bytes decoded with the storage's code page, and finally the compressed RTF turned into
        // HTML.
        string? htmlBody = properties.Text(Html);
        if (htmlBody is null && properties.Binary(Html) is { } htmlBytes)
            htmlBody = Decode(htmlBytes, properties.Codepage);
        if (htmlBody is null && properties.Binary(RtfCompressed) is { } rtf)
            try { htmlBody = Rtf.HtmlFrom(Rtf.Decompress(rtf)); } catch (InvalidDataException) { }
        var plainBody = properties.Text(Body);

        var regular = new List<MimeEntity>();
        var inline = new List<MimePart>();
        foreach (var attachment in children
            .Where(child => child.IsStorage && child.Name.StartsWith("__attach_version1.0_", StringComparison.Ordinal))
            .OrderBy(child => child.Name, StringComparer.Ordinal))
        {
            // Counted before the attachment is read, so the limit error comes before any of its
            // data is loaded.
            budget.Attachment();
            // Sums only the direct child streams of the attachment storage. An attached message's
            // own streams sit in a sub-storage and are counted when that message's attachments are
            // visited.
            budget.Bytes(compound.Children(attachment).Where(child => child.IsStream).Sum(child => (long)child.Size));
            var att = Read(compound, attachment, 8);
            // A missing attach method counts as 1. Only 5 takes the attached-message path below.
            var method = att.Integer(AttachMethod) ?? 1;
            var filename = att.Text(AttachLongFilename) ?? att.Text(AttachFilename) ?? att.Text(DisplayName) ?? "attachment";

            if (method == 5)    // an attached message, such as one forwarded whole
            {
                // The sub-storage name follows the same prefix-id-type pattern as property
                // streams, with id 0x3701 (AttachData). If it is absent, the attachment falls
                // through and is handled as a plain file.
                var nested = compound.Children(attachment).FirstOrDefault(child => child.IsStorage && child.Name == "__substg1.0_3701000D");
                if (nested is not null)
                {
                    var inner = Convert(compound, nested, isEmbedded: true, depth + 1, budget, named);
                    // "Report.msg" becomes "Report.eml". A name like "attachment" is replaced by
                    // the inner subject, cut down by OutputFiles.SafeStem to 120, plus ".eml".
                    var innerName = filename.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                                    || filename.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)
                        ? Path.ChangeExtension(filename, ".eml")
                        : OutputFiles.SafeStem(inner.Subject is { Length: > 0 } subj ? subj : filename, 120) + ".eml";
                    regular.Add(new MessagePart { Message = inner, ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = innerName } });
                    continue;
                }
            }

            var data = att.Binary(AttachData) ?? [];
            var mime = att.Text(AttachMimeTag);
            // An empty or unparsable MIME tag gives application/octet-stream.
            var type = !string.IsNullOrEmpty(mime) && ContentType.TryParse(mime, out var parsed)
                ? parsed : new ContentType("application", "octet-stream");
            // Only a missing tag, not an empty one, replaces the type with a guess from the file
            // name's extension.
            if (mime is null)
                type = ContentType.Parse(MimeTypes.GetMimeType(filename));
            var part = new MimePart(type)
            {
                Content = new MimeContent(new MemoryStream(data), ContentEncoding.Default),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = filename,
            };
            var cid = att.Text(AttachContentId);
            // A part is inline only when the HTML body refers to its content ID, compared without
            // regard to case. With no HTML body, every part becomes a regular attachment.
            if (cid is { Length: > 0 } && htmlBody is not null && htmlBody.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase))
            {
                part.ContentId = cid;
                part.ContentDisposition = new ContentDisposition(ContentDisposition.Inline) { FileName = filename };
                inline.Add(part);
            }
            else
            {
                part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = filename };
                regular.Add(part);
            }
        }

        MimeEntity body;
        if (htmlBody is not null)
        {
            var html = new TextPart("html") { Text = htmlBody };
            if (inline.Count > 0)
            {
                var related = new MultipartRelated { html };
                foreach (var part in inline)
                    related.Add(part);
                body = related;
            }
            else
            {
                body = html;
            }
        }
        else
        {
            // With no HTML, the plain body is used, or empty text when PR_BODY is missing too.
            body = new TextPart("plain") { Text = plainBody ?? string.Empty };
        }

        // A meeting or appointment message keeps its calendar object, carried as a text/calendar part beside the body.
        if (Invitation(properties, message, named) is { } calendar)
            body = new Multipart("mixed") { body, calendar };

        // Each step wraps what came before. An HTML mail with an inline image, an invitation and a
        // file ends up as mixed[mixed[related[html, image], calendar], file].
        if (regular.Count > 0)
        {
            var mixed = new Multipart("mixed") { body };
            foreach (var part in regular)
                mixed.Add(part);
            body = mixed;
        }

        message.Body = body;
        // Runs last, so the headers set above already exist and the Contains check keeps them from
        // being overwritten by transport copies.
        AddTransportHeaders(message, headers);
        return message;
    }

    /// <summary>
    /// Carries over the transport headers the message does not have yet, leaving out its content and MIME version headers.
    /// </summary>
    private static void AddTransportHeaders(MimeMessage message, string? headers)
    {
        if (string.IsNullOrWhiteSpace(headers))
            return;

        HeaderList list;
        try
        {
            // The trailing blank line ends the header block, so HeaderList.Load stops there
            // instead of reading on into a body.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(headers.TrimEnd() + "\r\n\r\n"));
            list = HeaderList.Load(stream);
        }
        catch (FormatException)
        {
            // Unparsable transport headers are simply not copied; the converted message is still
            // returned.
            return;
        }

        // Content-* and MIME-Version headers are skipped because they describe the original MIME
        // structure, not the body built here.
        foreach (var header in list)
            if (!header.Field.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
                && header.Id != HeaderId.MimeVersion
                && !message.Headers.Contains(header.Field))
                message.Headers.Add(header);
    }

    /// <summary>
    /// Builds the calendar object of a meeting or appointment message from its appointment and message class properties,
    /// in iCalendar form.
    /// </summary>
    private static TextPart? Invitation(Properties properties, MimeMessage message, IReadOnlyDictionary<(Guid Set, int Id), int> named)
    {
        var messageClass = properties.Text(MessageClass) ?? string.Empty;
        // The order matters because of the prefix matching. A plain appointment gets an empty
        // method, so no METHOD line is written, while any other class means no calendar part at
        // all.
        string? method =
            messageClass.StartsWith("IPM.Schedule.Meeting.Request", StringComparison.OrdinalIgnoreCase) ? "REQUEST" :
            messageClass.StartsWith("IPM.Schedule.Meeting.Canceled", StringComparison.OrdinalIgnoreCase) ? "CANCEL" :
            messageClass.StartsWith("IPM.Schedule.Meeting.Resp", StringComparison.OrdinalIgnoreCase) ? "REPLY" :
            messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ? "" :
            null;
        if (method is null)
            return null;

        // Backslashes are escaped first so the escapes added afterwards are not doubled. CRLF is
        // replaced before a lone LF, so a CRLF becomes a single \n.
        static string Escape(string value)
            => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace(";", "\\;", StringComparison.Ordinal)
                .Replace(",", "\\,", StringComparison.Ordinal).Replace("\r\n", "\\n", StringComparison.Ordinal)
                .Replace("\n", "\\n", StringComparison.Ordinal);
        static string Utc(DateTimeOffset when) => when.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The name sits inside a quoted CN value, so its double quotes are changed to apostrophes.
        static string Person(string role, MailboxAddress person)
            => $"{role};CN=\"{(person.Name ?? string.Empty).Replace("\"", "'", StringComparison.Ordinal)}\":mailto:{person.Address}";

        var calendar = new StringBuilder("BEGIN:VCALENDAR\r\n");
        if (method.Length > 0)
            calendar.Append("METHOD:").Append(method).Append("\r\n");
        calendar.Append("BEGIN:VEVENT\r\n").Append("SUMMARY:").Append(Escape(message.Subject ?? string.Empty)).Append("\r\n");
        // Start and end come from fixed time properties and are written in UTC. A missing or
        // out-of-range value leaves the line out.
        if (properties.Time(StartDate) is { } start) calendar.Append("DTSTART:").Append(Utc(start)).Append("\r\n");
        if (properties.Time(EndDate) is { } end) calendar.Append("DTEND:").Append(Utc(end)).Append("\r\n");
        // The location is a named property, so its number in this file is looked up in the map
        // first, then read as text from this message.
        if (named.TryGetValue((AppointmentProperties, LocationLid), out var locationId) && properties.Text(locationId) is { Length: > 0 } location)
            calendar.Append("LOCATION:").Append(Escape(location)).Append("\r\n");
        if (message.From.Mailboxes.FirstOrDefault() is { } organizer)
            calendar.Append(Person("ORGANIZER", organizer)).Append("\r\n");
        // To recipients become required attendees and Cc recipients optional ones. Bcc recipients
        // are not listed.
        foreach (var attendee in message.To.Mailboxes)
            calendar.Append(Person("ATTENDEE;ROLE=REQ-PARTICIPANT", attendee)).Append("\r\n");
        foreach (var attendee in message.Cc.Mailboxes)
            calendar.Append(Person("ATTENDEE;ROLE=OPT-PARTICIPANT", attendee)).Append("\r\n");
        calendar.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");

        return new TextPart("calendar") { Text = calendar.ToString() };
    }

    /// <summary>The named properties of a message, each mapped to the number it is carried under in the file.</summary>
    private static Dictionary<(Guid Set, int Id), int> NamedProperties(CompoundFile compound)
    {
        var mapping = new Dictionary<(Guid, int), int>();
        // Without the named-property storage the map is empty, and named lookups such as the
        // meeting location find nothing.
        var nameId = compound.Children(compound.Root).FirstOrDefault(child => child.IsStorage && child.Name == "__nameid_version1.0");
        if (nameId is null)
            return mapping;

        var streams = compound.Children(nameId).Where(child => child.IsStream)
            .ToDictionary(child => child.Name, compound.Read, StringComparer.Ordinal);
        // Both the GUID stream and the entry stream must be present, or the map stays empty.
        if (!streams.TryGetValue("__substg1.0_00020102", out var guids) || !streams.TryGetValue("__substg1.0_00030102", out var entries))
            return mapping;

        // Each entry is 8 bytes: the numeric name, then a word holding a string flag in bit 0, the
        // GUID index in bits 1 to 15 and the property index in the high 16 bits. For example, the
        // word 0x00050006 gives index 3 and property 0x8005.
        for (var offset = 0; offset + 8 <= entries.Length; offset += 8)
        {
            var id = BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(offset));
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(offset + 4));
            if ((kind & 1) != 0)
                continue;                                          // a string name in the string stream

            var index = (int)((kind >> 1) & 0x7FFF);
            // Index 3 and above point into the GUID stream at (index - 3) * 16. An index outside
            // that stream maps to Guid.Empty.
            var property = 0x8000 + (int)(kind >> 16);
            var set = index switch
            {
                1 => new Guid("00020328-0000-0000-C000-000000000046"),       // PS_MAPI
                2 => new Guid("00020329-0000-0000-C000-000000000046"),       // PS_PUBLIC_STRINGS
                _ => (index - 3) * 16 + 16 <= guids.Length && index >= 3
                    ? new Guid(guids.AsSpan((index - 3) * 16, 16)) : Guid.Empty,
            };
            // When a (set, id) pair appears more than once, the first entry is kept.
            mapping.TryAdd((set, id), property);
        }
        return mapping;
    }

    private static MailboxAddress Mailbox(string name, string address)
    {
        try
        {
            // MailboxAddress throws ParseException on an address it cannot parse. The fallback
            // keeps the text visible as a name with an empty address.
            return new MailboxAddress(name, address);
        }
        catch (ParseException)
        {
            return new MailboxAddress(name.Length > 0 ? name : address, string.Empty);
        }
    }

    /// <summary>The Date header among the transport headers.</summary>
    private static DateTimeOffset? HeaderDate(string? headers)
    {
        if (headers is null)
            return null;
        // Only the first line of a Date header is read. Trim removes the '\r' left over from
        // splitting on '\n'.
        foreach (var line in headers.Split('\n'))
            if (line.StartsWith("Date:", StringComparison.OrdinalIgnoreCase)
                && MimeKit.Utils.DateUtils.TryParse(line[5..].Trim(), out var value))
                return value;
        return null;
    }

    internal static string Decode(byte[] bytes, int codepage)
    {
        try
        {
            // An unknown or unsupported code page falls back to Latin-1, which decodes every byte,
            // so this never fails on the bytes themselves.
            return Encoding.GetEncoding(codepage).GetString(bytes);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>One message's properties.</summary>
    private sealed class Properties
    {
        /// <summary>
        /// Stream-held properties keyed by id, holding raw bytes. StreamTypes holds each one's type
        /// under the same keys, and both are filled together.
        /// </summary>
        public Dictionary<int, byte[]> Streams { get; } = [];
        /// <summary>
        /// Fixed properties keyed by id, each with its type and the 8-byte value from the table.
        /// </summary>
        public Dictionary<int, (int Type, byte[] Data)> Fixed { get; } = [];
        public Dictionary<int, int> StreamTypes { get; } = [];
        public int Codepage { get; set; } = 1252;

        /// <summary>
        /// Type 0x001F is decoded as UTF-16 and 0x001E with Codepage. Any other type gives null,
        /// and trailing NUL characters are removed.
        /// </summary>
        public string? Text(int id)
        {
            if (!Streams.TryGetValue(id, out var bytes))
                return null;
            var text = StreamTypes[id] == 0x001F ? Encoding.Unicode.GetString(bytes)
                : StreamTypes[id] == 0x001E ? Decode(bytes, Codepage) : null;
            return text?.TrimEnd('\0');
        }

        /// <summary>
        /// Returns the bytes only when the stream is of the binary type, so an HTML property stored
        /// as a string is null here and read through Text.
        /// </summary>
        public byte[]? Binary(int id)
            => Streams.TryGetValue(id, out var bytes) && StreamTypes[id] == 0x0102 ? bytes : null;

        /// <summary>
        /// Reads the first four bytes of the value, little-endian, and only for the integer type.
        /// </summary>
        public int? Integer(int id)
            => Fixed.TryGetValue(id, out var value) && value.Type == 0x0003 ? BinaryPrimitives.ReadInt32LittleEndian(value.Data) : null;

        /// <summary>
        /// True only for a boolean-typed entry whose first value byte is non-zero. A missing entry
        /// gives false.
        /// </summary>
        public bool Flag(int id)
            => Fixed.TryGetValue(id, out var value) && value.Type == 0x000B && value.Data[0] != 0;

        public DateTimeOffset? Time(int id)
        {
            if (!Fixed.TryGetValue(id, out var value) || value.Type != 0x0040)
                return null;
            // The value is a count of 100 ns intervals since 1601 UTC. Zero, negative or too-large
            // values give null rather than an exception from FromFileTimeUtc.
            var ticks = BinaryPrimitives.ReadInt64LittleEndian(value.Data);
            return ticks is > 0 and < 2_650_467_744_000_000_000             // 1601-01-01 through 9999-12-31, in 100 ns
                ? new DateTimeOffset(DateTime.FromFileTimeUtc(ticks), TimeSpan.Zero) : null;
        }
    }
}
