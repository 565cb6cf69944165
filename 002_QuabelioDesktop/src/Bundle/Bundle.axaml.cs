/*
 * Builds and backs the option controls of the bundle page. Each control pairs a label with an
 * action that changes one private field and then calls Refresh, so every option follows the same
 * path from click to field to refresh. The preparer details are the exception: they are kept in
 * one record and pass through SetFiling. The Choice properties stay null! until BuildChoices has
 * filled them, so it must run before anything reads them. The commands pick a logo, a watermark
 * picture or the person's own index through _host, check the chosen file, store its path and
 * refresh. A Word index is first made into a PDF, and that PDF is kept in local storage.
 */
using Avalonia.Media;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Pdf;

namespace Quabelio.Desktop.Bundle;

/// <summary>The Bundle guide page, which folds every generating option the engine has.</summary>
public sealed partial class BundleViewModel : Conversion.Observable, Shell.IJobTool, Tools.IToolFiles
{
    /// <summary>
    /// Fills every Choice property in one pass and finishes by setting the default index columns.
    /// Each action closes over the value it assigns, so the same lambda shape serves every button.
    /// </summary>
    private void BuildChoices()
    {
        // Two numbering styles: one continuous run, or numbering that starts again in each section
        // with the section's letter.
        StyleOptions =
        [
            new(
                "1, 2, 3",
                () =>
                {
                    // The action sets the field and then calls Refresh. Every choice below keeps
                    // this order, so the field already holds the new value when Refresh runs.
                    _style = NumberStyle.Continuous;
                    Refresh();
                }
            )
            {
                Tip = "One run of numbers through the whole bundle.",
            },
            new(
                "A1, A2 … B1",
                () =>
                {
                    _style = NumberStyle.BySection;
                    Refresh();
                }
            )
            {
                Tip = "Starting again in each section, with its letter.",
            },
        ];

        // Six stamp positions are mapped to buttons. Each lambda captures the position it was made
        // for, so clicking the third button sets TopRight, whatever was clicked before. The tip
        // repeats the position's name.
        PositionSpots =
        [
            .. new[]
            {
                NumberPosition.TopLeft,
                NumberPosition.TopCentre,
                NumberPosition.TopRight,
                NumberPosition.BottomLeft,
                NumberPosition.BottomCentre,
                NumberPosition.BottomRight,
            }.Select(position => new Tools.Choice(
                PositionName(position),
                () =>
                {
                    _position = position;
                    Refresh();
                }
            )
            {
                Tip = PositionName(position),
            }),
        ];

        // Five point sizes: 9, 10, 11, 12 and 14. The invariant culture keeps the label free of
        // locale formatting, so 9 shows as "9 pt" on every machine. These buttons carry no tips.
        SizeOptions =
        [
            .. new[] { 9d, 10, 11, 12, 14 }.Select(size => new Tools.Choice(
                size.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pt",
                () =>
                {
                    _numberSize = size;
                    Refresh();
                }
            )),
        ];

        // The label is the enum value's own name, so NumberColour.Grey shows as "Grey".
        ColourOptions =
        [
            .. new[] { NumberColour.Black, NumberColour.Red, NumberColour.Grey }.Select(
                colour => new Tools.Choice(
                    colour.ToString(),
                    () =>
                    {
                        _numberColour = colour;
                        Refresh();
                    }
                )
                {
                    // Only Red gets an explanation. The other colours get an empty tip, not a null
                    // one.
                    Tip =
                        colour == NumberColour.Red
                            ? "The High Court of Australia asks for red page numbers."
                            : string.Empty,
                }
            ),
        ];

        // Each switch flips its boolean, so pressing it twice returns the field to where it
        // started. The Choice holds no separate on or off state of its own in this code.
        CoverSwitch = new(
            "Cover",
            () =>
            {
                _cover = !_cover;
                Refresh();
            }
        );
        IndexSwitch = new(
            "Index",
            () =>
            {
                _index = !_index;
                Refresh();
            }
        );
        LinksSwitch = new(
            "Index lines link to their documents",
            () =>
            {
                _links = !_links;
                Refresh();
            }
        );
        // Section dividers and document dividers are two separate fields, so either can be on
        // without the other.
        SectionDividerSwitch = new(
            "Section dividers",
            () =>
            {
                _sectionDividers = !_sectionDividers;
                Refresh();
            }
        );
        TabDividerSwitch = new(
            "Document dividers",
            () =>
            {
                _tabDividers = !_tabDividers;
                Refresh();
            }
        );
        // Turning numbering off does not clear the style, position, size or colour fields. They
        // keep their values for when numbering is turned back on.
        NumberSwitch = new(
            "Number the pages",
            () =>
            {
                _numberPages = !_numberPages;
                Refresh();
            }
        );
        // Only the field flips here. Its effect when volumes are off is left to whatever reads
        // _indexEveryVolume.
        EveryVolumeSwitch = new(
            "Put the index in every volume",
            () =>
            {
                _indexEveryVolume = !_indexEveryVolume;
                Refresh();
            }
        );
        DoubleSidedSwitch = new(
            "Printing on both sides",
            () =>
            {
                _doubleSided = !_doubleSided;
                Refresh();
            }
        );

        // Each choice sets where the stamped numbering begins. "Every page" maps to
        // NumberFrom.Everything, so the cover and any front pages are counted as well.
        NumberFromOptions =
        [
            new(
                "The documents",
                () =>
                {
                    _numberFrom = NumberFrom.Documents;
                    Refresh();
                }
            )
            {
                Tip =
                    "The cover and index carry no numbers; the first page after them is the first number.",
            },
            new(
                "The index",
                () =>
                {
                    _numberFrom = NumberFrom.Index;
                    Refresh();
                }
            )
            {
                Tip = "The index is numbered too; the cover is not.",
            },
            new(
                "Every page",
                () =>
                {
                    _numberFrom = NumberFrom.Everything;
                    Refresh();
                }
            )
            {
                Tip = "The cover and any pages added at the front are numbered as well.",
            },
        ];
        // Chooses where any pages added at the front sit: before the cover, after the cover or
        // after the index. It works together with NumberFrom, whose "Every page" choice counts
        // those pages too.
        FrontOptions =
        [
            new(
                "Before the cover",
                () =>
                {
                    _frontAt = FrontPlacement.BeforeCover;
                    Refresh();
                }
            ),
            new(
                "After the cover",
                () =>
                {
                    _frontAt = FrontPlacement.AfterCover;
                    Refresh();
                }
            ),
            new(
                "After the index",
                () =>
                {
                    _frontAt = FrontPlacement.AfterIndex;
                    Refresh();
                }
            ),
        ];

        // The stored word is upper case and the label is Capital(word). The action assigns the
        // SectionLabel property instead of setting a field and calling Refresh, so any follow-up
        // work is left to that property's setter.
        SectionLabelOptions =
        [
            .. new[] { "SECTION", "PART", "VOLUME", "TAB" }.Select(word => new Tools.Choice(
                Capital(word),
                () => SectionLabel = word
            )),
        ];
        // Volume splitting and size splitting are separate fields. AnyVolumesOn treats either one
        // as producing volumes.
        VolumeSwitch = new(
            "Split into volumes",
            () =>
            {
                _volumes = !_volumes;
                Refresh();
            }
        );
        // Page shrinking is limited to pages with text where the number goes, as the tip explains.
        // It is independent of WhiteBoxSwitch, so both can be on at once.
        MakeRoomSwitch = new(
            "Keep numbers clear of the page’s own text",
            () =>
            {
                _makeRoom = !_makeRoom;
                Refresh();
            }
        )
        {
            Tip = "Recommended. A page with text where its number goes is shrunk slightly, so the number never prints over anything. Other pages are untouched.",
        };
        WhiteBoxSwitch = new(
            "White box behind each number",
            () =>
            {
                _whiteBox = !_whiteBox;
                Refresh();
            }
        )
        {
            Tip = "Makes a number readable over a busy page, but hides whatever is under it.",
        };
        // Each switch toggles one SeparateParts flag through ToggleSeparate rather than flipping a
        // boolean of its own. The four outputs can be chosen in any combination.
        SeparateSwitches =
        [
            new(
                "Each document",
                () => ToggleSeparate(SeparateParts.Documents)
            )
            {
                Tip = "Numbered as in the bundle, in a folder for each section",
            },
            new(
                "The index",
                () => ToggleSeparate(SeparateParts.Index)
            )
            {
                Tip = "Its own PDF, as it prints in the bundle",
            },
            new(
                "The cover",
                () => ToggleSeparate(SeparateParts.Cover)
            )
            {
                Tip = "One for each volume",
            },
            new(
                "The dividers",
                () => ToggleSeparate(SeparateParts.Dividers)
            )
            {
                Tip = "Section and document dividers, beside their documents",
            },
        ];

        // Roman numbering of the index is a separate flag from NumberFrom. MoreChip reports it as
        // "index i, ii".
        RomanSwitch = new(
            "Number the index i, ii, iii",
            () =>
            {
                _romanFront = !_romanFront;
                Refresh();
            }
        )
        {
            Tip = "When the index isn’t numbered with the documents. Queensland’s Court of Appeal and the Supreme Court of Canada ask for it.",
        };
        // Restarting numbers in each volume only changes _restartVolumes. MoreChip lists it as "by
        // volume".
        RestartSwitch = new(
            "Start each volume again at the first number",
            () =>
            {
                _restartVolumes = !_restartVolumes;
                Refresh();
            }
        )
        {
            Tip = "As the Supreme Court of Canada and Singapore’s courts ask. The index says which volume each page is in.",
        };
        // None, Left or Right. MarginLettersOn is true for anything but None.
        MarginOptions =
        [
            new(
                "None",
                () =>
                {
                    _marginLetters = MarginLetters.None;
                    Refresh();
                }
            ),
            new(
                "Left",
                () =>
                {
                    _marginLetters = MarginLetters.Left;
                    Refresh();
                }
            ),
            new(
                "Right",
                () =>
                {
                    _marginLetters = MarginLetters.Right;
                    Refresh();
                }
            ),
        ];
        // The spacing field holds 0 for "A to Z evenly" and 50 for "Every 50 mm". These two are
        // its only values set here.
        MarginSpacingOptions =
        [
            new(
                "A to Z evenly",
                () =>
                {
                    _marginSpacing = 0;
                    Refresh();
                }
            )
            {
                Tip = "NSW Court of Appeal",
            },
            new(
                "Every 50 mm",
                () =>
                {
                    _marginSpacing = 50;
                    Refresh();
                }
            )
            {
                Tip = "WA Court of Appeal",
            },
        ];
        // Page labels are on unless turned off, which is why MoreChip mentions them only when
        // _pageLabels is false.
        PageLabelsSwitch = new(
            "The PDF’s page box shows these numbers",
            () =>
            {
                _pageLabels = !_pageLabels;
                Refresh();
            }
        )
        {
            Tip = "Typing 45 in a PDF reader goes to the page stamped 45. The Federal Court asks for this.",
        };
        SubDividerSwitch = new(
            "Sub-section dividers",
            () =>
            {
                _subDividers = !_subDividers;
                Refresh();
            }
        )
        {
            Tip = "A page before each sub-section, as for sections.",
        };
        // Size splitting counts as volumes in AnyVolumesOn, like VolumeSwitch.
        SizeSwitch = new(
            "Split by size, for an upload limit",
            () =>
            {
                _bySize = !_bySize;
                Refresh();
            }
        );
        LinkFilesSwitch = new(
            "The index links to each document’s file",
            () =>
            {
                _linkFiles = !_linkFiles;
                Refresh();
            }
        )
        {
            Tip = "Federal Court Format 1: the index PDF’s lines open the documents’ own PDFs, by relative path.",
        };
        // Naming by ID and naming by first page exclude each other. Turning this on clears
        // _byFirstPage; turning it off leaves the other alone. For example, with first-page naming
        // on, one press here leaves _byId true and _byFirstPage false.
        ByIdSwitch = new(
            "Name each document’s PDF by its ID",
            () =>
            {
                _byId = !_byId;
                if (_byId)
                {
                    _byFirstPage = false;
                }
                Refresh();
            }
        )
        {
            Tip = "PLA0001.pdf, PLA0002.pdf … all in one folder, as Queensland eTrial wants.",
        };
        // The mirror of ByIdSwitch: turning this on clears _byId, and turning it off changes
        // nothing else.
        ByFirstPageSwitch = new(
            "Name each document’s PDF by its first page number",
            () =>
            {
                _byFirstPage = !_byFirstPage;
                if (_byFirstPage)
                {
                    _byId = false;
                }
                Refresh();
            }
        )
        {
            Tip = "301.0001.pdf, 301.0158.pdf … all in one folder, as New Zealand’s electronic document protocol wants.",
        };
        IndexExcelSwitch = new(
            "Excel",
            () =>
            {
                _indexExcel = !_indexExcel;
                Refresh();
            }
        );
        IndexWordSwitch = new(
            "Word",
            () =>
            {
                _indexWord = !_indexWord;
                Refresh();
            }
        );
        // Turning eTrial on makes sure four index columns exist. Each pair passed to EnsureColumns
        // is a column name and the other names it may already go by. Turning it off removes no
        // columns.
        ETrialSwitch = new(
            "Queensland eTrial columns",
            () =>
            {
                _etrial = !_etrial;
                if (_etrial)
                {
                    EnsureColumns(
                        ("Document Type", ["Type"]),
                        ("Host Document ID", ["Host ID", "Host"]),
                        ("Author", ["From"]),
                        ("Recipient", ["To"])
                    );
                }
                Refresh();
            }
        )
        {
            Tip = "As the Court’s 2026 spreadsheet has them: Document ID, Date, Title, Type, Host Document ID, Author, Recipient, file name and a link to the file.",
        };
        ChronologySwitch = new(
            "A chronology, linked to the pages",
            () =>
            {
                _chronology = !_chronology;
                Refresh();
            }
        )
        {
            Tip = "The documents in date order, each line opening its first page, as a PDF and an Excel workbook.",
        };
        SpinesSwitch = new(
            "Spine labels for the folders",
            () =>
            {
                _spines = !_spines;
                Refresh();
            }
        );
        TabSheetsSwitch = new(
            "Tab labels to cut out",
            () =>
            {
                _tabSheets = !_tabSheets;
                Refresh();
            }
        )
        {
            Tip = "A label for each tab, with its number and the document's short title, 48 to an A4 page, to slide into the divider tabs.",
        };

        // Three fixed watermark strengths, 0.10, 0.20 and 0.40. Each button stores its value
        // directly, so no other strength can be picked from here.
        StrengthChoices =
        [
            new(
                "Faint",
                () =>
                {
                    _watermarkStrength = 0.10;
                    Refresh();
                }
            ),
            new(
                "Light",
                () =>
                {
                    _watermarkStrength = 0.20;
                    Refresh();
                }
            ),
            new(
                "Strong",
                () =>
                {
                    _watermarkStrength = 0.40;
                    Refresh();
                }
            ),
        ];
        SearchableSwitch = new(
            "Make scanned pages searchable",
            () =>
            {
                _searchable = !_searchable;
                Refresh();
            }
        )
        {
            Tip = "Pages without text are read with the text recognition built into Windows while the documents are checked.",
        };

        // Two ways of printing Word documents. The final-version choice, as its tip says, works on
        // a copy and leaves the source file unchanged.
        WordMarkupOptions =
        [
            new(
                "Print with tracked changes shown",
                () =>
                {
                    _wordMarkup = WordMarkup.Shown;
                    Refresh();
                }
            )
            {
                Tip = "As Word shows the document, changes and comments included. Usually right for evidence.",
            },
            new(
                "Print the final version",
                () =>
                {
                    _wordMarkup = WordMarkup.FinalVersion;
                    Refresh();
                }
            )
            {
                Tip = "Every tracked change accepted and comments left out, in a copy. The original is untouched.",
            },
        ];
        NoteChangesSwitch = new(
            "Say what is new, replaced or withdrawn",
            () =>
            {
                _noteChanges = !_noteChanges;
                Refresh();
            }
        )
        {
            Tip = "A short note under each such document in the index, since the edition whose numbers are kept.",
        };
        // Paper size for the pages the bundle itself makes.
        PaperOptions =
        [
            new(
                "A4",
                () =>
                {
                    _paper = GeneratedPaper.A4;
                    Refresh();
                }
            ),
            new(
                "US Letter",
                () =>
                {
                    _paper = GeneratedPaper.Letter;
                    Refresh();
                }
            ),
        ];

        // When off, each volume's index links only to its own documents, as the tip says.
        LinkVolumesSwitch = new(
            "Index lines link to other volumes",
            () =>
            {
                _linkVolumes = !_linkVolumes;
                Refresh();
            }
        )
        {
            Tip = "Off, each volume’s index links only to its own documents, as the Supreme Court of Canada and the Court of Appeal for Ontario ask.",
        };
        // Each label is a sample of the bookmark format it selects, not a title taken from the
        // bundle.
        BookmarkTitleOptions =
        [
            new(
                "Tab 1 — Statement of claim",
                () =>
                {
                    _bookmarkTitles = BookmarkTitles.TabAndTitle;
                    Refresh();
                }
            )
            {
                Tip = "The tab and the description.",
            },
            new(
                "01. Statement of claim",
                () =>
                {
                    _bookmarkTitles = BookmarkTitles.NumberedTitle;
                    Refresh();
                }
            )
            {
                Tip = "As the Federal Court of Australia’s eBooks practice note shows.",
            },
            new(
                "Statement of claim",
                () =>
                {
                    _bookmarkTitles = BookmarkTitles.TitleOnly;
                    Refresh();
                }
            )
            {
                Tip = "The description alone, as Victoria and Singapore ask.",
            },
            new(
                "Statement of claim (page 12)",
                () =>
                {
                    _bookmarkTitles = BookmarkTitles.TitleAndPage;
                    Refresh();
                }
            )
            {
                Tip = "With the document’s first page, as the guidance in England and Wales and PD 27A ask.",
            },
        ];
        OpenFullSizeSwitch = new(
            "Opens at 100%",
            () =>
            {
                _openFullSize = !_openFullSize;
                Refresh();
            }
        )
        {
            Tip = "The guidance on e-bundles in England and Wales, PD 27A family bundles and the Irish Court of Appeal ask for a default view of 100%.",
        };

        // Runs after every control is built and starts the index with three columns combined as
        // flags: tab, document and page range.
        ResetColumns(
            IndexColumns.Tab
                | IndexColumns.Document
                | IndexColumns.PageRange
        );
    }

