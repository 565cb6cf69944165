using System.Text.RegularExpressions;

namespace Quabelio.Engines.Links;

/// <summary>
/// What the sweep can open, keyed by the number a mention would carry: the id of every
/// file the folder can read, the first number of a name that spans a run, and the
/// document and first numbers the run log recorded for each stamped file.
/// </summary>
public sealed partial class LinkTargets
{
    private readonly Dictionary<string, List<string>> _byId;
    private readonly IReadOnlyList<NumberRange> _ranges;

    private LinkTargets(Dictionary<string, List<string>> byId, IReadOnlyList<NumberRange> ranges, IReadOnlyList<string> ignored)
    {
        _byId = byId;
        _ranges = ranges;
        Ignored = ignored;
    }

    /// <summary>Readable file names the index declined, so the report can name them.</summary>
    public IReadOnlyList<string> Ignored { get; }

    /// <summary>Every distinct link target, for building a matching pattern.</summary>
    public IReadOnlyCollection<string> Ids => _byId.Keys;

    /// <summary>The frame runs the index made from name patterns and the run log.</summary>
    public IReadOnlyList<NumberRange> Ranges => _ranges;

    /// <summary>The number of distinct files behind the index.</summary>
    public int FileCount => _byId.Values.SelectMany(files => files).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <param name="rule">How a file name becomes its link target; see <see cref="IdRule"/>.</param>
    /// <param name="log">
    /// The run log's recorded document, first and last numbers, so the sweep resolves what
    /// it just stamped with no rescan. Left out, targets come from names alone.
    /// </param>
    public static LinkTargets From(
        IEnumerable<string> files,
        IdRule rule = IdRule.WholeName,
        IReadOnlyList<StampLogEntry>? log = null)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Ids are compared without regard to case, so IMG_0426 and img_0426 share one list of
        // files.
        var byId = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var ranges = new List<NumberRange>();
        var ignored = new List<string>();
        // A path listed twice is handled once, so it is never reported twice among the ignored.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in files)
        {
            if (!seen.Add(path))
            {
                continue;
            }
            var name = Path.GetFileName(path);
            if (IsIgnored(name))
            {
                ignored.Add(path);
                continue;
            }
            var id = IdOf(name, rule);
            // An id can come out empty, for example when the stem is blank; such a file has no
            // target and is reported instead.
            if (id.Length == 0)
            {
                ignored.Add(path);
                continue;
            }
            Add(id, path);

            // A name spanning a run is indexed under the run's first number too.
            if (RangeOf(Path.GetFileNameWithoutExtension(name), path) is { } range)
            {
                ranges.Add(range);
                // The first number is padded back to the run's width, so a mention written as
                // IMG_0426 finds the file named IMG_0426-0504.
                Add(Format(range, range.First), path);
            }
        }

        foreach (var entry in log ?? Array.Empty<StampLogEntry>())
        {
            // Blank log fields are skipped, so no file gets an empty key.
            if (entry.DocumentId.Trim().Length > 0)
            {
                Add(entry.DocumentId.Trim(), entry.File);
            }
            if (entry.FirstNumber.Trim().Length > 0)
            {
                Add(entry.FirstNumber.Trim(), entry.File);
            }

            // A stamp's first and last numbers are a run of their own, once per file.
            if (SplitNumber(entry.FirstNumber) is not var (head, first, digits, tail)
                || SplitNumber(entry.LastNumber.Length > 0 ? entry.LastNumber : entry.FirstNumber) is not var (lastHead, last, lastDigits, lastTail))
            {
                continue;
            }
            if (string.Equals(head, lastHead, StringComparison.OrdinalIgnoreCase)
                && string.Equals(tail, lastTail, StringComparison.OrdinalIgnoreCase)
                && digits == lastDigits
                && last >= first
                && head.Any(char.IsLetter)
                && !ranges.Any(range => string.Equals(range.File, entry.File, StringComparison.OrdinalIgnoreCase)
                    && range.First == first
                    && string.Equals(range.Head, head, StringComparison.OrdinalIgnoreCase)))
            {
                ranges.Add(new NumberRange(head, first, last, digits, tail, entry.File));
            }
        }
        return new LinkTargets(byId, ranges, ignored);

        void Add(string id, string path)
        {
            if (!byId.TryGetValue(id, out var files))
            {
                files = new List<string>();
                byId[id] = files;
            }
            if (files.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            files.Add(path);
        }
    }

