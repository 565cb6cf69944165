namespace Quabelio.Engines.Email
{
    using Quabelio.Domain;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Reads the calendar carried inside a meeting request and draws it as a block, so a request
    /// reads the way it did in the mailbox: what, when, where, who, and the note around it.
    /// </summary>
    /// <remarks>
    /// This is a reading of the record, in the spirit of <see cref="EmailHtml"/>: what the file
    /// says is set out at length, because a meeting request with its time missing is words. A
    /// recurring meeting is one event with a rule against it, and the rule is set out beside
    /// the first time rather than buried in the file.
    /// </remarks>
    public static class EmailCalendar
    {
        /// <summary>One line of the calendar file, before it is read.</summary>
        /// <param name="Name">The property name, in capitals.</param>
        /// <param name="Parameters">The parameters before the colon, keyed by name.</param>
        /// <param name="Value">The value after the colon.</param>
        private sealed record Line(string Name, IReadOnlyDictionary<string, string> Parameters, string Value);

        /// <summary>Reads the meetings in a calendar file, in the order they occur.</summary>
        /// <param name="ics">The text of the file, in any line-ending convention.</param>
        /// <returns>The meetings read from it, possibly none.</returns>
        public static IReadOnlyList<MeetingDetails> Read(string ics)
        {
            ArgumentNullException.ThrowIfNull(ics);
            string method = string.Empty;
            List<MeetingDetails> meetings = [];
            List<Line>? current = null;
            int depth = 0;

            // Each logical line is dispatched by its name: BEGIN and END track nesting, lines
            // outside an event only set the method, and lines inside an event are kept only at its
            // own level.
            foreach (Line line in Unfold(ics))
            {
                if (line.Name == "BEGIN")
                {
                    if (line.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)
                        || line.Value.Equals("VTODO", StringComparison.OrdinalIgnoreCase))
                    {
                        // A new event begins afresh even if one was left open without its END; the
                        // lines gathered for it so far are dropped.
                        current = [];
                        depth = 0;
                    }
                    else if (current is not null)
                    {
                        // A component nested inside an event, such as an alarm, raises the depth
                        // so that its lines are not mistaken for the event's own.
                        depth++;
                    }
                }
                else if (line.Name == "END")
                {
                    // Only an END at depth zero closes the event, so the END of a nested component
                    // cannot end it early.
                    if (current is not null && depth == 0
                        && (line.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)
                        || line.Value.Equals("VTODO", StringComparison.OrdinalIgnoreCase)))
                    {
                        meetings.Add(Meeting(current, method));
                        current = null;
                    }
                    else if (current is not null && depth > 0)
                    {
                        // Closes a nested component; an unmatched END outside any event falls
                        // through and is ignored.
                        depth--;
                    }
                }
                else if (current is null)
                {
                    // METHOD applies to the whole file; a later METHOD line overwrites an earlier
                    // one, and an event read before it keeps the method that held at the time.
                    if (line.Name == "METHOD")
                    {
                        method = line.Value.Trim().ToUpperInvariant();
                    }
                }
                else if (depth == 0)
                {
                    // Only the event's own lines are kept, so a nested alarm's DESCRIPTION or
                    // DTSTART cannot replace the meeting's.
                    current.Add(line);
                }
            }

            // A file with no event, or with one that never reaches its END, gives an empty list
            // rather than an error.
            return meetings;
        }

        /// <summary>The meetings of one message, as a block of HTML with a caption above.</summary>
        /// <param name="meetings">The meetings read from the file.</param>
        /// <param name="fileName">The name the file held it under, set above the block.</param>
        /// <returns>The document.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="meetings"/> is null.</exception>
        public static string Page(IReadOnlyList<MeetingDetails> meetings, string fileName)
        {
            ArgumentNullException.ThrowIfNull(meetings);
            StringBuilder blocks = new();
            // The file name is HTML-encoded here, but it is not checked for null as the meetings
            // are.
            blocks.Append("<p style=\"")
                .Append(Font)
                .Append("font-size:9.5pt;color:#5b6475;margin:0 0 4pt 0\">")
                .Append(WebUtility.HtmlEncode(fileName))
                .Append("</p>");
            // With no meetings the page still carries the caption, so an empty calendar reads as
            // empty rather than vanishing.
            foreach (MeetingDetails meeting in meetings)
            {
                blocks.Append(Block(meeting));
            }

            return "<!DOCTYPE html><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
                + "<style>body{font-family:Calibri,Arial,sans-serif;font-size:11pt}</style></head><body>"
                + blocks
                + "</body></html>";
        }

        /// <summary>One meeting, laid out as a block: a rule, a grid of what was read, another rule, then the note.</summary>
        /// <param name="meeting">The meeting to set out.</param>
        /// <returns>The block.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="meeting"/> is null.</exception>
        public static string Block(MeetingDetails meeting)
        {
            ArgumentNullException.ThrowIfNull(meeting);
            StringBuilder rows = new();

            // The rules are rows holding no text at all: a line of text this small would only sit
            // clear of the two below it where the client laid it out to the pixel, and in a message
            // header the block must behave the same whichever manufacturer's client it is opened in.
            string rule = "<tr><td colspan=\"2\" style=\"background:#f6f3ea;font-size:3pt;line-height:3pt\">&nbsp;</td></tr>";

            rows.Append(rule);
            // Title and start always show a placeholder when empty, because Row drops blank values
            // and a block without them would say nothing about what or when.
            Row(rows, "Meeting", meeting.Summary.Length > 0 ? meeting.Summary : "(no title)", true);
            Row(rows, "Status", meeting.Status);
            Row(rows, "Starts", meeting.Starts.Length > 0 ? meeting.Starts : "(no time given)");
            Row(rows, "Ends", meeting.Ends);
            Row(rows, "Repeats", meeting.Repeats);
            Row(rows, "Where", meeting.Location);
            Row(
                rows,
                "Organiser",
                meeting.Organiser?.Shown ?? string.Empty);
            // Each attendee goes on a line of their own; Row turns the newlines into breaks.
            Row(rows, "Attendees", string.Join("\n", meeting.Attendees.Select(Attendee)));
            rows.Append(rule);

            // A description of only whitespace adds no paragraph at all, and no empty box is left
            // below the rule.
            string description = meeting.Description.Trim().Length == 0
                ? string.Empty
                : "<p style=\"font-family:Calibri,Arial,sans-serif;font-size:10.5pt;margin:0 0 14pt 0\">"
                + string.Join(
                    "<br>",
                    meeting.Description.Trim()
                        .Replace("\r\n", "\n", StringComparison.Ordinal)
                        .Split('\n')
                        .Select(WebUtility.HtmlEncode))
                + "</p>";

            // The kind heading comes from the file's METHOD, so every meeting in one file carries
            // the same heading.
            return "<p style=\"font-family:Calibri,Arial,sans-serif;font-size:12pt;font-weight:bold;color:#6b5a2e;margin:0 0 4pt 0\">"
                + WebUtility.HtmlEncode(meeting.Kind)
                + "</p>"
                + "<table cellspacing=\"0\" cellpadding=\"0\" width=\"100%\" style=\"border-collapse:collapse;width:100%;margin:0 0 10pt 0;"
                + "border-top:1.5pt solid #b08a2e;border-bottom:0.75pt solid #d9cfb4\">" + rows + "</table>" + description;
        }

        /// <summary>Reads the lines of a file, taking out the folds and the carriage returns.</summary>
        /// <remarks>
        /// A fold is a line that begins with a space or a tab: it holds the rest of the one before,
        /// so a description written out at length does not arrive in pieces. The chain does not
        /// stop at one line; a description can take several.
        /// </remarks>
        /// <param name="ics">The text of the file.</param>
        /// <returns>The logical lines, in order.</returns>
        private static IEnumerable<Line> Unfold(string ics)
        {
            List<string> logical = [];
            // CRLF is turned into LF first so that a lone CR is not counted twice; every ending
            // then splits alike.
            foreach (string raw in ics.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
            {
                // A continuation with nothing before it to attach to is kept as a line of its own
                // rather than dropped.
                if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && logical.Count > 0)
                {
                    // Only the single leading space or tab is removed; anything after it, spaces
                    // included, belongs to the value.
                    logical[^1] += raw[1..];
                }
                else if (raw.Length > 0)
                {
                    // Blank lines are skipped, so a trailing newline adds no empty line to parse.
                    logical.Add(raw);
                }
            }

            foreach (string text in logical)
            {
                Line? line = Parse(text);
                if (line is not null)
                {
                    yield return line;
                }
            }
        }

        /// <summary>Reads one logical line into its name, its parameters and its value.</summary>
        /// <remarks>
        /// The value begins after the first colon outside quotes: a time written as 15:30 carries
        /// one in the middle of the value, and it stays there. A quoted parameter holds colons and
        /// semicolons of its own and stops them counting here.
        /// </remarks>
        /// <param name="text">One logical line, folds already taken out.</param>
        /// <returns>The line, or null where it has no name to read.</returns>