    /// <summary>
    /// Set once inside BuildChoices. Until then each holds null despite its non-null type.
    /// </summary>
    public Tools.Choice LinkVolumesSwitch { get; private set; } = null!;
    public Tools.Choice OpenFullSizeSwitch { get; private set; } = null!;
    /// <summary>
    /// True when the bundle is split by volume, by size, or both.
    /// </summary>
    public bool AnyVolumesOn => _volumes || _bySize;
    public Tools.Choice PageLabelsSwitch { get; private set; } = null!;
    public Tools.Choice RomanSwitch { get; private set; } = null!;
    public Tools.Choice RestartSwitch { get; private set; } = null!;
    public bool MarginLettersOn => _marginLetters != MarginLetters.None;
    /// <summary>
    /// A short summary of the less common numbering settings, joined with " · ". For example,
    /// _digits "3" with Roman index numbering gives "001 · index i, ii". When no setting applies it
    /// shows "As usual".
    /// </summary>
    public string MoreChip
    {
        get
        {
            List<string> bits = [];
            // NumberStyles.None accepts plain digits only. "-2", " 3" and "" all fail, and then no
            // digits entry is added.
            if (
                int.TryParse(
                    _digits,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int digits
                ) && digits > 0
            )
            {
                // Pads a sample "1" with zeros to the chosen width: 1 gives "1" and 4 gives
                // "0001". The digits > 0 test already keeps digits - 1 from going negative.
                bits.Add(new string('0', Math.Max(0, digits - 1)) + "1");
            }
            if (_romanFront)
            {
                bits.Add("index i, ii");
            }
            if (_restartVolumes)
            {
                bits.Add("by volume");
            }
            if (_marginLetters != MarginLetters.None)
            {
                bits.Add("margin A–Z");
            }
            // Page labels are on by default, so this entry appears only when they have been turned
            // off.
            if (!_pageLabels)
            {
                bits.Add("no PDF labels");
            }
            return bits.Count > 0 ? string.Join(" · ", bits) : "As usual";
        }
    }
    public Tools.Choice SubDividerSwitch { get; private set; } = null!;
    public Tools.Choice SizeSwitch { get; private set; } = null!;
    public Tools.Choice LinkFilesSwitch { get; private set; } = null!;
    public Tools.Choice ByIdSwitch { get; private set; } = null!;
    public Tools.Choice ByFirstPageSwitch { get; private set; } = null!;
    public Tools.Choice IndexExcelSwitch { get; private set; } = null!;
    public Tools.Choice IndexWordSwitch { get; private set; } = null!;
    public Tools.Choice ETrialSwitch { get; private set; } = null!;
    public Tools.Choice ChronologySwitch { get; private set; } = null!;
    public Tools.Choice SpinesSwitch { get; private set; } = null!;
    public Tools.Choice TabSheetsSwitch { get; private set; } = null!;

