using System.Globalization;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Shrink;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shrink;

/// <summary>The window behind "Make smaller": smaller pictures and splitting, applied to each file.</summary>
public sealed class ShrinkViewModel : FileToolViewModel<ShrinkSettings>, IToolFiles
{
    /// <summary>Common sizes limits are quoted in, offered directly below the split field.</summary>
    private static readonly double[] Presets = [10, 20, 30];
    /// <summary>
    /// 0 means no split, and a target of 0 means nothing is aimed for.
    /// </summary>
    private double _split;
    private double _target;
    private double _dpi = 150;
    private string _splitText = string.Empty;
    private string _splitProblem = string.Empty;
    private string _targetText = string.Empty;
    private string _targetProblem = string.Empty;

    /// <summary>Creates the tool with the fineness choices and the saved settings applied.</summary>
    public ShrinkViewModel()
    {
        FinenessOptions = new Choice[]
        {
            new("Smallest", () => Dpi = 100) { Tip = "Pictures at 100 dots per inch: fine on screen, soft in print." },
            new("Standard", () => Dpi = 150) { Tip = "Pictures at 150 dots per inch: sharp on screen and good in print." },
            new("Sharp", () => Dpi = 220) { Tip = "Pictures at 220 dots per inch: for fine detail such as plans." },
            new("Keep", () => Dpi = 0) { Tip = "Pictures are not touched: to split a file without changing how it looks." },
        };
        SplitOptions = new Choice[]
        {
            new("Don’t split", () => Split = 0),
            new("10 MB", () => Split = 10),
            new("20 MB", () => Split = 20),
            new("30 MB", () => Split = 30) { Tip = "The Federal Court’s eLodgment limit." },
        };
        // Saved settings are applied before the marks are set; Mark runs again here so the ticks
        // are right even when the saved values equal the field defaults and no setter reports a
        // change.
        LoadDefaults();
        Mark();
    }

    /// <summary>Which tool this is.</summary>
    public override JobTool Kind => JobTool.Shrink;

    /// <summary>Settings file each tool keeps its last choices in.</summary>
    protected override string DefaultsKey => "shrink";

    /// <summary>Folder the result goes in when none was chosen.</summary>
    protected override string DefaultFolderName => "Smaller copies";

    /// <summary>The button label: names how many are waiting when there is more than one.</summary>
    public override string RunLabel => RowCount > 1 ? $"Make {RowCount} smaller" : "Make smaller";

    /// <summary>Hands over files, sizes shown: from the window and the menu's Add… button.</summary>
    public Task AddPathsAsync(IReadOnlyList<string> paths) => AddFilesAsync(paths);

    /// <summary>Smaller copies are checked before they are saved.</summary>
    protected override bool HasResultsScreen => true;

    /// <summary>The box's title for a file made smaller.</summary>
    protected override string MadePhrase => "made smaller";

    /// <summary>The box's title when a file is already small enough.</summary>
    protected override string UnchangedPhrase => "already as small as it can be";

    /// <summary>The fineness choices.</summary>
    public IReadOnlyList<Choice> FinenessOptions { get; }

    /// <summary>The split choices.</summary>
    public IReadOnlyList<Choice> SplitOptions { get; }

    /// <summary>Picture fineness in dots per inch; 0 leaves pictures untouched. Applied to every file.</summary>
    public double Dpi
    {
        get => _dpi;
        set
        {
            if (Set(ref _dpi, value))
            {
                Mark();
                Changed();
                Raise(nameof(DpiLine));
                // A target is ignored whenever pictures are kept, so this has to follow every
                // fineness change as well as every target change.
                Raise(nameof(TargetIgnored));
            }
        }
    }

    /// <summary>Explains the current fineness setting.</summary>
    public string DpiLine => _dpi switch
    {
        <= 0 => "Pictures left exactly as they are. Choose a size to split under below: the file is only split.",
        <= 100 => "Smallest: for email. Fine on screen; photographs look soft when printed.",
        <= 150 => "Standard: for filing. Sharp on screen and good when printed.",
        _ => "Sharp: for plans, drawings and photographs that must keep fine detail.",
    };