#pragma warning disable CA1502, CA1506
        private static Line? Parse(string text)
        {
            Dictionary<string, string> parameters = new(StringComparer.OrdinalIgnoreCase);
            bool quoted = false;
            int start = 0;
            string? name = null;
            string? parameter = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Each quote flips the state; an unclosed quote hides every later colon, and the
                // line is then dropped.
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == ';' || c == ':'))
                {
                    // The first segment is the name and each later one is a parameter, up to the
                    // colon that ends the header.
                    string part = text[start..i];
                    if (name is null)
                    {
                        name = part.Trim().ToUpperInvariant();
                    }
                    else
                    {
                        parameter = part;
                    }

                    if (parameter is not null)
                    {
                        int eq = parameter.IndexOf('=', StringComparison.Ordinal);
                        // A parameter with no '=' or an empty name is skipped; a repeated name
                        // keeps its last value.
                        if (eq > 0)
                        {
                            // Surrounding quotes are removed from the value, so "Jo, Smith" is
                            // read as Jo, Smith.
                            parameters[parameter[..eq].Trim()] = parameter[(eq + 1)..].Trim().Trim('"');
                        }

                        parameter = null;
                    }

                    start = i + 1;
                    if (c == ':')
                    {
                        // The value is everything after this colon, left untrimmed, so in
                        // DTSTART:20240101T153000 no later colon splits it.
                        return new Line(name, parameters, text[start..]);
                    }
                }
            }

            // A line with no colon outside quotes has no value and is not returned.
            return null;
        }
