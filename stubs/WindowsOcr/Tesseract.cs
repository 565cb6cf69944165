// Part of the stand-in for Windows' Windows.Media.Ocr: runs Debian's tesseract program (package
// tesseract-ocr) to list its languages and to read a picture's words with their boxes.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Windows.Media.Ocr;

internal static class Tesseract
{
    internal sealed record Word(string Text, int Left, int Top, int Width, int Height);

    private static readonly Lazy<Dictionary<string, string>> Installed = new(ListLanguages);

    /// <summary>Tesseract's languages by tag, e.g. "en-US" for "eng".</summary>
    internal static Dictionary<string, string> Languages => Installed.Value;

    /// <summary>The picture's words, in tesseract's lines (each block, paragraph and line number).</summary>
    internal static async Task<List<List<Word>>> ReadAsync(string picture, string code)
    {
        string tsv = await RunAsync(picture, "stdout", "-l", code, "tsv").ConfigureAwait(false);
        List<List<Word>> lines = [];
        (string, string, string, string)? current = null;

        // Columns: level page block par line word left top width height conf text; level 5 is a word.
        foreach (string row in tsv.Split('\n').Skip(1))
        {
            string[] cells = row.TrimEnd('\r').Split('\t', 12);
            if (cells.Length < 12 || cells[0] != "5" || string.IsNullOrWhiteSpace(cells[11])) continue;

            (string, string, string, string) line = (cells[1], cells[2], cells[3], cells[4]);
            if (line != current)
            {
                lines.Add([]);
                current = line;
            }

            lines[^1].Add(new Word(cells[11].Trim(), int.Parse(cells[6], CultureInfo.InvariantCulture),
                int.Parse(cells[7], CultureInfo.InvariantCulture), int.Parse(cells[8], CultureInfo.InvariantCulture),
                int.Parse(cells[9], CultureInfo.InvariantCulture)));
        }

        return lines;
    }

    private static Dictionary<string, string> ListLanguages()
    {
        Dictionary<string, string> languages = new(StringComparer.OrdinalIgnoreCase);
        string list;

        try
        {
            list = RunAsync("--list-langs").GetAwaiter().GetResult();
        }
        catch (Win32Exception)
        {
            // No tesseract program: like Windows with no text recognition installed.
            return languages;
        }

        // The first line says where the data is; "osd" (page layout) and "equ" (formulas) are no languages.
        foreach (string code in list.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1))
        {
            if (code is "osd" or "equ" || code.Contains('/')) continue;
            if (TagOf(code) is { } tag) languages.TryAdd(tag, code);
        }

        return languages;
    }

    /// <summary>
    /// A tag for a tesseract code: "eng" gives "en-US", "deu" "de-DE", "chi_sim" "zh-Hans", "srp_latn"
    /// "sr-Latn", "deu_frak" "de-Latf" (Fraktur); other variants such as "chi_sim_vert" get none. A code
    /// .NET does not know stays as it is.
    /// </summary>
    private static string? TagOf(string code)
    {
        string[] parts = code.Split('_');
        string? language = parts[0] == "chi" ? "zh" : CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .Where(culture => culture.ThreeLetterISOLanguageName == parts[0])
            .Select(culture => culture.Name).OrderBy(name => name.Length).FirstOrDefault();

        if (language is null) return parts.Length == 1 ? code : null;

        if (parts.Length == 1)
        {
            string specific = CultureInfo.CreateSpecificCulture(language).Name;
            return specific.Length > 0 ? specific : language;
        }

        string? script = parts[1] switch
        {
            "sim" => "Hans",
            "tra" => "Hant",
            "frak" => "Latf",
            { Length: 4 } name => char.ToUpperInvariant(name[0]) + name[1..],
            _ => null,
        };

        return parts.Length == 2 && script is not null ? language + "-" + script : null;
    }

    private static async Task<string> RunAsync(params string[] arguments)
    {
        ProcessStartInfo start = new("tesseract")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        foreach (string argument in arguments) start.ArgumentList.Add(argument);

        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);

        return process.ExitCode == 0
            ? await output.ConfigureAwait(false)
            : throw new InvalidOperationException("tesseract failed: " + (await error.ConfigureAwait(false)).Trim());
    }
}