    /// <summary>
    /// The text's last run of digits, with what stands before and after it, or null when
    /// it has none or more than fifteen.
    /// </summary>
    internal static (string Head, long Value, int Digits, string Tail)? SplitNumber(string? text)
    {
        // A null input is treated as empty and gives null.
        var trimmed = (text ?? string.Empty).Trim();
        var match = LastDigits().Match(trimmed);
        if (!match.Success
            || match.Length > 15
            || !long.TryParse(match.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }
        // For IMG_0426a the head is IMG_, the value 426, the width 4 and the tail a; the width
        // keeps leading zeros so the number can be rebuilt.
        return (trimmed[..match.Index], value, match.Length, trimmed[(match.Index + match.Length)..]);
    }

    // The last run of digits in a text. Up to fifteen of them always parse as a long.
    [GeneratedRegex(@"\d+(?=\D*$)", RegexOptions.CultureInvariant)]
    private static partial Regex LastDigits();

    // An id at the start of a stem: letters, digits in groups, and optionally words after
    // a separator.
    [GeneratedRegex(@"^(?<id>[A-Za-z]{1,8}\d{0,2}(?:[._-]?\d{3,})(?:[._-]\d{2,})*)(?:[\s_–—-].*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingId();

    // A pocket camera's IMG_0426-0504.JPG is one continuous run: every number between its
    // two ends is a document, and nothing on the pages names them. A space or underscore
    // after the range lets words follow it.
    [GeneratedRegex(@"^(?<a>\S*\d)\s*[-–]\s*(?<b>\S*\d)(?:[\s_].*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex RangeName();

    /// <summary>Reassembles a number from its pieces, padded back to the run's width.</summary>
    private static string Format(NumberRange range, long number) =>
        range.Head + number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(range.Digits, '0') + range.Tail;

    /// <summary>
    /// The two numbers a name's stem presents as a first and last, or null when it does
    /// not. The first side carries a head with a letter, both the same width, and the second
    /// is the later, so a phone number or a date never reads as a run.
    /// </summary>
    private static NumberRange? RangeOf(string stem, string path)
    {
        var match = RangeName().Match(stem);
        if (!match.Success
            || SplitNumber(match.Groups["a"].Value) is not var (head, first, digits, tail)
            || SplitNumber(match.Groups["b"].Value) is not var (secondHead, last, secondDigits, secondTail))
        {
            return null;
        }
        // Both ends must share tail and width, and head unless the second leaves it out, so IMG_0426-0504 is a run, while
        // IMG_0426-DSC_0504 is not, and neither is 0504-0426.
        if (!head.Any(char.IsLetter)
            || digits != secondDigits
            || last < first
            || secondHead.Length > 0 && !string.Equals(head, secondHead, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(tail, secondTail, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new NumberRange(head, first, last, digits, tail, path);
    }

    /// <summary>
    /// The number a file carries, by rule: its whole stem, its first word, or, automatically,
    /// the id its stem leads with or else a first word that carries a digit.
    /// </summary>
    public static string IdOf(string fileName, IdRule rule)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        var stem = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName)).Trim();
        if (rule == IdRule.Automatic)
        {
            // A stem written as `id Words ...` names its id outright; otherwise its first
            // word stands for it when that is shorter than the stem and carries a digit.
            if (SplitId(stem) is { } named)
            {
                return named;
            }
            // The underscore counts as a separator here only; FirstWord splits on spaces and tabs.
            var id = stem.Split([' ', '\t', '_'], 2)[0].TrimEnd('-', '–', ',', ';');
            // The shorter-than-stem test means a stem of one word stays whole, never a part of
            // itself.
            return id.Length >= 3 && id.Length < stem.Length && id.Any(char.IsDigit) ? id : stem;
        }
        if (rule == IdRule.FirstWord)
        {
            var cut = stem.IndexOfAny([' ', '\t']);
            if (cut > 0)
            {
                stem = stem[..cut];
            }
            return stem.TrimEnd('-', '_', '–', ',', ';');
        }
        return stem;
    }

    /// <summary>
    /// The id a stem leads with: letters, then digits in groups, alone or followed by words.
    /// A letter head of mixed case, or one a camera or scanner writes, is no id.
    /// </summary>
    internal static string? SplitId(string stem)
    {
        var match = LeadingId().Match(stem.Trim());
        if (!match.Success)
        {
            return null;
        }
        var head = new string(match.Groups["id"].Value.TakeWhile(char.IsLetter).ToArray());
        // A head of mixed case or a camera prefix gives null, so IMG_0426 falls back to the
        // first-word rule.
        if (head.Any(char.IsUpper) && head.Any(char.IsLower)
            || head.ToUpperInvariant() is "IMG" or "DSC" or "PXL" or "VID" or "PIC"
                or "SCN" or "DOC" or "DSCN" or "SCAN" or "MVIMG" or "PHOTO" or "WA" or "SCREENSHOT")
        {
            return null;
        }
        return match.Groups["id"].Value;
    }

    /// <summary>Scanner chrome and OS droppings that carry no document of their own.</summary>
    public static bool IsIgnored(string name) =>
        name.StartsWith("~$", StringComparison.Ordinal)
        || name.StartsWith('.')
        || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> Files(string id)
    {
        if (_byId.TryGetValue(id, out var files))
        {
            return files;
        }
        // A known id wins over a run. A number found only inside a run gives that run's file.
        return Within(id) is { } within ? [within.File] : [];
    }

    /// <summary>The frame run that carries an unindexed number, and where in the run it falls.</summary>
    public (string File, int Page)? Within(string number)
    {
        (string File, int Page)? found = null;
        foreach (var range in _ranges)
        {
            if (range.PageOf(number) is not { } page)
            {
                continue;
            }
            // When two runs in different files both hold the number, it is ambiguous and gives
            // null rather than picking one.
            if (found is { } earlier && !string.Equals(earlier.File, range.File, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            found = (range.File, page);
        }
        return found;
    }

    /// <summary>1-based page of a number inside a frame run; null for an indexed id or one no run carries.</summary>
    public int? PageOf(string id)
    {
        // An indexed id is a file of its own, not a page in someone's run, even if a run also
        // covers it.
        if (_byId.ContainsKey(id))
        {
            return null;
        }
        return Within(id) is { Page: var page } ? page : null;
    }

    /// <summary>
    /// One file for an identifier, or null when nothing can be read: unknown, or several
    /// non-PDF files and nothing to decide between them. <paramref name="chosen"/> is an
    /// operator's verdict on a tie as <c>identifier → chosen path</c>.
    /// </summary>
    public string? Resolve(string id, IReadOnlyDictionary<string, string> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);

        var files = Files(id);
        if (files.Count == 1)
        {
            return files[0];
        }
        // An operator's choice counts only when it is still among the id's files.
        if (chosen.TryGetValue(id, out var pick) && files.Contains(pick, StringComparer.OrdinalIgnoreCase))
        {
            return pick;
        }
        // A PDF is the document the id stands for; a scan with the same digits beside it is
        // most often its announcement. One PDF among them decides for itself.
        var pdf = files.Where(file => file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        // No PDF or several of them leaves the tie open, and the result is null.
        return pdf.Count == 1 ? pdf[0] : null;
    }

    public IdMatcher Matcher(bool matchCase) => new(_byId.Keys, matchCase, _ranges);
}

/// <summary>
/// Finds targets inside cell text: the known ids, longest first, and numbers inside the
/// frame runs the folder's own files span. Where most ids share a code-like shape, spans of
/// that shape that are not known ids are reported as strays.
/// </summary>
public sealed class IdMatcher
{
    /// <summary>
    /// The guards stop a match inside a longer token: neither a letter or digit nor a separator
    /// followed by one may touch either side. In AB-123-4, 123 does not match.
    /// </summary>
    private const string Before = @"(?<![\p{L}\p{N}])(?<![\p{L}\p{N}][._\-/])";
    private const string After = @"(?![\p{L}\p{N}])(?![._\-/][\p{L}\p{N}])";

    private readonly Regex? _known;
    private readonly Regex? _shaped;
    private readonly Regex? _numbers;
    private readonly HashSet<string> _ids;
    private readonly IReadOnlyList<NumberRange> _ranges;

    public IdMatcher(IEnumerable<string> ids, bool matchCase)
        : this(ids, matchCase, []) { }

    /// <param name="ranges">
    /// The sweep's frame runs, so numbers inside them match though they are not indexed.
    /// </param>
    public IdMatcher(IEnumerable<string> ids, bool matchCase, IReadOnlyList<NumberRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(ranges);

        _ranges = ranges;
        // Longest first, so in the alternation AB-1234 is tried before AB-12 and wins at the same
        // position.
        var list = ids.Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(id => id.Length).ToList();
        _ids = new HashSet<string>(list, matchCase ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

        var options = RegexOptions.CultureInvariant | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        if (list.Count > 0)
        {
            _known = new Regex(Before + @"(?:" + string.Join("|", list.Select(Regex.Escape)) + @")" + After, options, TimeSpan.FromSeconds(5));
        }

        var numbers = ranges
            .Select(range => Regex.Escape(range.Head) + @"\d{" + range.Digits.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"}" + Regex.Escape(range.Tail))
            .Distinct(StringComparer.Ordinal).Take(40).ToList();
        if (numbers.Count > 0)
        {
            _numbers = new Regex(Before + @"(?:" + string.Join("|", numbers) + @")" + After, options, TimeSpan.FromSeconds(5));
        }

        var shaped = list.Where(IsCodeLike).ToList();
        // The shape check only starts when at least 60% of ids look like codes: 6 code-like out of
        // 10 qualifies, 5 does not.
        if (list.Count > 0 && shaped.Count * 10 >= list.Count * 6)
        {
            var shapes = shaped.Select(Shape).Distinct(StringComparer.Ordinal).Take(40).ToList();
            _shaped = new Regex(Before + @"(?:" + string.Join("|", shapes) + @")" + After, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>Known ids and numbers inside a frame run, in the order they occur in the text.</summary>
    public IEnumerable<(int Index, int Length, string Text)> Find(string? text)
    {
        if (string.IsNullOrEmpty(text) || _known is null && _numbers is null)
        {
            yield break;
        }
        // The known ids' occurrences in this text, as (index, length, canonical id).
        var found = new List<(int Index, int Length, string Text)>();
        foreach (Match match in _known?.Matches(text) ?? Enumerable.Empty<Match>())
        {
            // Match text can differ in case from the stored id, so the stored spelling is the one
            // returned.
            var id = _ids.First(candidate => string.Equals(candidate, match.Value, StringComparison.OrdinalIgnoreCase));
            found.Add((match.Index, match.Length, id));
        }
        // Numbers shaped like a frame run's and inside it; a number overlapping an id found
        // above is that id.
        foreach (Match match in _numbers?.Matches(text) ?? Enumerable.Empty<Match>())
        {
            // The width pattern only says the shape is right; InRange also checks that the value
            // lies inside a run.
            if (found.Any(known => match.Index < known.Index + known.Length && known.Index < match.Index + match.Length) || !InRange(match.Value))
            {
                continue;
            }
            found.Add((match.Index, match.Length, match.Value));
        }
        foreach (var span in found.OrderBy(span => span.Index))
        {
            yield return span;
        }
    }

    /// <summary>Identifier-shaped spans that are not among the known ids and not in a range.</summary>
    public IEnumerable<string> Strays(string? text)
    {
        if (_shaped is null || string.IsNullOrEmpty(text))
        {
            yield break;
        }
        foreach (Match match in _shaped.Matches(text))
        {
            if (!_ids.Contains(match.Value) && !InRange(match.Value))
            {
                yield return match.Value;
            }
        }
    }

    private bool InRange(string number) => _ranges.Any(range => range.PageOf(number) is not null);

    private static bool IsCodeLike(string id)
    {
        var length = id.Length;
        return length >= 3 && length <= 40 && !id.Any(char.IsWhiteSpace) && id.Any(char.IsDigit);
    }

    private static string Shape(string id)
    {
        var shape = new System.Text.StringBuilder();
        var index = 0;
        while (index < id.Length)
        {
            var start = index;
            if (char.IsLetter(id[index]))
            {
                while (index < id.Length && char.IsLetter(id[index]))
                {
                    index++;
                }
                // AB-0123 becomes \p{L}{2}-\d{4}, matching any two letters, a hyphen and four
                // digits.
                shape.Append(@"\p{L}{").Append(index - start).Append('}');
            }
            else if (char.IsDigit(id[index]))
            {
                while (index < id.Length && char.IsDigit(id[index]))
                {
                    index++;
                }
                shape.Append(@"\d{").Append(index - start).Append('}');
            }
            else
            {
                shape.Append(Regex.Escape(id[index].ToString()));
                index++;
            }
        }
        return shape.ToString();
    }
}