#pragma warning restore CA1502, CA1506

        /// <summary>Sets one event out: what it is and when, who is in it, and the note with it.</summary>
        /// <param name="lines">The lines between the event's BEGIN and END.</param>
        /// <param name="method">The method the file carried for the whole: a request, a cancellation and the like.</param>
        /// <returns>The meeting, read from the record and no further.</returns>
#pragma warning disable CA1502, CA1506
        private static MeetingDetails Meeting(List<Line> lines, string method)
        {
            string Field(string name)
            {
                // Only the first occurrence of a property counts; any repeats are ignored.
                Line? line = lines.FirstOrDefault(line => line.Name == name);
                return line is null ? string.Empty : Unescape(line.Value);
            }

            // Only cancelled and tentative are shown; confirmed or missing status gives an empty
            // string, so Row leaves no row.
            string status = Field("STATUS").ToUpperInvariant() switch
            {
                "CANCELLED" => "Cancelled",
                "TENTATIVE" => "Tentative",
                _ => string.Empty,
            };

            Line? start = lines.FirstOrDefault(line => line.Name == "DTSTART");
            Line? end = lines.FirstOrDefault(line => line.Name == "DTEND");
            string starts = start is null ? string.Empty : When(start);
            string ends = end is null ? string.Empty : When(end);

            // DURATION stands in only when DTEND is absent, and it is shown raw, e.g. PT1H after
            // it starts.
            if (end is null)
            {
                Line? duration = lines.FirstOrDefault(line => line.Name == "DURATION");
                if (duration is not null)
                {
                    ends = duration.Value + " after it starts";
                }
            }

            return new MeetingDetails
            {
                Summary = Field("SUMMARY"),
                Starts = starts,
                Ends = ends,
                Location = Field("LOCATION"),
                Organiser = lines.FirstOrDefault(line => line.Name == "ORGANIZER") is { } organiser ? Person(organiser) : null,
                Attendees = [.. lines.Where(line => line.Name == "ATTENDEE").Select(Person)],
                Description = Field("DESCRIPTION"),
                Status = status,
                Repeats = lines.FirstOrDefault(line => line.Name == "RRULE") is { } rule ? Repeat(rule.Value) : string.Empty,
                Kind = method switch
                {
                    "REQUEST" => "Meeting request",
                    "CANCEL" => "Meeting cancelled",
                    "REPLY" => "Reply to a meeting request",
                    "COUNTER" => "New time proposed",
                    _ => "Calendar item",
                },
            };
        }
