using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Word;

/// <summary>
/// Automation of Microsoft Word for the save-as-PDF fallback. Driven through late-bound COM by ProgID.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WordInterop
{
    // ---- ApplicationAlerts and SaveChanges constants, from the Word object model ----------------------

    /// <summary>wdAlertsNone. Suppress every dialog, so an unattended run cannot sit on a prompt.</summary>
    public const int AlertsNone = 0;

    /// <summary>wdDoNotSaveChanges.</summary>
    public const int DoNotSaveChanges = 0;

    // ---- Document.ExportAsFixedFormat parameters -------------------------------------------------------

    /// <summary>wdExportFormatPDF.</summary>
    public const int ExportFormatPdf = 17;

    /// <summary>wdExportOptimizeForPrint.</summary>
    public const int ExportOptimizeForPrint = 0;

    /// <summary>wdExportAllDocument.</summary>
    public const int ExportAllDocument = 0;

    /// <summary>wdExportDocumentContent.</summary>
    public const int ExportDocumentContent = 0;

    /// <summary>wdExportCreateNoBookmarks.</summary>
    public const int ExportCreateNoBookmarks = 0;

    /// <summary>wdExportCreateHeadingBookmarks.</summary>
    public const int ExportCreateHeadingBookmarks = 1;

    /// <summary>msoAutomationSecurityForceDisable: macros in opened documents are not run.</summary>
    public const int MsoAutomationSecurityForceDisable = 3;

    /// <summary>
    /// A password that is never the right one, so opening an encrypted document fails fast instead of
    /// stopping on a dialog.
    /// </summary>
    public const string NotThePassword = "\u0001not-the-password";

    /// <summary>
    /// Start an instance of Word.
    /// </summary>
    public static object Create()
    {
        // A missing ProgID means Word is absent or unregistered, reported as unsupported rather
        // than as a failed start.
        Type type = Type.GetTypeFromProgID("Word.Application")
            ?? throw new PlatformNotSupportedException(
                "Microsoft Word is not installed, or its COM automation is not registered on this machine.");
        // The start goes through OfficeLaunch with the WINWORD image name; a null result from the
        // factory is turned into an exception, so callers never receive a null application.
        return OfficeLaunch.Start<object>("WINWORD", () => Activator.CreateInstance(type))
            ?? throw new InvalidOperationException("Word started but returned no automation object.");
    }

    /// <summary>
    /// The same restraint the other engines exercise: a hidden instance that raises no dialog, runs no
    /// macro, and refuses links. The conversion is what is asked for and nothing else is changed.
    /// </summary>
    public static void ApplySafetyPolicy(dynamic word, ICollection<string> warnings)
    {
        // These four settings are applied without Try, so any failure here propagates and stops
        // the run before a document is opened.
        word.Visible = false;
        word.DisplayAlerts = AlertsNone;
        word.ScreenUpdating = false;
        word.AutomationSecurity = MsoAutomationSecurityForceDisable;

        // The Options settings are best-effort: each refusal becomes a warning and the remaining
        // settings are still attempted.
        Try(() => word.Options.UpdateLinksAtOpen = false, "UpdateLinksAtOpen", warnings);
        Try(() => word.Options.ConfirmConversions = false, "ConfirmConversions", warnings);
        Try(() => word.Options.SaveNormalPrompt = false, "SaveNormalPrompt", warnings);
        Try(() => word.Options.UpdateFieldsAtPrint = false, "UpdateFieldsAtPrint", warnings);
        Try(() => word.Options.UpdateLinksAtPrint = false, "UpdateLinksAtPrint", warnings);
    }

    /// <summary>
    /// Any exception from the assignment is caught, not only COMException, and its message is kept
    /// in the warnings.
    /// </summary>
    private static void Try(Action assign, string name, ICollection<string> warnings)
    {
        try
        {
            assign();
        }
        catch (Exception ex)
        {
            warnings.Add("Word refused the " + name + " setting: " + ex.Message);
        }
    }

    /// <summary>
    /// Open a document programmatically, with the policy in force so it cannot raise a dialog:
    /// recovery, conversion of another format, and repair are all switched off. The read flag is set,
    /// since this tool never writes the source back.
    /// </summary>
    public static object Open(dynamic word, string path)
    {
        // The Documents collection is held in a local so its reference can be released in finally,
        // whether Open succeeds or throws.
        dynamic documents = word.Documents;
        try
        {
            // Arguments are positional, so their order must match Documents.Open; moving one
            // shifts every later parameter.
            return documents.Open(
                path,
                false,                  // ConfirmConversions
                true,                   // ReadOnly
                false,                  // AddToRecentFiles
                NotThePassword,         // PasswordDocument
                NotThePassword,         // PasswordTemplate
                false,                  // Revert
                NotThePassword,         // WritePasswordDocument
                NotThePassword,         // WritePasswordTemplate
                Type.Missing,           // Format
                Type.Missing,           // Encoding
                false,                  // Visible
                false,                  // OpenAndRepair
                Type.Missing,           // DocumentDirection
                true);                  // NoEncodingDialog
        }
        finally
        {
            ExcelInterop.Release(documents);
        }
    }

    public static void Close(dynamic? document)
    {
        if (document == null)
        {
            return;
        }

        try
        {
            // The document is closed without saving, so the read-only source is never written
            // back.
            document.Close(DoNotSaveChanges);
        }
        catch (COMException)
        {
            // gone already
        }
        finally
        {
            // The reference is released even when Close threw, so a document that is already gone
            // still leaves no reference held.
            ExcelInterop.Release(document);
        }
    }

    public static void Quit(dynamic? word)
    {
        if (word == null)
        {
            return;
        }

        try
        {
            // Quit also discards unsaved changes in any document still open.
            word.Quit(DoNotSaveChanges);
        }
        catch (COMException)
        {
            // already gone
        }
        finally
        {
            ExcelInterop.Release(word);
            // The collection and wait for finalizers run after the release, so remaining wrappers
            // can be finalized as well.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public static int OpenDocumentCount(dynamic? word)
    {
        if (word == null)
        {
            return 0;
        }

        // The argument is copied into a plain object local before the lambda, which then casts it
        // back to dynamic.
        object application = word;
        // A failed read counts as zero open documents, the same result as a null application.
        return ExcelInterop.TryInt(() => ((dynamic)application).Documents.Count) ?? 0;
    }
}
