using System.Diagnostics;
using System.Text.Json;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Ocr;

/// <summary>
/// Reads pictures with the text recognition built into Windows, through the helper program
/// (Quabelio.Ocr) run as a process of its own: the pictures are listed in <c>pictures.txt</c>, the
/// helper writes what it read to <c>result.json</c>, and that answer is handed back.
/// Exit codes: 0 read, 1 failed with the answer written, 2 wrong usage, 3 language not installed.
/// </summary>
public sealed class WindowsOcrEngine(string helper) : IOcrEngine
{
    /// <summary>The names the built helper goes by: Windows' program, the program elsewhere, and
    /// the bare assembly, run through <c>dotnet</c>.</summary>
    private static readonly string[] HelperNames = ["Quabelio.Ocr.exe", "Quabelio.Ocr", "Quabelio.Ocr.dll"];

    /// <summary>The helper's answers are camelCase.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The language tag to read in; empty means English.</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>
    /// The helper's path: the hint itself when it is the helper, else the helper in the hinted
    /// folder or beside this program; null when there is none.
    /// </summary>
    public static string? FindHelper(string? hint = null)
    {
        if (hint is not null && File.Exists(hint))
        {
            return Path.GetFullPath(hint);
        }

        string[] folders = hint is not null && Directory.Exists(hint) ? [hint, AppContext.BaseDirectory] : [AppContext.BaseDirectory];
        return folders.SelectMany(folder => HelperNames.Select(name => Path.Combine(folder, name)))
            .Where(File.Exists).Select(Path.GetFullPath).FirstOrDefault();
    }

    /// <summary>The languages the helper can read, as tag and name; empty when it cannot say.</summary>
    public static async Task<IReadOnlyList<(string Tag, string Name)>> LanguagesAsync(string helper)
    {
        var folder = Scratch.PathFor("ocr-languages");
        Directory.CreateDirectory(folder);
        try
        {
            var result = Path.Combine(folder, "result.json");
            var (exit, _) = await RunAsync(helper, ["--languages", result], CancellationToken.None).ConfigureAwait(false);
            if (exit != 0 || !File.Exists(result))
            {
                return [];
            }

            var installed = JsonSerializer.Deserialize<List<Installed>>(await File.ReadAllTextAsync(result).ConfigureAwait(false), Json) ?? [];
            return [.. installed.Select(language => (language.Tag, language.Name))];
        }
        catch (Exception error) when (error is IOException or JsonException or System.ComponentModel.Win32Exception)
        {
            return [];
        }
        finally
        {
            Scratch.TryDelete(folder);
        }
    }

    /// <inheritdoc/>
    public async Task<OcrBatch> ReadAsync(IReadOnlyList<string> pictures, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pictures);

        var folder = Scratch.PathFor("ocr");
        Directory.CreateDirectory(folder);
        try
        {
            var list = Path.Combine(folder, "pictures.txt");
            var result = Path.Combine(folder, "result.json");
            await File.WriteAllLinesAsync(list, pictures.Select(Path.GetFullPath), cancellationToken).ConfigureAwait(false);

            List<string> arguments = [list, result];
            if (Language.Length > 0)
            {
                arguments.Add(Language);
            }

            var (exit, errors) = await RunAsync(helper, arguments, cancellationToken).ConfigureAwait(false);

            // 0, 1 and 3 all leave an answer; 2 (wrong usage) and a crash leave none.
            if (exit is not (0 or 1 or 3) || !File.Exists(result))
            {
                return new OcrBatch
                {
                    Problem = "The text-recognition helper stopped without an answer (exit code " + exit + ")"
                        + (errors.Trim().Length > 0 ? ": " + errors.Trim() : "."),
                };
            }

            var answer = JsonSerializer.Deserialize<Answer>(await File.ReadAllTextAsync(result, cancellationToken).ConfigureAwait(false), Json);
            if (answer is null || exit != 0)
            {
                return new OcrBatch { Problem = answer?.Problem ?? "The text recognition failed." };
            }

            return new OcrBatch
            {
                Language = answer.Language ?? string.Empty,
                Problem = answer.Problem,
                Pages =
                [
                    .. (answer.Pages ?? []).Select(page => new OcrPage(page.Width, page.Height,
                    [
                        .. (page.Lines ?? []).Select(line => new OcrLine(
                            [.. line.Words.Select(word => new OcrWord(word.Text, word.X, word.Y, word.Width, word.Height))])),
                    ])),
                ],
            };
        }
        catch (Exception error) when (error is IOException or JsonException or System.ComponentModel.Win32Exception)
        {
            return new OcrBatch { Problem = "The text-recognition helper could not be run: " + error.Message };
        }
        finally
        {
            Scratch.TryDelete(folder);
        }
    }

    /// <summary>Runs the helper to its end (a bare assembly through <c>dotnet</c>) and gives its exit
    /// code and what it wrote to standard error. Cancelling ends it.</summary>
    private static async Task<(int Exit, string Errors)> RunAsync(string helper, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var dll = helper.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        var start = new ProcessStartInfo(dll ? "dotnet" : helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        if (dll)
        {
            start.ArgumentList.Add(helper);
        }

        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new IOException("The text-recognition helper did not start.");
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        return (process.ExitCode, await errors.ConfigureAwait(false));
    }

    private sealed record Answer(string? Language, string? Problem, List<AnswerPage>? Pages);

    private sealed record AnswerPage(int Width, int Height, string? Problem, List<AnswerLine>? Lines);

    private sealed record AnswerLine(List<AnswerWord> Words);

    private sealed record AnswerWord(string Text, double X, double Y, double Width, double Height);

    private sealed record Installed(string Tag, string Name);
}
