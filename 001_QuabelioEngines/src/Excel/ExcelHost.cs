/*
 * Recognises the command-line modes that run this program as an Office conversion helper. One-shot
 * mode converts a single request file and exits with a code taken from the response. Serve mode
 * keeps one ExcelConversionWorker answering instructions from standard input, writing READY, DONE
 * or SPENT on standard output and diagnostics on standard error. TryRun returns false for any
 * other arguments so the caller can handle them.
 */
using System.Text;
using System.Text.Json;

namespace Quabelio.Engines.Excel;

public static class ExcelHost
{
    public static bool TryRun(string[] args, out int exitCode)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Expects exactly --convert, request path, --response, response path at the start; any
        // further arguments are ignored.
        if (args.Length >= 4 && args[0] == "--convert" && args[2] == "--response")
        {
            exitCode = RunIsolatedConversion(args[1], args[3]);
            return true;
        }

        if (args.Length >= 1 && args[0] == "--serve")
        {
            // Any second argument other than word or powerpoint, or none at all, starts Excel
            // first.
            var mode = args.Length < 2 ? ConversionKind.Workbook
                : args[1] == "word" ? ConversionKind.Document
                : args[1] == "powerpoint" ? ConversionKind.Presentation
                : ConversionKind.Workbook;
            exitCode = Serve(Console.In, Console.Out, Console.Error, mode);
            return true;
        }

        // Returning false with exit code zero tells the caller these arguments are not handled
        // here.
        exitCode = 0;
        return false;
    }

    /// <summary>
    /// Exit codes: 0 for success, 1 for a failed start or conversion, 3 when serving off Windows.
    /// </summary>
    private const int Success = 0;
    private const int Failed = 1;
    private const int Unsupported = 3;

    private static int Serve(TextReader input, TextWriter output, TextWriter errors, ConversionKind first)
    {
        if (!OperatingSystem.IsWindows())
        {
            errors.WriteLine("Conversion with Office requires Windows.");
            return Unsupported;
        }

        // The using declaration disposes the worker, quitting its applications, on every return
        // including the failed start below.
        using var worker = new ExcelConversionWorker();
        try
        {
            // Warnings raised while starting are announced before READY, so
            // the caller can tell apart "unavailable" reasons instead of
            // guessing from the absence of a handshake.
            foreach (var warning in worker.Start(first)) errors.WriteLine(warning);
        }
        catch (Exception ex)
        {
            errors.WriteLine((first == ConversionKind.Document ? "Word" :
                first == ConversionKind.Presentation ? "PowerPoint" : "Excel")
                + " could not be started: " + ex.Message);
            return Failed;
        }
        output.WriteLine("READY");
        output.Flush();

        string? instruction;
        while ((instruction = input.ReadLine()) is not null)
        {
            instruction = instruction.Trim();
            if (instruction.Length == 0) continue;
            // QUIT matches case-sensitively after trimming; end of input also ends the loop.
            if (string.Equals(instruction, "QUIT", StringComparison.Ordinal)) break;

            // Each instruction is requestPath|responsePath split at the first bar: "a.json|b.json"
            // gives split 6 and two paths. A missing bar (-1), a leading bar (0) or a trailing bar
            // leaves a path empty and is rejected.
            var split = instruction.IndexOf('|', StringComparison.Ordinal);
            if (split <= 0 || split == instruction.Length - 1)
            {
                errors.WriteLine("Malformed instruction: " + instruction);
                output.WriteLine("SPENT");
                output.Flush();
                break;
            }

            bool ok = worker.Convert(instruction[..split], instruction[(split + 1)..], out var problem);
            if (!ok && problem.Length > 0) errors.WriteLine(problem);
            output.WriteLine(ok ? "DONE" : "SPENT");
            output.Flush();
            if (!ok)
            {
                // This instance is no longer trustworthy after the reported
                // condition. The caller will spawn a replacement for later work.
                break;
            }
        }
        // Serving reports success even after stopping on SPENT, since each failure was already
        // signalled per instruction.
        return Success;
    }

    /// <summary>
    /// Converts one request without a lasting worker. Off Windows it writes a failure response
    /// rather than returning the Unsupported code, so the caller still gets a result file whenever
    /// writing succeeds.
    /// </summary>
    private static int RunIsolatedConversion(string requestPath, string responsePath)
    {
        ConversionResponse response;
        try
        {
            var request = ConversionJson.Deserialise<ConversionRequest>(File.ReadAllText(requestPath))
                ?? throw new InvalidDataException("The conversion request could not be read.");
            response = OperatingSystem.IsWindows()
                ? (request.Kind == ConversionKind.Document
                    ? Word.WordDocumentConverter.Run(request, null)
                    : request.Kind == ConversionKind.Presentation
                        ? PowerPoint.PowerPointConverter.Run(request)
                        : ExcelWorkbookConverter.Run(request))
                : ConversionResponse.Failure("XL-NOT-WINDOWS", "Conversion with Office requires Windows.");
        }
        catch (Exception ex)
        {
            response = ConversionResponse.Failure("XL-HOST-EXCEPTION",
                "The conversion helper failed: " + ex.Message);
        }

        try
        {
            File.WriteAllText(responsePath, ConversionJson.Serialise(response));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("The result could not be written: " + ex.Message);
            return Failed;
        }
        // The exit code follows the response's Succeeded flag, so a written failure response still
        // exits with 1.
        return response.Succeeded ? Success : Failed;
    }
}