    /// <summary>
    /// The array is built on first read and reused after that. Each IsSelected is set from
    /// _coverStyle at the moment the array is first built.
    /// </summary>
    public IReadOnlyList<Tools.Choice> CoverStyleChoices =>
        _coverStyles ??= new Tools.Choice[]
        {
            new(
                "Modern",
                () => SetCoverStyle(CoverStyle.Modern)
            )
            {
                Tip = "Clean sans-serif type",
                IsSelected = _coverStyle == CoverStyle.Modern,
            },
            new(
                "Traditional",
                () => SetCoverStyle(CoverStyle.Traditional)
            )
            {
                Tip = "Times New Roman, as court forms usually are",
                IsSelected = _coverStyle == CoverStyle.Traditional,
            },
        };

    /// <summary>
    /// Shared by both cover style buttons, so changing the style always ends with Refresh.
    /// </summary>
    private void SetCoverStyle(CoverStyle style)
    {
        _coverStyle = style;
        Refresh();
    }

    /// <summary>
    /// The font the cover preview uses, following the style chosen above.
    /// </summary>
    public FontFamily CoverPreviewFont =>
        _coverStyle == CoverStyle.Traditional
            ? new FontFamily("Times New Roman, Liberation Serif, serif")
            : FontFamily.Default;