#pragma warning restore CA1502, CA1506

        /// <summary>One person named in the file, with their role and their reply kept beside the address.</summary>
        /// <param name="line">The line the person is read from.</param>
        /// <returns>The person.</returns>
        private static MeetingPerson Person(Line line)
        {
            // The mailto: prefix is dropped, matched in any case; 7 is its length.
            string address = line.Value.Trim();
            if (address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                address = address[7..];
            }

            string role = line.Parameters.GetValueOrDefault("ROLE", string.Empty).ToUpperInvariant() switch
            {
                "REQ-PARTICIPANT" => "required",
                "OPT-PARTICIPANT" => "optional",
                "CHAIR" => "chair",
                "NON-PARTICIPANT" => "for information",
                _ => string.Empty,
            };

            string response = line.Parameters.GetValueOrDefault("PARTSTAT", string.Empty).ToUpperInvariant() switch
            {
                "ACCEPTED" => "accepted",
                "DECLINED" => "declined",
                "TENTATIVE" => "tentative",
                "DELEGATED" => "delegated",
                "NEEDS-ACTION" => "no reply yet",
                _ => string.Empty,
            };

            // The common name is unescaped like a value, since it can carry escaped commas.
            return new(Unescape(line.Parameters.GetValueOrDefault("CN", string.Empty)), address, role, response);
        }

        /// <summary>One attendee, as it is set beside their role where their role said something.</summary>
        /// <param name="person">The person read from the file.</param>
        /// <returns>The line.</returns>
        private static string Attendee(MeetingPerson person)
        {
            List<string> kept = [];
            if (person.Role.Length > 0)
            {
                kept.Add(person.Role);
            }

            if (person.Response.Length > 0)
            {
                kept.Add(person.Response);
            }

            // Gives, for example, name (required, accepted); with neither part only the name is
            // shown.
            return kept.Count == 0 ? person.Shown : person.Shown + " (" + string.Join(", ", kept) + ")";
        }

        /// <summary>One moment as it was written, in the reader's own reckoning.</summary>
        /// <remarks>
        /// A moment written in universal time is turned to the reader's local time; one written
        /// with a zone of its own is set out in it, named, since a meeting does not move when the
        /// reader travels. The culture is fixed so the weekday and the month read the same anywhere.
        /// </remarks>
        /// <param name="line">The start or end line of the event.</param>
        /// <returns>The moment, or the value unread when it is not recognised.</returns>
        private static string When(Line line)
        {
            string value = line.Value.Trim();
            CultureInfo culture = CultureInfo.InvariantCulture;

            // An eight-character value is read as a date even without VALUE=DATE, since a
            // date-time is always longer.
            if (line.Parameters.GetValueOrDefault("VALUE", string.Empty).Equals("DATE", StringComparison.OrdinalIgnoreCase)
                || value.Length == 8)
            {
                if (!DateTime.TryParseExact(value, "yyyyMMdd", culture, DateTimeStyles.None, out DateTime day))
                {
                    // An unreadable value is shown as written rather than lost.
                    return value;
                }

                return Day(day) + " (all day)";
            }

            bool utc = value.EndsWith('Z');
            string digits = value.TrimEnd('Z');
            // Seconds are optional; TrimEnd removes the UTC marker before parsing.
            if (!DateTime.TryParseExact(digits, ["yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm"], culture, DateTimeStyles.None, out DateTime moment))
            {
                return value;
            }

            if (utc)
            {
                // The digits carry no zone, so they are marked as UTC before being converted to
                // the local clock.
                DateTimeOffset claimed = new(DateTime.SpecifyKind(moment, DateTimeKind.Utc));
                return EmailHtml.FormatSent(claimed.ToLocalTime());
            }

            // Surrounding quotes and slashes are removed from the zone id; the time is not
            // converted, only labelled with it.
            string zone = line.Parameters.GetValueOrDefault("TZID", string.Empty).Trim('"', '/');

            // 12-hour clock, built by hand so it reads the same on any machine.
            int hour = moment.Hour % 12;
            // Midnight and noon read as 12 AM and 12 PM, not 0.
            hour = hour == 0 ? 12 : hour;
            string time = hour.ToString(culture)
                + ":" + moment.Minute.ToString("00", culture)
                + " " + (moment.Hour < 12 ? "AM" : "PM");

            return Day(moment) + " " + time + (zone.Length > 0 ? " (" + zone + ")" : string.Empty);
        }

        /// <summary>A calendar day, read as the weekday, the date, the month and the year.</summary>
        /// <remarks>
        /// Built by hand from fixed English names rather than with a string format, so it reads
        /// the same on any machine, as <see cref="When"/> does.
        /// </remarks>
        /// <param name="day">The day to name.</param>
        /// <returns>The day, as it is set out in the block.</returns>
        private static string Day(DateTime day)
        {
            string[] weekdays =
            [
                "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
            ];
            string[] months =
            [
                "January", "February", "March", "April", "May", "June",
                "July", "August", "September", "October", "November", "December",
            ];
            return weekdays[(int)day.DayOfWeek] + ", " + day.Day.ToString(CultureInfo.InvariantCulture)
                + " " + months[day.Month - 1] + " " + day.Year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>How a recurring meeting repeats, read from its rule.</summary>
        /// <remarks>
        /// Only the common frequencies are named; a rule outside them is set out as it was written,
        /// rather than guessing what an unusual rule means.
        /// </remarks>
        /// <param name="rule">The value of the event's repeat rule.</param>
        /// <returns>A sentence about how it repeats, or the rule unread.</returns>
        private static string Repeat(string rule)
        {
            // Only the first value of a repeated key counts; a part with no '=' is dropped.
            Dictionary<string, string> parts = rule.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].ToUpperInvariant())
                .ToDictionary(group => group.Key, group => group.First()[1]);

            string? frequency = parts.GetValueOrDefault("FREQ", string.Empty).ToUpperInvariant() switch
            {
                "DAILY" => "day",
                "WEEKLY" => "week",
                "MONTHLY" => "month",
                "YEARLY" => "year",
                _ => null,
            };

            // An unknown or missing FREQ shows the raw rule instead of a guess.
            if (frequency is null)
            {
                return rule;
            }

            // An INTERVAL of 1, 0 or an unreadable one reads as plain every, e.g. INTERVAL=2 with
            // WEEKLY gives Every 2 weeks.
            string every = parts.TryGetValue("INTERVAL", out string? interval)
                && int.TryParse(interval, CultureInfo.InvariantCulture, out int steps) && steps > 1
                ? "Every " + steps.ToString(CultureInfo.InvariantCulture) + " " + frequency + "s"
                : "Every " + frequency;

            // Only the date part of UNTIL is read, so a time or Z after it is ignored; UNTIL wins
            // over COUNT.
            if (parts.TryGetValue("UNTIL", out string? until)
                && until.Length >= 8
                && DateTime.TryParseExact(until[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tilled))
            {
                return every + ", until " + Day(tilled);
            }

            // COUNT is shown as written, with no check that it is a number.
            return parts.TryGetValue("COUNT", out string? count) ? every + ", " + count + " times" : every;
        }

        /// <summary>Takes the calendar's escaping out: \n stands for a line break, any other escaped character for itself.</summary>
        /// <param name="value">The text as read from the file.</param>
        /// <returns>The text as it was written.</returns>
        private static string Unescape(string value)
        {
            StringBuilder plain = new(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // A trailing lone backslash is kept as it is, since nothing follows it to escape.
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    plain.Append(next is 'N' or 'n' ? '\n' : next);
                }
                else
                {
                    plain.Append(value[i]);
                }
            }

            return plain.ToString();
        }

        /// <summary>One label and its value as one row in the block's grid, the label a fixed width beside it.</summary>
        /// <remarks>
        /// The label's cell is a fixed 92 wide, so the values all begin at the one point rather
        /// than wherever each one ran out. <c>nowrap</c> keeps each label to one line rather than
        /// breaking it where its box ends.
        /// </remarks>
        /// <param name="rows">The block to extend.</param>
        /// <param name="label">The label, typed on the reading.</param>
        /// <param name="value">The value, written in the file; a blank value sets no row at all.</param>
        /// <param name="strong">Whether the value is set heavier, which the meeting's name is.</param>
        private static void Row(StringBuilder rows, string label, string value, bool strong = false)
        {
            // A blank value adds no row, so absent fields leave no empty labels.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string lines = string.Join(
                "<br>",
                value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(WebUtility.HtmlEncode));

            // The mso margin properties hold the paragraph spacing at zero in Outlook, which
            // otherwise adds its own.
            rows.Append("<tr><td width=\"92\" style=\"padding:2pt 10pt 2pt 8pt;vertical-align:top;white-space:nowrap;background:#f6f3ea\">")
                .Append("<p style=\"")
                .Append("margin:0;mso-margin-top-alt:0;mso-margin-bottom-alt:0;line-height:125%;")
                .Append(Font)
                .Append("font-size:9.5pt;font-weight:bold;color:#6b5a2e\">")
                .Append(WebUtility.HtmlEncode(label))
                .Append("</p>")
                .Append("</td><td style=\"padding:2pt 8pt 2pt 0;vertical-align:top;background:#f6f3ea\">")
                .Append("<p style=\"")
                .Append("margin:0;mso-margin-top-alt:0;mso-margin-bottom-alt:0;line-height:125%;")
                .Append(Font)
                .Append("font-size:10.5pt;color:#1f2430")
                .Append(strong ? ";font-weight:bold" : string.Empty)
                .Append("\">")
                .Append(lines)
                .Append("</p>")
                .Append("</td></tr>");
        }

        private const string Font = "font-family:Calibri,Arial,sans-serif;";
    }
}
