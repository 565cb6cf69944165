using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Conversion;

/// <summary>
/// The spreadsheet tool's settings, and what they say to whoever is about to
/// produce a sheet with them.
/// <para>
/// The sentence built here states the page, the margins, the lowest the type
/// is allowed to go and the extras that are switched on, so that what a
/// default is doing is something a reader can see before converting.
/// </para>
/// </summary>
public static class SheetsDefaults
{
    /// <summary>
    /// The spreadsheet tool's rules, read through the shared settings layer
    /// (<see cref="DefaultSettings"/>). Both the settings and the policy
    /// default from one <see cref="Rules"/>, so they are the same sums.
    /// </summary>
    public static Rules Load()
    {
        var rules = new Rules();
        // With no settings record stored, a new record's own defaults apply, so the tool still
        // runs on those defaults.
        (DefaultSettings.Load<ExcelSettingsRecord>("excel") ?? new ExcelSettingsRecord()).ApplyTo(rules);
        return rules;
    }

    /// <summary>
    /// The expanded counterpart of <see cref="Load"/> for the conversion: the
    /// settings and the policy, side by side.
    /// </summary>
    public static (ExcelConversionSettings settings, ConversionPolicy policy) SpreadsheetRules()
    {
        Rules rules = Load();
        // Both come from the one loaded Rules object, so settings and policy cannot disagree about
        // a saved value.
        return (rules.ToSettings(), rules.ToPolicy());
    }

    /// <summary>
    /// One sentence describing the rules by what they do: the page, then what
    /// the rest buys.
    /// <para>
    /// Reads off the values, so the sentence cannot state figures the rules
    /// do not use.
    /// </para>
    /// </summary>
    public static string Describe(Rules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        List<string> pieces = [];

        // Any paper value other than A5 or A3 is described as A4, so a choice added to PaperChoice
        // is named A4 until it gets its own case here.
        pieces.Add(rules.Paper switch
        {
            PaperChoice.A5 => "A5",
            PaperChoice.A3 => "A3",
            _ => "A4",
        });

        pieces.Add(rules.Orientation switch
        {
            OrientationChoice.Portrait => "portrait",
            OrientationChoice.Landscape => "landscape",
            _ => "whichever way fits",
        });

        // The margin choice is named from its enum member, so renaming a member changes the
        // wording the user sees.
        pieces.Add($"{rules.Margins.ToString().ToLowerInvariant()} margins");

        // Invariant culture keeps the figure free of local number formats. A floor of 7.5 point
        // prints as "7.5", and 8 prints as "8".
        pieces.Add(rules.FloorKind == FloorKind.Percent
            ? $"text kept at {rules.FloorPercent.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}% or more"
            : $"text kept at {rules.FloorPoint.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} point or more");

        if (rules.Gridlines) pieces.Add("grid lines");
        if (rules.BlackAndWhite) pieces.Add("black and white");
        if (rules.ShowHiddenRows || rules.ShowHiddenColumns)
            pieces.Add("hidden rows and columns shown");

        string joined = string.Join(", ", pieces);
        // The paper piece is always added first and is never empty, so joined[0] exists.
        return char.ToUpperInvariant(joined[0]) + joined[1..];
    }
}