    /// <summary>
    /// An empty string means no logo. The remove command sets it back to that.
    /// </summary>
    public bool HasCoverLogo => _coverLogo.Length > 0;
    /// <summary>
    /// Shows only the file name of the chosen logo, not its full path.
    /// </summary>
    public string CoverLogoLine =>
        _coverLogo.Length > 0 ? Path.GetFileName(_coverLogo) : "Add your firm’s logo";
    /// <summary>
    /// A new command is made on each read. It does nothing when there is no host or work is
    /// running.
    /// </summary>
    public System.Windows.Input.ICommand ChooseCoverLogo =>
        new Conversion.Act(async () =>
        {
            if (_host is null || _isBusy)
            {
                return;
            }
            string path = await _host.PickFileAsync("your firm’s logo (PNG or JPEG)", ["*.png", "*.jpg", "*.jpeg"]);
            // A null or empty path means the picker was dismissed. The current logo is kept.
            if (path is null or { Length: 0 })
            {
                return;
            }
            // PictureProblem returns a message for an unusable picture and null for a usable one.
            // Only a null result stores the path, so a rejected file leaves the old logo in place.
            string problem = Engines.Pdf.Watermark.PictureProblem(path);
            if (problem is not null)
            {
                Toast.Show(problem, null, null, Conversion.Tone.Warn, seconds: 6);
                return;
            }
            _coverLogo = path;
            Refresh();
        });
    /// <summary>
    /// Clears the logo back to the empty string that HasCoverLogo reads as none.
    /// </summary>
    public System.Windows.Input.ICommand RemoveCoverLogo =>
        new Conversion.Act(() =>
        {
            _coverLogo = string.Empty;
            Refresh();
        });

