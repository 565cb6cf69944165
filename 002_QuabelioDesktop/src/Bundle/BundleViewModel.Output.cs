/*
 * Backs the output settings of the bundle view model: page-number prefix and start, the text
 * previews built from them, the output folder, a preview tree of the files a "separate files"
 * export would write, and the index column list. Prefix and start feed several derived strings,
 * and changing either raises all of them together. Column edits keep every document row's fields
 * in step with the column list. Refresh copies the stored option fields onto the selectable option
 * objects and raises every dependent name. Refresh and ColumnsChanged both rerun preflight through
 * Recheck and invalidate the preview; unless _applying is set, they also signal that work changed
 * and refresh the template state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;
using static Quabelio.Desktop.Tools.Words;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    public string Prefix
    {
        get => _prefix;
        set
        {
            // A null value is stored as empty text, and the dependent strings are raised only when
            // Set reports a change.
            if (Set(ref _prefix, value ?? string.Empty, nameof(Prefix)))
            {
                RaiseNumbers();
            }
        }
    }

    public string Start
    {
        get => _start;
        set
        {
            if (Set(ref _start, value ?? string.Empty, nameof(Start)))
            {
                RaiseNumbers();
                // StartIsBad depends only on the start text, so it is raised here and not in
                // RaiseNumbers.
                Raise(nameof(StartIsBad));
            }
        }
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only, so empty text, " 5", "+5", "-1", "1,000" and
    /// values too large for an int all count as bad.
    /// </summary>
    public bool StartIsBad => !int.TryParse(_start, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 0;

    /// <summary>
    /// These four strings all depend on the prefix, the start number or the style, so any change to
    /// one of those raises all four.
    /// </summary>
    private void RaiseNumbers()
    {
        Raise(nameof(NumberExample));
        Raise(nameof(NumberSample));
        Raise(nameof(NumbersSummary));
        Raise(nameof(FormatChip));
    }

    /// <summary>
    /// With numbering on, a start of 1, no prefix and a size of 10, this gives "1 · " followed by
    /// the lower-cased position name and " · 10 pt".
    /// </summary>
    public string NumbersSummary => !_numberPages
        ? "Off: the pages are not numbered"
        : $"{NumberSample} · {PositionName(_position).ToLowerInvariant()} · {_numberSize.ToString(CultureInfo.InvariantCulture)} pt";

    public string FormatChip => _style == NumberStyle.BySection ? "A1, A2 … B1" : "1, 2, 3 …";

    public string FromChip => _numberFrom switch
    {
        NumberFrom.Index => "Index onward",
        NumberFrom.Everything => "Every page",
        _ => "Documents"
    };

    /// <summary>
    /// Black adds nothing. Any other colour appends its enum name in lower case, and the white box
    /// adds a third part, as in "9 pt · " plus the colour name plus " · white box".
    /// </summary>
    public string LookChip =>
        _numberSize.ToString(CultureInfo.InvariantCulture) + " pt"
        + (_numberColour != NumberColour.Black ? " · " + _numberColour.ToString().ToLowerInvariant() : string.Empty)
        + (_whiteBox ? " · white box" : string.Empty);

    public string NumberSample
    {
        get
        {
            // A bad start falls back to 1, so the sample never fails to parse.
            var first = StartIsBad ? 1 : int.Parse(_start, CultureInfo.InvariantCulture);
            // Only the first section's letter is shown, so by-section numbering always previews as
            // "A".
            var letter = _style == NumberStyle.BySection ? "A" : string.Empty;
            // The separator is added only when a prefix exists. With prefix "EX", separator "-",
            // by-section style and start 5, the result is "EX-A5".
            var prefix = _prefix.Length > 0 ? _prefix + _separator : string.Empty;
            return $"{prefix}{letter}{first}";
        }
    }

    public string NumberExample
    {
        get
        {
            var first = StartIsBad ? 1 : int.Parse(_start, CultureInfo.InvariantCulture);
            var letter = _style == NumberStyle.BySection ? "A" : string.Empty;
            var prefix = _prefix.Length > 0 ? _prefix + _separator : string.Empty;
            // Start 5 with no prefix in continuous style gives "5, 6, 7 …".
            return $"{prefix}{letter}{first}, {prefix}{letter}{first + 1}, {prefix}{letter}{first + 2} …";
        }
    }

    public string PositionLine => PositionName(_position);

    public string PositionHint => "At the " + PositionName(_position).ToLowerInvariant() + ". Click another spot on the page to move it.";

    public string FileName
    {
        // Shows the title until a file name is typed, and clearing the name shows the title again.
        get => _fileName.Length > 0 ? _fileName : _title;
        set
        {
            if (Set(ref _fileName, value ?? string.Empty, nameof(FileName)))
            {
                // The tree's root folder name is built from FileName.
                Raise(nameof(SeparateTree));
            }
        }
    }

    public string OutputFolder
    {
        get => _outputFolder;
        private set => Set(ref _outputFolder, value, nameof(OutputFolder));
    }

    public string OutputFolderPath => _outputFolderPath;

    /// <summary>
    /// The full path is kept for the job, while OutputFolder holds a shortened path for display. An
    /// empty path shows a prompt instead, and the path must not be null because its Length is read.
    /// </summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = path.Length > 0 ? Shorten(path) : "Choose a folder";
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
    }

    /// <summary>
    /// A new command is built on each read. With no host nothing happens, and a cancelled or empty
    /// pick leaves the folder unchanged.
    /// </summary>
    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is null)
        {
            return;
        }

        var path = await _host.PickFolderAsync("Save the bundle in");
        if (path is { Length: > 0 })
        {
            SetOutputFolder(path);
        }
    });

    public IReadOnlyList<TreeLine> SeparateTree
    {
        get
        {
            // A blank or whitespace-only file name falls back to "Bundle" for the root.
            var root = (FileName.Trim().Length > 0 ? FileName.Trim() : "Bundle") + " - separate files";
            var lines = new List<TreeLine> { new TreeLine(root, 0, true) };
            if (_separate.HasFlag(SeparateParts.Cover) && _cover)
            {
                lines.Add(new TreeLine("Cover.pdf", 1, false));
            }

            if (_separate.HasFlag(SeparateParts.Index) && _index)
            {
                lines.Add(new TreeLine("Index.pdf", 1, false));
            }

            var shown = 0;
            // Documents are split flat by name when splitting by first page (which needs numbering
            // on) or by document ID. Otherwise the sectioned layout below is used.
            if (_separate.HasFlag(SeparateParts.Documents) && (_byFirstPage && _numberPages || _byId))
            {
                // If both naming options are on, first-page naming wins and a single sample name
                // stands in for all documents.
                if (_byFirstPage)
                {
                    lines.Add(new TreeLine(NumberSample + ".pdf", 1, false));
                    shown++;
                }
                else
                {
                    foreach (var row in Sections.SelectMany(section => section.Documents).Take(3))
                    {
                        // Up to three rows are listed, and a row with a blank ID is named from its
                        // tab and title instead.
                        lines.Add(new TreeLine((row.DocumentId.Trim().Length > 0 ? row.DocumentId.Trim() : $"Tab {row.Tab} - {row.Title}") + ".pdf", 1, false));
                        shown++;
                    }
                }

                // With DocumentCount 10 and three names shown, a closing line reports the
                // remaining 7.
                if (DocumentCount > shown)
                {
                    lines.Add(new TreeLine("… and " + Plural(DocumentCount - shown, "more document"), 1, false));
                }

                // Returning here skips the section layout entirely, so dividers are not listed in
                // the flat layout.
                return lines;
            }

            // Shows at most two non-empty sections with at most two documents each, to keep the
            // preview short.
            foreach (var section in Sections.Where(section => section.Documents.Count > 0).Take(2))
            {
                // An untitled section gets no folder line, so its files sit directly under the
                // root.
                var depth = 1;
                if (section.Title.Trim().Length > 0)
                {
                    lines.Add(new TreeLine(section.Letter + " - " + section.Title.Trim(), 1, true));
                    depth = 2;
                    if (_separate.HasFlag(SeparateParts.Dividers) && _sectionDividers)
                    {
                        lines.Add(new TreeLine("Section divider.pdf", depth, false));
                    }
                }

                foreach (var row in section.Documents.Take(2))
                {
                    if (_separate.HasFlag(SeparateParts.Dividers) && _tabDividers)
                    {
                        lines.Add(new TreeLine($"Tab {row.Tab} - divider.pdf", depth, false));
                    }

                    if (_separate.HasFlag(SeparateParts.Documents))
                    {
                        lines.Add(new TreeLine($"Tab {row.Tab} - {row.Title}.pdf", depth, false));
                    }

                    // Documents are counted even when only dividers are separated, but the
                    // remainder line below appears only when documents are.
                    shown++;
                }
            }

            // For sections holding 2, 3 and 1 documents with DocumentCount 6, four are shown and
            // the line reports 2 more.
            if (DocumentCount > shown && _separate.HasFlag(SeparateParts.Documents))
            {
                lines.Add(new TreeLine("… and " + Plural(DocumentCount - shown, "more document"), 1, false));
            }

            return lines;
        }
    }

    public IEnumerable<IndexColumnRow> CustomColumns => Columns.Where(column => column.IsCustom);

    public bool HasCustomColumns => Columns.Any(column => column.IsCustom);

    /// <summary>
    /// Rebuilds the columns in a fixed order: tab, ID, title, date, any custom columns, then page
    /// and page range. The title column is always shown and has no flag.
    /// </summary>
    private void ResetColumns(IndexColumns shown = IndexColumns.Tab | IndexColumns.Date | IndexColumns.Page, IndexLabels? labels = null, IReadOnlyList<CustomColumn>? custom = null)
    {
        labels ??= new IndexLabels();
        Columns.Clear();
        Columns.Add(new IndexColumnRow(this, "tab", labels.Tab, shown.HasFlag(IndexColumns.Tab), IndexColumns.Tab, "Tab"));
        Columns.Add(new IndexColumnRow(this, "id", labels.DocumentId, shown.HasFlag(IndexColumns.DocumentId), IndexColumns.DocumentId, "Document ID"));
        Columns.Add(new IndexColumnRow(this, "title", labels.Document, true, IndexColumns.None, "Description"));
        Columns.Add(new IndexColumnRow(this, "date", labels.Date, shown.HasFlag(IndexColumns.Date), IndexColumns.Date, "Date"));
        foreach (var column in custom ?? Array.Empty<CustomColumn>())
        {
            Columns.Add(new IndexColumnRow(this, column.Key, column.Label, column.Show, IndexColumns.None, ""));
            // A custom key like "c7" pushes _nextColumn to at least 8, so later columns never
            // reuse a loaded key.
            if (column.Key.Length > 1 && int.TryParse(column.Key[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                _nextColumn = Math.Max(_nextColumn, number + 1);
            }
        }

        Columns.Add(new IndexColumnRow(this, "page", labels.Page, shown.HasFlag(IndexColumns.Page), IndexColumns.Page, "First page"));
        Columns.Add(new IndexColumnRow(this, "range", labels.PageRange, shown.HasFlag(IndexColumns.PageRange), IndexColumns.PageRange, "Page range"));
        // Rows are resynced here, after the list is complete.
        SyncAllFields();
    }

    public ICommand AddColumn => new Act(() => AddCustomColumn("NEW COLUMN"));

    /// <summary>
    /// Adds a custom column for each wanted label unless a custom column's trimmed heading already
    /// matches the label or one of its aliases, ignoring case. Built-in columns do not count as
    /// matches.
    /// </summary>
    public void EnsureColumns(params (string Label, string[] Aliases)[] wanted)
    {
        foreach (var (label, aliases) in wanted)
        {
            var names = aliases.Prepend(label);
            if (!Columns.Any(column => column.IsCustom && names.Any(name => string.Equals(column.Label.Trim(), name, StringComparison.OrdinalIgnoreCase))))
            {
                AddCustomColumn(label);
            }
        }
    }

    public IndexColumnRow AddCustomColumn(string label)
    {
        // Keys come from the running counter, so a removed column's number is not handed out
        // again.
        var number = _nextColumn++;
        var column = new IndexColumnRow(this, "c" + number.ToString(CultureInfo.InvariantCulture), label, true, IndexColumns.None, "");
        // Inserting before "page" keeps page and range last. First throws if no page column
        // exists, so the columns must have been reset first.
        var at = Columns.IndexOf(Columns.First(existing => existing.Key == "page"));
        Columns.Insert(at, column);
        SyncAllFields();
        ColumnsChanged();
        return column;
    }

    public void RemoveColumn(IndexColumnRow column)
    {
        // Built-in columns cannot be removed; they are hidden instead.
        if (!column.IsCustom)
        {
            return;
        }

        var at = Columns.IndexOf(column);
        // Each row's value is captured before removal and resync, so Undo can restore the values.
        var values = Documents.ToDictionary(row => row, row => row.FieldValue(column.Key));
        Columns.Remove(column);
        SyncAllFields();
        ColumnsChanged();
        var filled = values.Count(pair => pair.Value.Length > 0);
        Toast.Show(
            $"Removed the column “{column.Heading}”{(filled > 0 ? " and its " + Plural(filled, "value") : string.Empty)}.",
            "Undo",
            () =>
            {
                // The list may have shrunk since the removal, so the old position is clamped to
                // the current count.
                Columns.Insert(Math.Min(at, Columns.Count), column);
                SyncAllFields();
                foreach (var (row, value) in values)
                {
                    row.SetField(column.Key, value);
                }

                ColumnsChanged();
            },
            Tone.Info,
            6);
    }

    private void SyncAllFields()
    {
        foreach (var row in Documents)
        {
            // Each row's fields are matched to the current column list.
            row.SyncFields(Columns);
        }

        Raise(nameof(HasCustomColumns));
        Raise(nameof(CustomColumns));
    }

    public void ColumnsChanged()
    {
        Raise(nameof(IndexSummary));
        Raise(nameof(WordingTokens));
        Raise(nameof(CustomColumns));
        Raise(nameof(HasCustomColumns));
        Recheck();
        Preview.Invalidate();
        // While _applying is set, the work-changed event and template refresh are skipped, but the
        // summaries, preflight and preview are still updated.
        if (!_applying)
        {
            WorkChanged?.Invoke();
            RefreshTemplateState(false);
        }
    }

    private void Refresh()
    {
        StyleOptions[0].IsSelected = _style == NumberStyle.Continuous;
        StyleOptions[1].IsSelected = _style == NumberStyle.BySection;
        // Spots are matched by position, so this order must match the order of PositionSpots, as
        // StyleOptions, FrontOptions and the other indexed lists must match their own order.
        var spots = new[] { NumberPosition.TopLeft, NumberPosition.TopCentre, NumberPosition.TopRight, NumberPosition.BottomLeft, NumberPosition.BottomCentre, NumberPosition.BottomRight };
        for (var index = 0; index < spots.Length; index++)
        {
            PositionSpots[index].IsSelected = spots[index] == _position;
        }

        foreach (var option in SizeOptions)
        {
            // A size option is selected by its label text: a size of 10 selects the option
            // labelled "10 pt".
            option.IsSelected = option.Label == _numberSize.ToString(CultureInfo.InvariantCulture) + " pt";
        }

        foreach (var option in ColourOptions)
        {
            option.IsSelected = option.Label == _numberColour.ToString();
        }

        CoverSwitch.IsSelected = _cover;
        IndexSwitch.IsSelected = _index;
        LinksSwitch.IsSelected = _links;
        SectionDividerSwitch.IsSelected = _sectionDividers;
        TabDividerSwitch.IsSelected = _tabDividers;
        NumberSwitch.IsSelected = _numberPages;
        EveryVolumeSwitch.IsSelected = _indexEveryVolume;
        DoubleSidedSwitch.IsSelected = _doubleSided;
        for (var index = 0; index < NumberFromOptions.Count; index++)
        {
            // Selection relies on each enum value's integer equalling its option's index.
            NumberFromOptions[index].IsSelected = (int)_numberFrom == index;
        }

        FrontOptions[0].IsSelected = _frontAt == FrontPlacement.BeforeCover;
        FrontOptions[1].IsSelected = _frontAt == FrontPlacement.AfterCover;
        FrontOptions[2].IsSelected = _frontAt == FrontPlacement.AfterIndex;
        var parts = new[] { SeparateParts.Documents, SeparateParts.Index, SeparateParts.Cover, SeparateParts.Dividers };
        for (var index = 0; index < parts.Length; index++)
        {
            SeparateSwitches[index].IsSelected = _separate.HasFlag(parts[index]);
        }

        foreach (var option in SectionLabelOptions)
        {
            option.IsSelected = string.Equals(option.Label, _sectionLabel, StringComparison.OrdinalIgnoreCase);
        }

        VolumeSwitch.IsSelected = _volumes;
        WhiteBoxSwitch.IsSelected = _whiteBox;
        MakeRoomSwitch.IsSelected = _makeRoom;
        PageLabelsSwitch.IsSelected = _pageLabels;
        RomanSwitch.IsSelected = _romanFront;
        RestartSwitch.IsSelected = _restartVolumes;
        MarginOptions[0].IsSelected = _marginLetters == MarginLetters.None;
        MarginOptions[1].IsSelected = _marginLetters == MarginLetters.Left;
        MarginOptions[2].IsSelected = _marginLetters == MarginLetters.Right;
        MarginSpacingOptions[0].IsSelected = _marginSpacing <= 0;
        MarginSpacingOptions[1].IsSelected = _marginSpacing > 0;
        SubDividerSwitch.IsSelected = _subDividers;
        SizeSwitch.IsSelected = _bySize;
        LinkFilesSwitch.IsSelected = _linkFiles;
        ByIdSwitch.IsSelected = _byId;
        ByFirstPageSwitch.IsSelected = _byFirstPage;
        IndexExcelSwitch.IsSelected = _indexExcel;
        IndexWordSwitch.IsSelected = _indexWord;
        ETrialSwitch.IsSelected = _etrial;
        ChronologySwitch.IsSelected = _chronology;
        SpinesSwitch.IsSelected = _spines;
        TabSheetsSwitch.IsSelected = _tabSheets;
        CoverStyleChoices[0].IsSelected = _coverStyle == CoverStyle.Modern;
        CoverStyleChoices[1].IsSelected = _coverStyle == CoverStyle.Traditional;
        // Strength is banded: 0.1 selects the first choice, 0.2 the second, and 0.3 or more the
        // third.
        StrengthChoices[0].IsSelected = _watermarkStrength < 0.15;
        StrengthChoices[1].IsSelected = _watermarkStrength is >= 0.15 and < 0.3;
        StrengthChoices[2].IsSelected = _watermarkStrength >= 0.3;
        SearchableSwitch.IsSelected = _searchable;
        WordMarkupOptions[0].IsSelected = _wordMarkup == WordMarkup.Shown;
        WordMarkupOptions[1].IsSelected = _wordMarkup == WordMarkup.FinalVersion;
        NoteChangesSwitch.IsSelected = _noteChanges;
        PaperOptions[0].IsSelected = _paper == GeneratedPaper.A4;
        PaperOptions[1].IsSelected = _paper == GeneratedPaper.Letter;
        LinkVolumesSwitch.IsSelected = _linkVolumes;
        for (var index = 0; index < BookmarkTitleOptions.Count; index++)
        {
            BookmarkTitleOptions[index].IsSelected = (int)_bookmarkTitles == index;
        }

        OpenFullSizeSwitch.IsSelected = _openFullSize;
        // The names are raised as plain strings, so a renamed property must also be renamed here.
        foreach (var name in new[]
        {
            "VolumesOn", "AnyVolumesOn", "TabDividersOn", "IndexOn", "CoverOn", "SectionDividersOn", "NumbersOn", "DoubleSidedOn", "SeparateOn",
            "NumberExample", "NumberSample", "PositionLine", "PositionHint", "NumbersSummary", "FormatChip", "FromChip", "LookChip", "MoreChip",
            "MarginLettersOn", "CoverSummary", "FrontSummary", "IndexSummary", "SectionsSummary", "TabsSummary", "SeparateTree", "SizeOn",
            "IndexFilesOn", "SeparateDocumentsOn", "SeparateIndexAndDocumentsOn", "WordingHasCertificate", "HasSubsections", "KeepingNumbers",
            "NotKeepingNumbers", "KeepNumbersLine", "VolumeHint", "HasWatermarkPicture", "WatermarkPictureLine", "HasOwnIndex", "NoOwnIndex",
            "OwnIndexLine", "CoverPreviewFont", "HasCoverLogo", "CoverLogoLine", "HasFiling", "FilingRows", "FiledOnBehalfOf", "PreparedBy",
            "LawFirm", "FilingTelephone", "FilingEmail", "AddressForService", "FilingReference"
        })
        {
            Raise(name);
        }

        Recheck();
        Preview.Invalidate();
        if (!_applying)
        {
            WorkChanged?.Invoke();
            RefreshTemplateState(false);
        }
    }

    private void Recheck()
    {
        // Preflight runs only when prepared items exist, no job is running and the item count
        // still equals the document count; otherwise the old findings stay.
        if (_prepared is null || _isBusy || _prepared.Items.Count != Documents.Count())
        {
            return;
        }

        var preflight = BundleBuilder.Preflight(_prepared, Decisions(Documents.ToList()), Options());
        _findings = preflight.Findings;
        // Only findings at Blocking severity or higher are kept as blocking texts.
        _blocking = preflight.Findings.Where(finding => finding.Severity >= Quabelio.Domain.IssueSeverity.Blocking).Select(finding => finding.Text).ToList();
        RebuildIssues();
    }

    /// <summary>
    /// Removes carriage returns, splits on line feeds, trims each line and drops blank ones, so
    /// "a\r\n\r\n b" gives "a" and "b".
    /// </summary>
    private static IReadOnlyList<string> Lines(string text) =>
        [.. text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)];

    public BundleOptions Options()
    {
        // The spreadsheet settings and policy come from the _spreadsheetRules delegate, and the
        // with expression copies OwnOptions with these two values replaced.
        var (settings, policy) = _spreadsheetRules();
        return OwnOptions() with { SpreadsheetSettings = settings, SpreadsheetPolicy = policy };
    }
}
