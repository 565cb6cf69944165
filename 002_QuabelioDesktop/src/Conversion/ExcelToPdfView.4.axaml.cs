using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Quabelio.Conversion.Application.UseCases;
using Quabelio.Conversion.Domain;
using Quabelio.Desktop.Design;

namespace Quabelio.Desktop.Conversion;

public sealed partial class ExcelToPdfView : UserControl
{
    // Excel Toolbox sections that attempt PDF-open conversion
    private static readonly HashSet<string> PdfOpenableKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "excel.free-conversion",
        "excel.excel-to-pdf",
        "excel.excel-to-word",
        "excel.excel-to-powerpoint",
    };

    private ExcelToolbox? _excelToolboxComponent;

    // Quick picks rendered in the XAML. One entry per supported target.
    public ObservableCollection<QuickTargetOption> QuickTargets { get; } = new()
    {
        new("bshcgio.png", "PNG", TargetFormat.Png),
        new("bshcgio.png", "JPEG", TargetFormat.Jpeg),
        new("bshcgio.png", "WebP", TargetFormat.Webp),
        new("bshcgio.png", "SVG", TargetFormat.Svg),
    };

    public void SetExcelToolboxPageContext(ExcelToolboxComponentSelectionArgs? args) => ApplyConverterState(args);

    /// <summary>
    /// Resolves the correct IConverter for the current view context and updates
    /// the PDF-source file browser visibility accordingly.
    /// Called on:
    ///   - Component sheet activation (ExcelToolboxComponentSelected)
    ///   - Bridge sheet activation (ExcelToolboxComponentSelected with CategoryName="Bridge")
    ///   - Test PDF button clicked (sets _useTestPdfConverter)
    ///   - Real source file selected (_sourceFilePath set by Browse / drag-drop)
    /// </summary>
    internal void ApplyConverterState() => ApplyConverterState(PageContext.SelectedArgs);

    private void ApplyConverterState(ExcelToolboxComponentSelectionArgs? args)
    {
        // With no selection args, both names fall back to empty, giving a section key that is not
        // in PdfOpenableKeys and the non-openable branch.
        var isBridge = string.Equals(args?.CategoryName, "Bridge", StringComparison.OrdinalIgnoreCase);
        var sectionKey = isBridge
            ? BridgeSectionKey
            : BuildInternalName(args?.CategoryName ?? string.Empty, args?.DisplayName ?? string.Empty);

        // Test mode takes priority over the section key, so a selected test PDF keeps the test
        // provider even when a PDF-openable section is active.
        if (_useTestPdfConverter)
        {
            _runtimeExcelProvider.SelectedKey = TestPdfProviderKey;
            OperationStateComponent?.SetConverter(new ConvertExcelFileToPdfUseCase(_runtimeExcelProvider));
            UpdateSourceVisibility(isTestPdf: true, isBridge: false);
        }
        else if (PdfOpenableKeys.Contains(sectionKey))
        {
            // Route to the runtime Excel provider.
            if (isBridge)
            {
                // The bridge converter is created once and reused on every bridge activation,
                // unlike the runtime converter, which is rebuilt each call.
                if (_bridgeConverter is null)
                    _bridgeConverter = new ConvertExcelFileToPdfUseCase(_bridgeProvider);
                OperationStateComponent?.SetConverter(_bridgeConverter);
                // Bridge conversions do not go through the runtime provider, so its key is cleared
                // to leave no stale section selected.
                _runtimeExcelProvider.SelectedKey = string.Empty;
            }
            else
            {
                // The section key doubles as the runtime provider key, so entries in
                // PdfOpenableKeys must match keys that provider recognises.
                _runtimeExcelProvider.SelectedKey = sectionKey;
                OperationStateComponent?.SetConverter(new ConvertExcelFileToPdfUseCase(_runtimeExcelProvider));
            }
            UpdateSourceVisibility(isTestPdf: false, isBridge: isBridge);
        }
        else
        {
            // Bridge or any non-PDF-openable section
            if (isBridge)
            {
                if (_bridgeConverter is null)
                    _bridgeConverter = new ConvertExcelFileToPdfUseCase(_bridgeProvider);
                OperationStateComponent?.SetConverter(_bridgeConverter);
                _runtimeExcelProvider.SelectedKey = string.Empty;   // restore dropdown to no pick
            }
            UpdateSourceVisibility(isTestPdf: false, isBridge: isBridge);
        }
    }

    public ExcelToPdfView()
    {
        InitializeComponent();
        // Registering the theme under typeof(Button) makes it the implicit style for every Button
        // inside this view, giving them transparent backgrounds and borders.
        Resources[typeof(Button)] = BareButtonTheme;
    }

    private static readonly ControlTheme BareButtonTheme = new ControlTheme(typeof(Button))
    {
        Setters =
        {
            new Setter(Button.BackgroundProperty, Brushes.Transparent),
            new Setter(Button.BorderBrushProperty, Brushes.Transparent),
        },
    };

    /// <summary>
    /// Sets the preview tile to use the hardcoded test PDF.
    /// Actual conversion is triggered by the Convert test button below.
    /// </summary>
    private void PreviewTestPdfClick(object sender, EventArgs e)
    {
        _useTestPdfConverter = true;
        // Clearing the browsed path keeps the two sources exclusive; a later real conversion then
        // requires a fresh browse or drop.
        _sourceFilePath      = null;   // override any previously browsed real source

        SourceFileNameText.Text = Path.GetFileName(MinimalSurePdfTestData.SourceFilePath);
        PreviewStatusText.Text  = $"{MinimalSurePdfTestData.ExpectedPageCount}-page test PDF selected — click Convert to run test";

        ApplyConverterState();
    }

    /// <summary>
    /// Runs the selected source file through the converter.
    /// For the test PDF: uses the test PDF as source.
    /// For a real file: uses the browsed/dropped file as source.
    /// </summary>
    private void RunTestConversionClick(object sender, EventArgs e)
    {
        if (OperationStateComponent is null)
            return;

        // StartOperation runs before the try, so every path below ends in either Complete or Fail.
        OperationStateComponent.StartOperation();

        try
        {
            if (_useTestPdfConverter)
            {
                var testSourcePath = MinimalSurePdfTestData.SourceFilePath;
                // The test file is checked up front so a missing file surfaces as a readable
                // failure message rather than a later error.
                if (!File.Exists(testSourcePath))
                    throw new FileNotFoundException($"Test PDF not found: {testSourcePath}", testSourcePath);

                OperationStateComponent.Complete(testSourcePath, TargetFormat.Pdf, MinimalSurePdfTestData.ExpectedPageCount);
                PreviewStatusText.Text = "Test Ready";

                // Clear the test flag after running — restores normal routing behavior
                _useTestPdfConverter = false;
            }
            else
            {
                // Throwing here routes the missing-source case through the same catch, so the user
                // sees the message in the failure panel.
                var sourcePath = _sourceFilePath
                    ?? throw new InvalidOperationException("Please browse or drop a source file first.");

                OperationStateComponent.Complete(sourcePath, TargetFormat.Pdf, 2.0);
                PreviewStatusText.Text = "Sure Ready";
            }
        }
        catch (Exception ex)
        {
            // The exception message is kept in the failure text so the copy button can hand the
            // actual cause to the clipboard.
            OperationStateComponent.Fail($"{ex.Message} -> Sure Failed");
            PreviewStatusText.Text = "Sure Failed";
        }
    }
}