    /// <summary>
    /// Replaces the whole filing record and then raises the three properties derived from it. It
    /// also calls Recheck and invalidates the preview. WorkChanged and the template state are
    /// skipped while _applying is true, so changes made during that time do not fire them.
    /// </summary>
    private void SetFiling(FilingDetails filing)
    {
        _filing = filing;
        Raise(nameof(HasFiling));
        Raise(nameof(FilingRows));
        Raise(nameof(CoverSummary));
        Recheck();
        Preview.Invalidate();
        if (!_applying)
        {
            WorkChanged?.Invoke();
            RefreshTemplateState(false);
        }
    }

    /// <summary>
    /// Each setter copies the record with one field changed through `with`. A null from the binding
    /// is stored as an empty string.
    /// </summary>
    public string FiledOnBehalfOf
    {
        get => _filing.OnBehalfOf;
        set => SetFiling(_filing with { OnBehalfOf = value ?? string.Empty });
    }
    public string PreparedBy
    {
        get => _filing.PreparedBy;
        set => SetFiling(_filing with { PreparedBy = value ?? string.Empty });
    }
    public string LawFirm
    {
        get => _filing.LawFirm;
        set => SetFiling(_filing with { LawFirm = value ?? string.Empty });
    }
    public string FilingTelephone
    {
        get => _filing.Telephone;
        set => SetFiling(_filing with { Telephone = value ?? string.Empty });
    }
    public string FilingEmail
    {
        get => _filing.Email;
        set => SetFiling(_filing with { Email = value ?? string.Empty });
    }
    public string AddressForService
    {
        get => _filing.AddressForService;
        set => SetFiling(_filing with { AddressForService = value ?? string.Empty });
    }
    public string FilingReference
    {
        get => _filing.Reference;
        set => SetFiling(_filing with { Reference = value ?? string.Empty });
    }

