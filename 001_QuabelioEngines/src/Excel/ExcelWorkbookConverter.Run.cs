/*
 * Converts one Excel workbook to PDF in a fixed order: check the request, hash the source, copy
 * it, open the copy in Excel, inspect it, choose sheets, set up their pages, and export. Expected
 * failures come back as a ConversionResponse carrying a code, not as exceptions. Checks made
 * before Excel starts return at once. Later failures go through Failed, so the issues gathered so
 * far and both hashes are kept. The Excel and workbook COM objects live in locals shared by the
 * try and its finally, so every path out of the try closes the workbook, quits only an Excel
 * started here, and deletes the working copy.
 */
using System.Runtime.InteropServices;
using Quabelio.Domain;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Excel;

public static partial class ExcelWorkbookConverter
{
    /// <summary>Converts one workbook, starting Excel for it and quitting it afterwards.</summary>
    public static ConversionResponse Run(ConversionRequest request) => Run(request, null);

    /// <summary>
    /// Converts one workbook in the steps the other parts hold: open a working copy, inspect it,
    /// set up each chosen sheet's page, export. A shared Excel belongs to the caller and is left
    /// running; the source itself is only ever read.
    /// </summary>
    public static ConversionResponse Run(ConversionRequest request, object? sharedExcel)
    {
        ArgumentNullException.ThrowIfNull(request);
        var name = Path.GetFileName(request.SourcePath);
        if (!File.Exists(request.SourcePath))
            return ConversionResponse.Failure("XL-SOURCE-MISSING", $"The workbook '{request.SourcePath}' no longer exists.");
        if (!DocumentTypes.Is(DocumentTypes.ExcelExtensions, request.SourcePath))
            return ConversionResponse.Failure("XL-NOT-A-WORKBOOK", $"'{name}' is not a kind of workbook Excel is used for here.");
        // Policy is optional, and a null policy adds no problems. All problems from both sources
        // are joined into one message with spaces, so "A." and "B." become "A. B.".
        List<string> problems = [.. request.Settings.Validate(), .. request.Policy?.Validate() ?? []];
        if (problems.Count > 0)
            return ConversionResponse.Failure("XL-SETTINGS-INVALID", string.Join(" ", problems));
        // This runs on the source before any copy or Excel exists, so a protected workbook fails
        // without starting Excel.
        if (WorkbookLocks.IsEncrypted(request.SourcePath))
            return ConversionResponse.Failure("XL-PASSWORD-REQUIRED",
                $"'{name}' is password-protected. No password was supplied, and none is stored.",
                "Open it in Excel, save an unprotected copy, and convert that.");

        // Issues are collected across every later step and returned with success and with most
        // failures alike.
        List<SerialisableIssue> issues = [];
        // Hashed before anything else touches the file, so the response shows it was unchanged.
        var hashBefore = FileHash.Sha256(request.SourcePath);
        // CreateDirectory leaves a directory that already exists alone, so repeated runs into the
        // same folders work.
        Directory.CreateDirectory(request.OutputDirectory);
        Directory.CreateDirectory(request.WorkingDirectory);

        // Excel changes the page setup of what it opens, so it opens a copy, never the original.
        var working = Path.Combine(request.WorkingDirectory, name);
        try
        {
            // With overwrite set, a copy left by an earlier run under the same name is replaced.
            // Resetting the attributes clears any read-only flag copied from the source, which
            // would otherwise block a later overwrite or deletion of the copy.
            File.Copy(request.SourcePath, working, overwrite: true);
            File.SetAttributes(working, FileAttributes.Normal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This returns before Excel is involved, so the finally below is not reached.
            return ConversionResponse.Failure("XL-COPY-FAILED",
                $"A working copy of '{name}' could not be made: {exception.Message}",
                "Check that there is free space and that the file is not locked by another program.");
        }
        if (ExcelInterop.RemoveMarkOfTheWeb(working))
            issues.Add(new SerialisableIssue("XL-MARK-OF-THE-WEB-CLEARED", IssueSeverity.Information,
                $"'{name}' was marked as coming from the internet. The marker was removed from the temporary copy so Excel would not open it in Protected View. The original was not changed, and macros were disabled throughout."));

        // The finally tests sharedExcel, not excel, to decide ownership, so a caller's instance is
        // never quit here.
        object? excel = sharedExcel;
        object? workbook = null;
        try
        {
            // A fresh Excel gets the safety policy, and any warnings from applying it are kept as
            // Information issues.
            if (sharedExcel is null)
            {
                List<string> warnings = [];
                excel = ExcelInterop.Create();
                ExcelInterop.ApplySafetyPolicy(excel, warnings);
                issues.AddRange(warnings.Select(warning => new SerialisableIssue("XL-AUTOMATION-POLICY", IssueSeverity.Information, warning)));
            }

            // A password-related message yields XL-PASSWORD-REQUIRED. Any other error except
            // OutOfMemoryException becomes XL-OPEN-FAILED. workbook stays null, so the finally
            // closes nothing.
            try { workbook = ExcelInterop.OpenWorkbook(excel!, working); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return Failed(issues, hashBefore, request.SourcePath, FileProblems.NeedsPassword(exception.Message)
                    ? new SerialisableIssue("XL-PASSWORD-REQUIRED", IssueSeverity.Error,
                        $"'{name}' is password-protected. No password was supplied, and none is stored.",
                        "Open it in Excel, save an unprotected copy, and convert that.")
                    : new SerialisableIssue("XL-OPEN-FAILED", IssueSeverity.Error,
                        $"Excel could not open '{name}': {exception.Message}",
                        "The file may be damaged, or in a format this version of Excel cannot open."));
            }

            WorkbookInspection inspection = Inspect(workbook!, request.SourcePath, hashBefore, issues);
            // An inspect-only request stops before page setup and export. It reports Pending with
            // the source hashed again.
            if (request.InspectOnly)
                return new ConversionResponse
                {
                    Succeeded = true,
                    Disposition = InputDisposition.Pending,
                    Inspection = inspection,
                    Issues = issues,
                    SourceSha256Before = hashBefore,
                    SourceSha256After = FileHash.Sha256(request.SourcePath),
                };

            // Empty sheets are always dropped. Any scope other than AllSheets or NamedSheets keeps
            // only visible sheets. Names match without regard to case, so a chosen "summary"
            // selects a sheet called "Summary".
            var selected = inspection.Sheets.Where(sheet => !sheet.IsEmpty && request.Settings.SheetScope switch
            {
                SheetScope.AllSheets => true,
                SheetScope.NamedSheets => request.Settings.SheetNames.Contains(sheet.Name, StringComparer.OrdinalIgnoreCase),
                _ => sheet.IsVisible,
            }).ToList();
            if (selected.Count == 0)
                return Failed(issues, hashBefore, request.SourcePath, new SerialisableIssue("XL-NOTHING-TO-PRINT", IssueSeverity.Error,
                    $"'{name}' has no sheet with anything to print among those chosen."), inspection);

            // Setup hands back the sheets it measured, keyed by name, together with the sheets it
            // excluded and the papers that export uses.
            PageSetupOutcome setup = ApplyPageSetup(excel!, workbook!, selected, request.Settings, request.Policy, issues);
            // The inspection reported back carries each sheet as measured and solved during setup.
            inspection = inspection with
            {
                Sheets = [.. inspection.Sheets.Select(sheet => setup.Measured.GetValueOrDefault(sheet.Name) ?? sheet)],
            };
            // Sheets that setup excluded are dropped here. The rest use their measured version
            // where one exists and fall back to the inspected one.
            var printed = selected.Where(sheet => !setup.Excluded.Contains(sheet.Name))
                .Select(sheet => setup.Measured.GetValueOrDefault(sheet.Name) ?? sheet).ToList();
            if (printed.Count == 0)
                return Failed(issues, hashBefore, request.SourcePath, new SerialisableIssue("XL-ALL-SHEETS-BELOW-FLOOR", IssueSeverity.Error,
                    $"No sheet of '{name}' can print above your floor, and the rules leave such sheets out, so there is nothing to print.",
                    "Allow another adjustment, lower the floor, or choose to convert and flag."), inspection);

            IReadOnlyList<string> written;
            // Only COM, invalid-data and IO errors from export are reported as XL-EXPORT-FAILED.
            // Other exceptions reach the outer catch or propagate.
            try { written = Export(workbook!, request, printed, setup.Papers, issues); }
            catch (Exception exception) when (exception is COMException or InvalidDataException or IOException)
            {
                return Failed(issues, hashBefore, request.SourcePath, new SerialisableIssue("XL-EXPORT-FAILED", IssueSeverity.Error,
                    $"Excel could not make a PDF of '{name}': {exception.Message}",
                    "Check the printer settings in Excel, or try the workbook with fewer sheets chosen."), inspection);
            }

            // Writing no file counts as failure even without an exception. The page count is read
            // from the first output file only.
            return new ConversionResponse
            {
                Succeeded = written.Count > 0,
                Disposition = written.Count > 0 ? InputDisposition.Produced : InputDisposition.Failed,
                OutputPaths = written,
                PageCount = written.Count > 0 ? PdfFacts.CountPages(written[0]) : 0,
                Inspection = inspection,
                Issues = issues,
                SourceSha256Before = hashBefore,
                SourceSha256After = FileHash.Sha256(request.SourcePath),
            };
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or PlatformNotSupportedException)
        {
            // This response has neither the gathered issues nor the hashes, unlike the ones built
            // through Failed.
            return ConversionResponse.Failure("XL-EXCEL-UNAVAILABLE",
                $"Excel could not be used to convert '{name}': {exception.Message}",
                "Check that Microsoft Excel is installed and has been opened at least once on this machine.");
        }
        finally
        {
            // The workbook is closed without saving before Excel is quitted; a shared Excel is left
            // running for the rest of the batch.
            if (workbook is not null) ExcelInterop.CloseWorkbook(workbook);
            // The working copy is deleted only after the workbook is closed and any owned Excel
            // has quit, so Excel no longer holds it open.
            if (sharedExcel is null) ExcelInterop.Quit(excel);
            Scratch.TryDelete(working);
        }
    }

    /// <summary>A failure after the working copy exists, the issues gathered so far kept ahead of it.</summary>
    private static ConversionResponse Failed(List<SerialisableIssue> issues, string hashBefore, string sourcePath,
        SerialisableIssue failure, WorkbookInspection? inspection = null) => new()
        {
            Succeeded = false,
            Disposition = InputDisposition.Failed,
            Inspection = inspection,
            Issues = [.. issues, failure],
            SourceSha256Before = hashBefore,
            SourceSha256After = PowerPoint.PowerPointConverter.SafeHash(sourcePath),
        };

    /// <summary>
    /// How many of the used range's rows, or columns, are hidden. One that cannot be read counts
    /// as shown.
    /// </summary>
    private static int CountHidden(dynamic usedRange, int count, bool rows)
    {
        // A row or column counts as hidden only when reading Hidden yields true. Any read that
        // fails leaves it counted as shown.
        var hidden = 0;
        dynamic? lines = null;
        // If the Rows or Columns collection itself cannot be read, the result is 0.
        try
        {
            lines = rows ? usedRange.Rows : usedRange.Columns;
            // Excel collections start at 1, so the loop covers 1 to count inclusive. For example,
            // a count of 3 reads items 1, 2 and 3.
            for (var index = 1; index <= count; index++)
            {
                dynamic? line = null;
                try
                {
                    // A failure on one item is swallowed so the remaining items are still checked.
                    // Each item is released in its own finally, so none stays referenced.
                    line = lines.Item(index);
                    if (ExcelInterop.TryBool(() => line.Hidden) == true) hidden++;
                }
                catch { }
                finally { ExcelInterop.Release(line); }
            }
        }
        catch { }
        finally { ExcelInterop.Release(lines); }
        // The count never exceeds the count passed in. Items that failed simply add nothing.
        return hidden;
    }
}