    /// <summary>The typed split size, as shown in the field.</summary>
    public string SplitText
    {
        get => _splitText;
        set
        {
            _splitText = value ?? string.Empty;
            if (_splitText.Trim().Length == 0)
            {
                SplitProblem = string.Empty;
                // Clearing the field drops a typed size back to no split, but leaves a preset
                // picked above untouched.
                if (_split > 0 && !IsPreset(_split)) Split = 0;
            }
            else
            {
                var megabytes = Megabytes(_splitText);
                if (megabytes is { } size)
                {
                    SplitProblem = string.Empty;
                    // keepText stops SetSplit from rewriting the field while it is being typed in,
                    // so "2." is not replaced by "2".
                    SetSplit(size, keepText: true);
                }
                else
                    SplitProblem = "Type a size from 0.5 to 2000 MB, such as 5 or 2.5. Until then the setting above is used.";
            }
            Raise(nameof(SplitText));
        }
    }

    /// <summary>Why the typed split size is not used; empty when the field is blank or the size is usable.</summary>
    public string SplitProblem
    {
        get => _splitProblem;
        private set { if (Set(ref _splitProblem, value)) Raise(nameof(HasSplitProblem)); }
    }

    /// <summary>True while the split field holds text that is not a usable size.</summary>
    public bool HasSplitProblem => _splitProblem.Length > 0;

    /// <summary>Split everything into parts under this many megabytes; 0 does not split. Applied to every file.</summary>
    public double Split
    {
        get => _split;
        set => SetSplit(value, keepText: false);
    }

    /// <summary>Sets the split size, fixing the typed text up to match unless text drove this.</summary>
    private void SetSplit(double value, bool keepText)
    {
        if (Set(ref _split, value))
        {
            Mark();
            Changed();
        }
        if (!keepText)
        {
            // Text is kept only for a size the choices cannot show, so picking a preset clears the
            // field; 12.5 shows as "12.5", 7 as "7".
            _splitText = _split > 0 && !IsPreset(_split)
                ? _split.ToString("0.##", CultureInfo.InvariantCulture)
                : string.Empty;
            SplitProblem = string.Empty;
            Raise(nameof(SplitText));
        }
    }

    /// <summary>True for one of the quoted sizes.</summary>
    private static bool IsPreset(double megabytes) => Presets.Any(preset => Math.Abs(preset - megabytes) < 0.01);