    /// <summary>
    /// True once any preparer detail makes the record count as not empty.
    /// </summary>
    public bool HasFiling => !_filing.IsEmpty;

    /// <summary>The filled-in lines of the preparer block, as the cover carries them.</summary>
    public IReadOnlyList<string> FilingRows => [.. _filing.Rows().Select(row => $"{row.Label}: {row.Value}")];
    /// <summary>
    /// Follows the same pattern as the cover logo: an empty path means no picture.
    /// </summary>
    public bool HasWatermarkPicture => _watermarkPicture.Length > 0;
    public string WatermarkPictureLine =>
        _watermarkPicture.Length > 0 ? Path.GetFileName(_watermarkPicture) : "No picture";
    /// <summary>
    /// Same steps as ChooseCoverLogo: skip when there is no host or work is running, treat an empty
    /// path as cancel, reject a file PictureProblem objects to, and otherwise store the path and
    /// refresh.
    /// </summary>
    public System.Windows.Input.ICommand ChooseWatermarkPicture =>
        new Conversion.Act(async () =>
        {
            if (_host is null || _isBusy)
            {
                return;
            }
            string path = await _host.PickFileAsync("a picture for the watermark (PNG or JPEG)", ["*.png", "*.jpg", "*.jpeg"]);
            if (path is null or { Length: 0 })
            {
                return;
            }
            string problem = Engines.Pdf.Watermark.PictureProblem(path);
            if (problem is not null)
            {
                Toast.Show(problem, null, null, Conversion.Tone.Warn, seconds: 6);
                return;
            }
            _watermarkPicture = path;
            Refresh();
        });
    /// <summary>
    /// Clearing the path turns HasWatermarkPicture false and resets the line to "No picture".
    /// </summary>
    public System.Windows.Input.ICommand RemoveWatermarkPicture =>
        new Conversion.Act(() =>
        {
            _watermarkPicture = string.Empty;
            Refresh();
        });

