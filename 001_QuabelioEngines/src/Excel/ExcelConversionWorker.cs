/*
 * Keeps Office applications running across many conversions so each request does not pay to start
 * one. Start launches the application for the first expected kind, and Convert starts the others
 * on first use. Convert then reads a JSON request, hands it to the matching converter and writes
 * the JSON response. After a successful write, NothingLeftOpen checks that no application still
 * holds a document, and Dispose quits whatever was started.
 */
using Quabelio.Engines.PowerPoint;
using Quabelio.Engines.Word;

namespace Quabelio.Engines.Excel;

/// <summary>
/// A helper that stays alive between conversions, starting Excel, Word or
/// PowerPoint as the requests it receives need them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ExcelConversionWorker : IDisposable
{
    /// <summary>
    /// Excel and Word are held as plain objects and reached through late-bound calls; null means
    /// that application has not been started yet.
    /// </summary>
    private object? _excel;
    private object? _word;
    private PowerPointInterop.Session? _powerPoint;
    private bool _disposed;
    /// <summary>
    /// Path of the last converted presentation, the only PowerPoint document NothingLeftOpen looks
    /// for.
    /// </summary>
    private string? _lastPresentation;

    /// <summary>
    /// Only the application matching first is started here, and any kind other than Document or
    /// Presentation starts Excel. The returned warnings come from starting it and applying its
    /// safety policy.
    /// </summary>
    public IReadOnlyList<string> Start(ConversionKind first = ConversionKind.Workbook)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var warnings = new List<string>();
        if (first == ConversionKind.Document) { _word = StartWord(warnings); }
        else if (first == ConversionKind.Presentation) { _powerPoint = PowerPointInterop.Create(warnings); }
        else { _excel = StartExcel(warnings); }
        return warnings;
    }

    private static object StartExcel(List<string> warnings)
    {
        var excel = ExcelInterop.Create();
        ExcelInterop.ApplySafetyPolicy(excel, warnings);
        return excel;
    }

    private static object StartWord(List<string> warnings)
    {
        var word = WordInterop.Create();
        WordInterop.ApplySafetyPolicy(word, warnings);
        return word;
    }

    public bool Convert(string requestPath, string responsePath, out string problem)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        problem = string.Empty;
        ConversionResponse response;
        try
        {
            var request = ConversionJson.Deserialise<ConversionRequest>(File.ReadAllText(requestPath))
                ?? throw new InvalidDataException("The conversion request could not be read.");
            var warnings = new List<string>();
            if (request.Kind == ConversionKind.Document)
            {
                _word ??= StartWord(warnings);
                response = WordDocumentConverter.Run(request, _word);
            }
            else if (request.Kind == ConversionKind.Presentation)
            {
                _powerPoint ??= PowerPointInterop.Create(warnings);
                response = PowerPointConverter.Run(request, _powerPoint);
                // Recorded only after Run returns without throwing, as the working-directory path
                // that carries the source's file name.
                _lastPresentation = Path.Combine(request.WorkingDirectory, Path.GetFileName(request.SourcePath));
            }
            else
            {
                _excel ??= StartExcel(warnings);
                response = ExcelWorkbookConverter.Run(request, _excel);
            }
        }
        catch (Exception ex)
        {
            // The failure response is still written so the caller finds a result file. The method
            // reports false even when that write succeeds, and a failed write replaces problem
            // with the write error.
            problem = ex.Message;
            response = ConversionResponse.Failure("XL-HOST-EXCEPTION",
                "The conversion helper failed: " + ex.Message);
            TryWrite(responsePath, response, ref problem);
            return false;
        }

        if (!TryWrite(responsePath, response, ref problem)) return false;

        // A worker still holding a document reports its file as locked to the
        // next conversion through the same helper.
        if (!NothingLeftOpen())
        {
            problem = "Excel, Word or PowerPoint was still holding a file open after the conversion finished.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Closing the finished file is not enough; the helper checks that no
    /// application still has a document open. Instances with no open document
    /// have nothing left to hold.
    /// </summary>
    public bool NothingLeftOpen()
    {
        // Any exception while querying counts as something still open, which makes Convert return
        // false.
        try
        {
            // A failed count yields null and is treated as zero open workbooks.
            var excelOpen = _excel is null ? 0
                : ExcelInterop.TryInt(() => ((dynamic)_excel).Workbooks.Count) ?? 0;
            var presentationOpen = _lastPresentation is not null
                && PowerPointInterop.IsOpen(_powerPoint, _lastPresentation);
            return excelOpen == 0 && WordInterop.OpenDocumentCount(_word) == 0 && !presentationOpen;
        }
        catch { return false; }
    }

    /// <summary>
    /// A failed write overwrites any earlier problem text, so the write error is what the caller
    /// sees.
    /// </summary>
    private static bool TryWrite(string responsePath, ConversionResponse response, ref string problem)
    {
        try { File.WriteAllText(responsePath, ConversionJson.Serialise(response)); return true; }
        catch (Exception ex) { problem = "The result could not be written: " + ex.Message; return false; }
    }

    public void Dispose()
    {
        // Safe to call more than once; once the flag is set, Start and Convert throw
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        ExcelInterop.Quit(_excel);
        _excel = null;
        WordInterop.Quit(_word);
        _word = null;
        PowerPointInterop.Quit(_powerPoint);
        _powerPoint = null;
    }
}
