using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Quabelio.Engines.Excel;

/// <summary>
/// Late-bound Excel automation and the safety policy applied to every instance.
///
/// Every spreadsheet input is untrusted: it may carry macros, external links
/// and formulas that reach outside the workbook. The policy below keeps Excel
/// from doing that work while converting.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ExcelInterop
{
    public static object Create()
    {
        var type = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new PlatformNotSupportedException(
                "Microsoft Excel is not installed, or its COM automation is not registered on this machine.");

        return OfficeLaunch.Start("EXCEL", () => Activator.CreateInstance(type)!)
            ?? throw new InvalidOperationException("Excel started but returned no automation object.");
    }

    /// <summary>
    /// Configures an Excel instance for headless, side-effect-free conversion.
    ///
    /// The instance is hidden and silenced, events and link updates are turned
    /// off, calculation is made manual and macros are force-disabled. The paper
    /// size mapping and calculate-before-save settings are optional: when Excel
    /// rejects them, a warning is recorded instead of aborting.
    /// </summary>
    public static void ApplySafetyPolicy(dynamic excel, ICollection<string> warnings)
    {
        excel.Visible = false;
        excel.DisplayAlerts = false;
        excel.ScreenUpdating = false;
        excel.EnableEvents = false;
        excel.AskToUpdateLinks = false;

        ExcelInterop.SetManualCalculation(excel);

        // msoAutomationSecurityForceDisable: no add-in or startup macro may run.
        excel.AutomationSecurity = 3;

        // Keep Excel from substituting a different paper size for the one the
        // workbook asks for.
        try
        {
            excel.MapPaperSize = false;
        }
        catch (Exception ex)
        {
            warnings.Add($"MapPaperSize could not be turned off, so Excel may substitute the paper size: {ex.Message}");
        }

        try
        {
            excel.CalculateBeforeSave = false;
        }
        catch (Exception ex)
        {
            warnings.Add($"CalculateBeforeSave could not be set: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps Excel from recalculating formulas while workbooks are being opened.
    /// Fails the conversion when manual calculation cannot be set.
    /// </summary>
    private static void SetManualCalculation(dynamic excel)
    {
        // xlCalculationManual is -4135.
        try
        {
            // Setting manual calculation first means the workbook opened afterwards does not
            // recalculate formulas on load.
            excel.Calculation = -4135;
            return;
        }
        catch (COMException)
        {
        }

        // Some builds reject the assignment until a workbook exists to attach it to.
        dynamic? book = null;
        try
        {
            // The temporary blank workbook is closed in the finally block whether or not the
            // second assignment succeeds, so it never stays open in the instance.
            book = excel.Workbooks.Add();
            excel.Calculation = -4135;
        }
        catch (Exception ex)
        {
            // Unlike the paper size and calculate-before-save settings, this failure aborts the
            // conversion instead of adding a warning.
            throw new InvalidOperationException(
                "Excel could not be put into manual calculation, so formulas might recalculate during conversion.", ex);
        }
        finally
        {
            if (book is not null)
            {
                CloseWorkbook(book);
            }
        }
    }

    /// <summary>
    /// Opens the workbook without updating external links. A workbook that has a
    /// password to modify is opened read-only, so Excel does not ask for it.
    /// </summary>
    public static dynamic OpenWorkbook(dynamic excel, string path)
    {
        dynamic workbooks = excel.Workbooks;
        try
        {
            // The lock check runs before Open because Excel would otherwise prompt for the modify
            // password, which a hidden instance with alerts off cannot answer.
            var readOnly = WorkbookLocks.HasPasswordToModify(path);
            return workbooks.Open(
                path,
                0,                       // UpdateLinks: update nothing from external sources
                readOnly,
                Type.Missing,            // Format
                Type.Missing,            // Password
                Type.Missing,            // WriteResPassword
                true);                   // IgnoreReadOnlyRecommended
        }
        finally
        {
            // The Workbooks collection is released even when Open throws, so no extra COM
            // reference keeps the Excel process alive.
            Release(workbooks);
        }
    }

    /// <summary>An OOXML workbook with a password is an OLE2 compound file.</summary>
    public static bool IsEncrypted(string path)
    {
        // Only OOXML extensions are checked, because legacy .xls files are always compound files
        // and the signature would say nothing about a password there.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm" or ".xlsb"))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[8];
            // The first 8 bytes must be exactly the OLE2 compound-file signature; a file shorter
            // than 8 bytes reads fewer and counts as not encrypted, since a plain OOXML workbook
            // is a ZIP package instead.
            return stream.Read(header) == 8
                && header.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        }
        catch (IOException)
        {
            // An unreadable file is reported as not encrypted, so the failure surfaces later when
            // Excel tries to open it.
            return false;
        }
    }

    /// <summary>Closes a workbook without saving, swallowing COM faults.</summary>
    public static void CloseWorkbook(dynamic workbook)
    {
        try
        {
            workbook.Close(false);
        }
        catch (COMException)
        {
        }
        finally
        {
            Release(workbook);
        }
    }

    public static void Quit(dynamic? excel)
    {
        if (excel is null)
        {
            return;
        }

        try
        {
            excel.Quit();
        }
        catch (COMException)
        {
        }
        finally
        {
            Release(excel);
            // Collecting and waiting for finalizers lets runtime callable wrappers that were not
            // released explicitly drop their references, so the Excel process can exit after Quit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>Releases a COM reference if it is actually a COM object.</summary>
    public static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // FinalReleaseComObject drops every reference count on the wrapper, so the object must
            // not be used again by any caller after this.
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// COM property reads that must not throw: a DBNull result or any fault
    /// becomes <see langword="null"/> (or an empty string for text).
    /// </summary>
    public static object? TryObject(Func<object?> read)
    {
        try
        {
            var value = read();
            // COM returns DBNull for an empty or missing value; it is mapped to null so callers
            // see one kind of absence.
            return value is DBNull ? null : value;
        }
        catch
        {
            return null;
        }
    }

    public static int? TryInt(Func<object?> read)
    {
        try
        {
            var value = read();
            // Any conversion failure, including overflow past the Int32 range, also yields null.
            return value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    public static double? TryDouble(Func<object?> read)
    {
        try
        {
            var value = read();
            return value is null or DBNull ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    public static bool? TryBool(Func<object?> read)
    {
        try
        {
            var value = read();
            return value is null or DBNull ? null : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    public static string TryText(Func<object?> read)
    {
        try
        {
            var value = read();
            // Null, DBNull and any fault all become an empty string, so callers cannot tell an
            // empty value from a failed read.
            return value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Ids of the Excel processes running at the time of the call.</summary>
    public static IReadOnlyCollection<int> RunningExcelProcessIds()
    {
        // The ids are a snapshot; comparing a snapshot taken before launch with one taken after
        // can single out the process this instance started.
        var ids = new List<int>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("EXCEL"))
        {
            try
            {
                ids.Add(process.Id);
            }
            finally
            {
                // Each Process object is disposed after its id is read, because the array holds an
                // OS handle for every Excel process.
                process.Dispose();
            }
        }

        return ids;
    }

    /// <summary>
    /// Removes the mark-of-the-web (<c>Zone.Identifier</c> NTFS stream) from a file
    /// the caller copied, so Excel does not open the copy in Protected View.
    /// Returns whether a stream was removed.
    /// </summary>
    public static bool RemoveMarkOfTheWeb(string temporaryCopyPath)
    {
        var stream = temporaryCopyPath + ":Zone.Identifier";
        try
        {
            // The stream name uses the path:stream syntax, so the existence check and delete act
            // on the alternate data stream, not on the copy itself.
            if (!File.Exists(stream))
            {
                return false;
            }

            File.Delete(stream);
            return true;
        }
        catch (IOException)
        {
            // Failing to remove the mark is not fatal; the method reports false and the copy may
            // then open in Protected View.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each page's width and height in points, in page order, for the final PDF.
    /// </summary>
    public static IReadOnlyList<(double Width, double Height)> ReadPageSizes(string path) =>
        PdfFacts.PageSizes(path);

    /// <summary>
    /// The number of pages in the final PDF.
    /// </summary>
    public static int CountPdfPages(string path) => PdfFacts.CountPages(path);
}
