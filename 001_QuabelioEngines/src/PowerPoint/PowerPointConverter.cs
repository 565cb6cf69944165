using Quabelio.Domain;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Quabelio.Engines.PowerPoint;

/// <summary>Converts a presentation into a PDF by letting Microsoft PowerPoint do it.</summary>
[SupportedOSPlatform("windows")]
public static class PowerPointConverter
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Converts one presentation, asking for a copy of PowerPoint and quitting it afterwards.
    /// </summary>
    public static ConversionResponse Run(ConversionRequest request) =>
        Run(request, shared: null);

    /// <summary>A batch shares one PowerPoint: it is slow to start and every extra copy is
    /// one more window to leave behind.</summary>
    internal static ConversionResponse Run(ConversionRequest request, PowerPointInterop.Session? shared)
    {
        ArgumentNullException.ThrowIfNull(request);
        var name = Path.GetFileName(request.SourcePath);
        if (!File.Exists(request.SourcePath))
            return ConversionResponse.Failure("PPT-SOURCE-MISSING",
                $"The presentation '{request.SourcePath}' no longer exists.");
        if (!DocumentTypes.Is(DocumentTypes.PowerPointExtensions, request.SourcePath))
            return ConversionResponse.Failure("PPT-NOT-A-PRESENTATION",
                $"'{name}' is not a kind of presentation PowerPoint is used for here.");

        List<SerialisableIssue> issues = [];
        // Hashed before anything else touches the file so the response can show the source was
        // unchanged.
        var hashBefore = FileHash.Sha256(request.SourcePath);

        Directory.CreateDirectory(request.OutputDirectory);
        Directory.CreateDirectory(request.WorkingDirectory);

        // PowerPoint opens whatever it is given. A copy keeps the original untouched and
        // means the finally block cannot delete someone's document.
        var working = Path.Combine(request.WorkingDirectory, name);
        try
        {
            // Overwrite lets a leftover copy with the same name from an earlier run be replaced
            // instead of failing.
            File.Copy(request.SourcePath, working, overwrite: true);
            // Clears read-only and similar attributes so PowerPoint can open the copy for editing
            // and the later delete can remove it.
            File.SetAttributes(working, FileAttributes.Normal);
        }
        catch (Exception exception)
        {
            return ConversionResponse.Failure("PPT-COPY-FAILED",
                $"A working copy of '{name}' could not be made: {exception.Message}",
                "Check that there is free space and that the file is not locked by another program.");
        }

        // The copy carries the web marker of the original, so PowerPoint would refuse to
        // edit it and convert it in Protected View instead. A temporary file the converter
        // itself wrote is not someone else's document; the original is still left marked.
        if (ExcelInterop.RemoveMarkOfTheWeb(working))
            issues.Add(new SerialisableIssue("PPT-MARK-OF-THE-WEB-CLEARED",
                IssueSeverity.Information,
                $"'{name}' was marked as coming from the internet. The marker was removed " +
                $"from the temporary copy so PowerPoint would not open it in Protected View. " +
                $"The original was not changed, and macros were disabled throughout."));

        PowerPointInterop.Session? session = null;
        dynamic? presentation = null;
        // Decided once up front so the finally block quits only a PowerPoint this call started,
        // never the batch's shared one.
        var ownSession = shared is null;
        try
        {
            if (ownSession)
            {
                List<string> warnings = [];
                session = PowerPointInterop.Create(warnings);
                issues.AddRange(warnings.Select(warning => new SerialisableIssue(
                    "PPT-AUTOMATION-POLICY",
                    IssueSeverity.Information, warning)));
            }
            else
            {
                session = shared;
            }

            try
            {
                presentation = PowerPointInterop.Open(session!, working);
            }
            catch (Exception exception)
            {
                // No password is stored or supplied; the file is left exactly as it is.
                return Classify(exception, name, issues, hashBefore, request.SourcePath);
            }

            // A failed count reads as zero, so an unreadable slide collection ends as
            // PPT-NO-SLIDES rather than a thrown error.
            var slides = ExcelInterop.TryInt(() => presentation.Slides.Count) ?? 0;
            var hiddenByHand = HiddenSlides(presentation, slides);

            if (slides == 0)
                return Failed(issues, hashBefore, request.SourcePath, "PPT-NO-SLIDES",
                    $"'{name}' has no slides, so there is nothing to make pages from.");

            var stem = OutputFiles.SafeStem(
                request.OutputName ?? Path.GetFileNameWithoutExtension(request.SourcePath));
            // A unique name keeps an existing PDF in the output folder from being overwritten; for
            // example a second "Report.pdf" gets a different name.
            var first = OutputFiles.Unique(request.OutputDirectory, stem + ".pdf");

            // 32 is the enumeration value for a fixed PDF file format.
            try
            {
                presentation.SaveAs(first, 32);
            }
            catch (Exception exception)
            {
                return Classify(exception, name, issues, hashBefore, request.SourcePath);
            }

            int pages;
            try
            {
                // Counting pages from the written file checks what PowerPoint actually produced
                // rather than what it claims.
                pages = PdfFacts.CountPages(first);
            }
            catch (InvalidDataException exception)
            {
                return Failed(issues, hashBefore, request.SourcePath, "PPT-NO-VALID-PDF", exception.Message);
            }

            // PowerPoint leaves hidden slides out of the PDF with no way to ask it to keep
            // them. Say so, and say how many were left out.
            if (pages == slides - hiddenByHand.Count && hiddenByHand.Count > 0)
            {
                issues.Add(new SerialisableIssue("PPT-HIDDEN-SLIDES-LEFT-OUT",
                    IssueSeverity.Warning,
                    $"'{name}' has {Slides(hiddenByHand.Count)} hidden in the slide show ({Numbers(hiddenByHand)}). PowerPoint leaves hidden slides out of a PDF, so the PDF has {Slides(pages)}, not {slides.ToString(Culture)}.",
                    "Unhide those slides in PowerPoint and add the presentation again if they should be in."));
            }
            else if (pages != slides)
            {
                // The hidden count is still quoted in the failure so a reader can see it did not
                // account for the difference.
                string hidden = hiddenByHand.Count > 0
                    ? $", {hiddenByHand.Count.ToString(Culture)} of them hidden,"
                    : string.Empty;

                return Failed(issues, hashBefore, request.SourcePath, "PPT-PAGES-DO-NOT-MATCH",
                    $"'{name}' has {Slides(slides)}{hidden} but the PDF PowerPoint wrote has " +
                    $"{pages.ToString(Culture)} page{(pages == 1 ? string.Empty : "s")}.");
            }

            return new ConversionResponse
            {
                Succeeded = true,
                Disposition = InputDisposition.Produced,
                OutputPaths = [first],
                PageCount = pages,
                SourceSha256Before = hashBefore,
                SourceSha256After = FileHash.Sha256(request.SourcePath),
                Issues = issues
            };
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or PlatformNotSupportedException)
        {
            return ConversionResponse.Failure("PPT-POWERPOINT-UNAVAILABLE",
                $"PowerPoint could not be used to convert '{name}': {exception.Message}",
                "Check that Microsoft PowerPoint is installed and has been opened at least once on this machine.");
        }
        finally
        {
            // Close runs before Quit so the presentation is released while its application still
            // exists. A shared session is left running for the rest of the batch.
            PowerPointInterop.Close(presentation);
            if (ownSession) PowerPointInterop.Quit(session);
            // Only the working copy is deleted; the original path is never passed here.
            Scratch.TryDelete(working);
        }
    }

    /// <summary>1-based indices of slides PowerPoint counts as hidden.</summary>
    private static List<int> HiddenSlides(dynamic presentation, int slides)
    {
        List<int> hidden = [];
        for (var index = 1; index <= slides; index++)
        {
            try
            {
                dynamic slide = presentation.Slides.Item(index);
                try
                {
                    // PowerPoint reports true as -1 (msoTrue), so only that value counts as
                    // hidden; any other value is treated as visible.
                    if ((int)slide.SlideShowTransition.Hidden == -1) hidden.Add(index);
                }
                finally { ExcelInterop.Release(slide); }
            }
            catch (COMException)
            {
            }
        }
        return hidden;
    }

    private static string Slides(int count) =>
        count.ToString(Culture) + " slide" + (count == 1 ? string.Empty : "s");

    private static string Numbers(IReadOnlyList<int> slides)
    {
        var which = slides.Count == 1 ? "slide " : "slides ";
        return which + string.Join(", ", slides.Select(slide => slide.ToString(Culture)));
    }

    /// <summary>
    /// Any failure after the working copy exists is reported as failed, with the
    /// issues gathered so far kept ahead of the error.
    /// </summary>
    private static ConversionResponse Failed(List<SerialisableIssue> issues, string hashBefore,
        string sourcePath, string rule, string explanation) => new()
        {
            Succeeded = false,
            Disposition = InputDisposition.Failed,
            SourceSha256Before = hashBefore,
            SourceSha256After = SafeHash(sourcePath),
            Issues = [.. issues, new SerialisableIssue(rule, IssueSeverity.Error, explanation)]
        };

    private static ConversionResponse Classify(Exception exception, string name, List<SerialisableIssue> issues,
        string hashBefore, string sourcePath)
    {
        var message = exception.Message;
        // Password protection is recognised only from the text of the exception message.
        var needsPassword = FileProblems.NeedsPassword(message);

        return new ConversionResponse
        {
            Succeeded = false,
            Disposition = InputDisposition.Failed,
            SourceSha256Before = hashBefore,
            SourceSha256After = SafeHash(sourcePath),
            Issues = [.. issues, needsPassword
                ? new SerialisableIssue("PPT-PASSWORD-REQUIRED", IssueSeverity.Error,
                    $"'{name}' is password-protected. No password was supplied, and none is stored.",
                    "Open it in PowerPoint, save an unprotected copy, and add that.")
                : new SerialisableIssue("PPT-OPEN-OR-EXPORT-FAILED", IssueSeverity.Error,
                    $"PowerPoint could not convert '{name}': {message}",
                    "The file may be damaged or password-protected, or in a format this version of PowerPoint cannot open.")]
        };
    }

    /// <summary>The source actually hashed before it is reported; never a constant.</summary>
    internal static string? SafeHash(string path)
    {
        try { return FileHash.Sha256(path); }
        catch (IOException) { return null; }
    }
}
