/*
 * Converts one Word document to PDF through Word automation and returns a response that records
 * the outcome, any issues, and SHA-256 hashes of the source taken before and after the work. Run
 * checks the source, optionally copies it to a working directory and clears its internet marker,
 * then opens it in either a caller-supplied or a newly created Word instance. It reports tracked
 * changes and comments, exports to a unique PDF path, and confirms the result by counting its
 * pages. Open and export failures go through Classify, and the finally block closes the document,
 * quits Word only if Run created it, and deletes the working copy.
 */
using System.Runtime.Versioning;
using Quabelio.Domain;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Word;

/// <summary>
/// Converts Word documents to PDF through Word.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WordDocumentConverter
{
    /// <summary>
    /// A null sharedWord makes Run create its own Word, apply the safety policy to it and quit it
    /// afterwards; a non-null one is used as given, gets no policy applied here, and is left
    /// running.
    /// </summary>
    public static ConversionResponse Run(ConversionRequest request, object? sharedWord)
    {
        ArgumentNullException.ThrowIfNull(request);

        string fileName = Path.GetFileName(request.SourcePath);
        // Existence is checked before the extension, so a missing file is reported as missing even
        // when its extension is also wrong.
        if (!File.Exists(request.SourcePath))
        {
            return ConversionResponse.Failure("DOC-SOURCE-MISSING",
                $"The document '{request.SourcePath}' no longer exists.");
        }

        // The case-insensitive comparison lets an upper-case extension match a lower-case entry in
        // the list.
        if (!DocumentTypes.WordExtensions.Contains(Path.GetExtension(request.SourcePath), StringComparer.OrdinalIgnoreCase))
        {
            return ConversionResponse.Failure("DOC-NOT-A-DOCUMENT",
                $"'{fileName}' is not a kind of document Word is used for here.");
        }

        var issues = new List<SerialisableIssue>();
        // Hashed before any copy or open, so it can be compared with the after-hash on every
        // response that carries both.
        string hashBefore = FileHash.Sha256(request.SourcePath);

        Directory.CreateDirectory(request.OutputDirectory);

        string sourceForWord = request.SourcePath;
        // When OpenInPlace is false, Word only ever sees a copy, and only that copy loses its
        // internet marker.
        if (!request.OpenInPlace)
        {
            Directory.CreateDirectory(request.WorkingDirectory);
            sourceForWord = Path.Combine(request.WorkingDirectory, fileName);
            try
            {
                // Overwrite lets a leftover copy with the same file name in the working directory
                // be replaced instead of failing the copy.
                File.Copy(request.SourcePath, sourceForWord, overwrite: true);
            }
            catch (Exception error)
            {
                return ConversionResponse.Failure("DOC-COPY-FAILED",
                    $"A working copy of '{fileName}' could not be made: {error.Message}",
                    "Check that there is free space and that the file is not locked by another program.");
            }

            if (ExcelInterop.RemoveMarkOfTheWeb(sourceForWord))
            {
                issues.Add(new SerialisableIssue(
                    "DOC-MARK-OF-THE-WEB-CLEARED",
                    IssueSeverity.Information,
                    $"'{fileName}' was marked as coming from the internet. The marker was removed from the temporary copy so Word would not open it in Protected View. The original was not changed, and macros were disabled throughout."));
            }
        }

        dynamic? word = null;
        dynamic? document = null;
        // Decides in the finally block whether this call quits Word, so a shared instance survives
        // for the caller's next conversion.
        bool ownsWord = sharedWord == null;

        try
        {
            if (ownsWord)
            {
                var policyWarnings = new List<string>();
                word = WordInterop.Create();
                WordInterop.ApplySafetyPolicy(word, policyWarnings);
                issues.AddRange(policyWarnings.Select(warning => new SerialisableIssue(
                    "DOC-AUTOMATION-POLICY", IssueSeverity.Information, warning)));
            }
            else
            {
                word = sharedWord;
            }

            try
            {
                document = WordInterop.Open(word, sourceForWord);
            }
            catch (Exception error)
            {
                // Returning from inside the try still runs the finally block, so the document,
                // Word and the working copy are cleaned up on this path too.
                return Classify(error, fileName, issues, hashBefore, request.SourcePath);
            }

            ReportMarkup(document, fileName, issues);

            // OutputName, when given, replaces the source's own name. For example, with no
            // OutputName and a source of Report.docx, the stem is built from Report.
            string stem = OutputFiles.SafeStem(
                request.OutputName ?? Path.GetFileNameWithoutExtension(request.SourcePath));
            string pdfPath = OutputFiles.Unique(request.OutputDirectory, stem + ".pdf");

            try
            {
                document.ExportAsFixedFormat(pdfPath, 17, false, 0, 0, 1, 1, 0, false, true, 1, true, true);
            }
            catch (Exception error)
            {
                return Classify(error, fileName, issues, hashBefore, request.SourcePath);
            }

            int pageCount;
            try
            {
                // An InvalidDataException here means the file Word wrote is not accepted as a PDF.
                // The failure response keeps the issues gathered so far and does not list pdfPath
                // as an output.
                pageCount = PdfFacts.CountPages(pdfPath);
            }
            catch (InvalidDataException error)
            {
                var failureResponse = new ConversionResponse
                {
                    Succeeded = false,
                    Disposition = InputDisposition.Failed,
                    SourceSha256Before = hashBefore,
                    SourceSha256After = FileHash.Sha256(request.SourcePath),
                    Issues =
                    [
                        .. issues,
                        new SerialisableIssue("DOC-NO-VALID-PDF", IssueSeverity.Error, error.Message)
                    ],
                };

                return failureResponse;
            }

            return new ConversionResponse
            {
                Succeeded = true,
                Disposition = InputDisposition.Produced,
                OutputPaths = [pdfPath],
                PageCount = pageCount,
                SourceSha256Before = hashBefore,
                SourceSha256After = FileHash.Sha256(request.SourcePath),
                Issues = issues,
            };
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only COM, invalid-operation and platform errors are caught here; any other exception
            // passes on after the finally block runs. This response drops the issues and hashes
            // collected earlier.
            return ConversionResponse.Failure("DOC-WORD-UNAVAILABLE",
                $"Word could not be used to convert '{fileName}': {error.Message}",
                "Check that Microsoft Word is installed and has been opened at least once on this machine.");
        }
        finally
        {
            // Reached whether or not Open succeeded, so document may still be null here.
            WordInterop.Close(document);
            if (ownsWord)
            {
                WordInterop.Quit(word);
            }

            if (!request.OpenInPlace)
            {
                // Only the working copy is deleted; the original is never removed.
                Workspace.Scratch.TryDelete(sourceForWord);
            }
        }
    }

    /// <summary>
    /// Tells the user whether the PDF they get is the whole story. A tracked change or a comment that
    /// is dropped from the PDF without a word is a silent misrepresentation of the original.
    /// </summary>
    private static void ReportMarkup(dynamic document, string name, List<SerialisableIssue> issues)
    {
        // Counted separately, because each property throws on its own — one being unavailable says
        // nothing about the other, and neither may be allowed to fail the conversion.
        int revisions = ExcelInterop.TryInt(() => document.Revisions.Count) ?? 0;

        int comments = ExcelInterop.TryInt(() => document.Comments.Count) ?? 0;

        // A count that could not be read falls back to 0 and so raises no warning. For example, 2
        // revisions and 0 comments give the message part "2 tracked change(s)"; 2 and 1 give "2
        // tracked change(s) and 1 comment(s)".
        if (revisions > 0 || comments > 0)
        {
            var parts = new List<string>();
            if (revisions > 0) parts.Add($"{revisions} tracked change(s)");
            if (comments > 0) parts.Add($"{comments} comment(s)");

            issues.Add(new SerialisableIssue(
                "DOC-HAS-MARKUP",
                IssueSeverity.Warning,
                $"'{name}' contains {string.Join(" and ", parts)}. They appear in the PDF as Word shows them.",
                "Check the PDF shows the version of the document you mean to rely on."));
        }
    }

    /// <summary>Turns a Word failure into the disposition the user will be shown.</summary>
    private static ConversionResponse Classify(Exception exception, string name, List<SerialisableIssue> issues, string? hashBefore, string sourcePath)
    {
        string message = exception.Message;

        string code;
        string text;
        string? advice;

        // The password case is recognised from the exception message text alone; every other
        // failure falls into the generic open-or-export code.
        if (FileProblems.NeedsPassword(message))
        {
            code = "DOC-PASSWORD-REQUIRED";
            text = $"'{name}' is password-protected. No password was supplied, and none is stored.";
            advice = "Open it in Word, save an unprotected copy, and convert that.";
        }
        else
        {
            code = "DOC-OPEN-OR-EXPORT-FAILED";
            text = $"Word could not convert '{name}': {message}";
            advice = "The file may be corrupt, or in a format this version of Word cannot open.";
        }

        // The after-hash goes through SafeHash, so an IOException while rehashing leaves it null
        // instead of replacing the classified failure with a new exception.
        var response = new ConversionResponse
        {
            Succeeded = false,
            Disposition = InputDisposition.Failed,
            SourceSha256Before = hashBefore,
            SourceSha256After = SafeHash(sourcePath),
            Issues =
            [
                .. issues,
                new SerialisableIssue(code, IssueSeverity.Error, text, advice)
            ],
        };

        return response;
    }

    /// <summary>
    /// Only IOException is absorbed and turned into null; any other exception from hashing still
    /// propagates.
    /// </summary>
    private static string? SafeHash(string path)
    {
        try { return FileHash.Sha256(path); }
        catch (IOException) { return null; }
    }
}