    /// <summary>Reads a typed size as megabytes, such as "5" or "5 MB"; null for nothing usable.</summary>
    private static double? Megabytes(string text)
    {
        // "MB" is removed anywhere in the text and in any case, so "5mb" and "5 MB" both read as
        // 5; the invariant culture makes "2.5" the only decimal form and "2,5" is refused.
        var trimmed = text.Trim().Replace("MB", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        // Sizes outside 0.5 to 2000 give null just as unreadable text does, so callers show one
        // message for both.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value is >= 0.5 and <= 2000
                ? value
                : null;
    }

    /// <summary>Expert: the typed size each file must be brought under, in megabytes; blank aims for nothing.</summary>
    public string TargetText
    {
        get => _targetText;
        set
        {
            _targetText = value ?? string.Empty;
            if (_targetText.Trim().Length == 0)
            {
                TargetProblem = string.Empty;
                SetTarget(0);
            }
            else
            {
                var megabytes = Megabytes(_targetText);
                if (megabytes is { } size)
                {
                    TargetProblem = string.Empty;
                    SetTarget(size);
                }
                else
                {
                    // An unusable target is treated as none at once, unlike the split field, which
                    // keeps the last good size.
                    TargetProblem = "Type a size from 0.5 to 2000 MB, such as 10. Until then no size is aimed for.";
                    SetTarget(0);
                }
            }
            Raise(nameof(TargetText));
        }
    }

    /// <summary>Why the typed size is not used; empty when the field is blank or the size is usable.</summary>
    public string TargetProblem
    {
        get => _targetProblem;
        private set { if (Set(ref _targetProblem, value)) Raise(nameof(HasTargetProblem)); }
    }

    /// <summary>True while the field holds text that is not a usable size.</summary>
    public bool HasTargetProblem => _targetProblem.Length > 0;

    /// <summary>Expert: the size each file must be brought under, in megabytes; 0 aims for nothing. Applied to every file.</summary>
    public double Target => _target;

    /// <summary>Sets the size aimed for and reports it.</summary>
    private void SetTarget(double megabytes)
    {
        if (Set(ref _target, megabytes))
        {
            Changed();
            Raise(nameof(TargetIgnored));
        }
    }

    /// <summary>True when an aimed-for size is being ignored because pictures are to be kept.</summary>
    public bool TargetIgnored => _target > 0 && _dpi <= 0;

    /// <summary>Moves the check marks to match the two properties.</summary>
    private void Mark()
    {
        // The bands meet halfway between the choices (125 between 100 and 150, 185 between 150 and
        // 220), so a saved odd value such as 140 still ticks exactly one fineness choice.
        FinenessOptions[0].IsSelected = _dpi is > 0 and < 125;
        FinenessOptions[1].IsSelected = _dpi is >= 125 and < 185;
        FinenessOptions[2].IsSelected = _dpi >= 185;
        FinenessOptions[3].IsSelected = _dpi <= 0;
        // Any split other than 10, 20 or 30 ticks no choice at all; the typed field then carries
        // the value instead.
        SplitOptions[0].IsSelected = _split <= 0;
        SplitOptions[1].IsSelected = Math.Abs(_split - 10) < 0.01;
        SplitOptions[2].IsSelected = Math.Abs(_split - 20) < 0.01;
        SplitOptions[3].IsSelected = Math.Abs(_split - 30) < 0.01;
    }

    /// <summary>Every setting as it stands now.</summary>
    public override ShrinkSettings CurrentSettings => new(_dpi, _split, _target);

    /// <summary>The settings a fresh launch starts with: pictures at standard, nothing split, nothing aimed for.</summary>
    protected override ShrinkSettings OriginalSettings => new(150, 0, 0);

    /// <summary>Applies saved settings and puts the typed target back in its field.</summary>
    protected override void ApplySettings(ShrinkSettings settings)
    {
        // Dpi comes first so that TargetIgnored is raised against the restored fineness when the
        // target is then set.
        Dpi = settings.DotsPerInch;
        Split = settings.SplitMegabytes;
        // The field is written directly rather than through TargetText so a saved value is not
        // parsed again; 0 leaves it blank.
        _targetText = settings.TargetMegabytes > 0
            ? settings.TargetMegabytes.ToString("0.##", CultureInfo.InvariantCulture)
            : string.Empty;
        TargetProblem = string.Empty;
        SetTarget(settings.TargetMegabytes);
        Raise(nameof(TargetText));
    }

    /// <summary>Describes a file for the window, by its size on disk.</summary>
    protected override (string Text, Tone Tone)? Describe(string path) =>
        (Size(new FileInfo(path).Length), Tone.Info);

    /// <summary>Makes one copy or more.</summary>
    protected override Task<FileOutcome> RunOneAsync(string path, string outputFolder, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var folder = outputFolder.Length > 0
            ? outputFolder
            : Path.Combine(Path.GetDirectoryName(path) ?? ".", "Smaller copies");
        var result = ShrinkJob.Run(path, folder, new()
        {
            PicturesDotsPerInch = _dpi > 0 ? _dpi : 150,
            KeepPictures = _dpi <= 0,
            SplitMegabytes = _split,
            TargetMegabytes = _target,
        }, progress, cancellationToken);

        // A file the job refused is a warning only when a size was aimed for; otherwise leaving it
        // unchanged is expected.
        if (result.Problem is { } problem)
            return Task.FromResult(new FileOutcome(
                "Left as it is", _target > 0 ? Tone.Warn : Tone.Info, [(problem, _target > 0 ? Tone.Warn : Tone.Info)], []));

        // Passed checks, notes and failures are listed in that order, each with its own tone.
        List<(string Word, Tone Tone)> checks =
        [
            .. result.Checks.Select(check => (check, Tone.Ok)),
            .. result.Notes.Select(note => (note, Tone.Warn)),
            .. result.Failures.Select(failure => (failure, Tone.Err)),
        ];
        // A valid copy is still a warning when it has notes or did not get under the target size;
        // an invalid one is an error whatever else it reports.
        var tone = result.Valid
            ? result.Notes.Count > 0 || !result.ReachedTarget ? Tone.Warn : Tone.Ok
            : Tone.Err;
        return Task.FromResult(new FileOutcome(
            result.Valid ? $"{Size(result.BytesBefore)} → {Size(result.BytesAfter)}" : "Failed checks", tone, checks, result.Paths));
    }

    /// <summary>Whole megabytes only when big, as the comparison line shows.</summary>
    private static string Size(long bytes)
    {
        // Binary megabytes: 5,767,168 bytes is 5.5 MB and shows as "5.5 MB"; 524,288 bytes shows
        // as "0.50 MB"; 15,728,640 shows as "15 MB".
        var megabytes = bytes / 1048576.0;
        return megabytes.ToString(megabytes < 1 ? "0.00" : megabytes < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
    }
}