    // The person's own index, which stands in where the generated one would go.
    public bool HasOwnIndex => _ownIndex.Length > 0;
    /// <summary>
    /// The inverse of HasOwnIndex, so a view can bind to either one without a converter.
    /// </summary>
    public bool NoOwnIndex => _ownIndex.Length == 0;
    /// <summary>
    /// Names the file the person chose. For a Word index that is the source document, not the kept
    /// PDF. Choosing "Index.docx" shows "Using your own index, Index.docx (made into a PDF with
    /// Word), in place of…".
    /// </summary>
    public string OwnIndexLine =>
        _ownIndex.Length == 0
            ? string.Empty
            : "Using your own index, "
                + Path.GetFileName(_ownIndexFrom.Length > 0 ? _ownIndexFrom : _ownIndex)
                + (_ownIndexFrom.Length > 0 ? " (made into a PDF with Word)" : string.Empty)
                + ", in place of the generated one. Each line that starts with a document's tab, "
                + "or else its title, is linked to it; any document it does not list is named "
                + "when the bundle is built.";

    /// <summary>
    /// Accepts a PDF or any of the Word extensions, each turned into a "*.ext" filter. A Word file
    /// is converted and its PDF copied into local storage before the index settings change. If the
    /// conversion fails, nothing is changed.
    /// </summary>
    public System.Windows.Input.ICommand ChooseOwnIndex =>
        new Conversion.Act(async () =>
        {
            if (_host is null || _isBusy)
            {
                return;
            }
            string path = await _host.PickFileAsync(
                "your own index (PDF or Word)",
                ["*.pdf", .. Quabelio.Engines.DocumentTypes.WordExtensions.Select(extension => $"*{extension}")]
            );
            if (path is null or { Length: 0 })
            {
                return;
            }
            string originalDocument = string.Empty;
            // The extension test ignores case, so "Index.PDF" is used as it is and not converted.
            if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                StatusLine = "Making " + Path.GetFileName(path) + " into a PDF…";
                // Passing a default token means the conversion cannot be cancelled from here.
                Tools.MadePdf made = await Tools.MadePdf.MakeAsync(path, cancel: default);
                try
                {
                    // The toast shows the converter's own message when it gives one, or else a
                    // general sentence naming the file.
                    if (!made.IsMade)
                    {
                        Toast.Show(
                            made.Problem
                                ?? $"{Path.GetFileName(path)} could not be made into a PDF.",
                            null,
                            null,
                            Conversion.Tone.Warn,
                            seconds: 6
                        );
                        return;
                    }
                    // Copied out, since the temporary copy is removed once this
                    // page's work is done.
                    string kept = Path.Combine(
                        Engines.Workspace.LocalStore.Folder("Own indexes"),
                        OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(path), max: 120)
                            + " "
                            + Guid.NewGuid().ToString("N")[..6]
                            + ".pdf"
                    );
                    // File.Copy without overwrite fails if the target already exists, which the
                    // GUID suffix makes unlikely.
                    File.Copy(made.Path, kept);
                    // Records the Word source so that OwnIndexLine can name it, while _ownIndex
                    // points at the kept PDF.
                    originalDocument = path;
                    path = kept;
                }
                finally
                {
                    (made as IDisposable)?.Dispose();
                }
            }
            // _ownIndexFrom stays empty when a PDF was chosen directly. The index is also switched
            // on, because the own index only takes the generated index's place.
            _ownIndex = path;
            _ownIndexFrom = originalDocument;
            _index = true;
            Refresh();
            // Confirms the change, since the linking of index lines only happens when the bundle
            // is built.
            Toast.Show(
                "Your own index is in place of the generated one. Check the preview: "
                    + "its lines are linked when the bundle is built.",
                null,
                null,
                Conversion.Tone.Ok,
                seconds: 6
            );
        });
}
