using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quabelio.Domain;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// A Word document made into a PDF through the Office runner, in a scratch folder of its own that
/// goes when this is disposed. The document itself is only read.
/// </summary>
public sealed class MadePdf : IDisposable
{
    private readonly string _folder;

    private MadePdf(string folder, string path, string? problem) => (_folder, Path, Problem) = (folder, path, problem);

    /// <summary>The PDF made; empty when none was.</summary>
    public string Path { get; }

    /// <summary>Why no PDF was made; null when one was.</summary>
    public string? Problem { get; }

    /// <summary>Whether the PDF was made.</summary>
    public bool IsMade => Problem is null;

    /// <summary>Makes the document into a PDF with Word. With no runner (Word runs on Windows only) it
    /// says Word is needed.</summary>
    public static async Task<MadePdf> MakeAsync(string path, CancellationToken cancel)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } host)
        {
            return new MadePdf(string.Empty, string.Empty,
                $"{System.IO.Path.GetFileName(path)} needs Microsoft Word, on Windows, to be made into a PDF. Save it as a PDF from Word and add that instead.");
        }

        var folder = Scratch.PathFor("made");
        Directory.CreateDirectory(folder);
        using var runner = new IsolatedExcelRunner(host, true);
        var response = await runner.RunAsync(new ConversionRequest
        {
            Kind = ConversionKind.Document,
            SourcePath = path,
            OutputDirectory = folder,
            WorkingDirectory = System.IO.Path.Combine(folder, "word"),
            Settings = ConversionPresets.CreateInsideAnotherDocument(),
        }, cancel).ConfigureAwait(false);

        if (response.Disposition == InputDisposition.Produced && response.OutputPaths.Count > 0)
        {
            return new MadePdf(folder, response.OutputPaths[0], null);
        }

        Scratch.TryDelete(folder);
        return new MadePdf(string.Empty, string.Empty, System.IO.Path.GetFileName(path) + " could not be made into a PDF: "
            + (response.Issues.Count > 0 ? response.Issues[0].Explanation : "Word gave no reason."));
    }

    /// <summary>Removes the scratch folder and the PDF in it.</summary>
    public void Dispose() => Scratch.TryDelete(_folder);
}
