using System.Windows.Input;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One row on the list side of the templates editor: where a kind's templates live. A
/// country or the General catch-all a template is kept under when no court has been named.
/// </summary>
public sealed class TemplateCountry(string name, int count,
                                    bool isSelected, Action choose) : Observable
{
    public string Name { get; } = name;

    /// <summary>
    /// The two-letter prefix a name prints under. Only the known countries have one;
    /// anything else has no code.
    /// </summary>
    public string Code { get; } = name switch
    {
        "Australia" => "AU",
        "United Kingdom" => "UK",
        "Ireland" => "IE",
        "Canada" => "CA",
        "United States" => "US",
        "New Zealand" => "NZ",
        "Singapore" => "SG",
        "Hong Kong" => "HK",
        _ => string.Empty
    };

    public bool HasCode => Code.Length > 0;
    /// <summary>
    /// General is recognised by its name alone, so a country called General would be treated as the
    /// catch-all.
    /// </summary>
    public bool IsGeneral => Name == "General";

    /// <summary>
    /// A country that has no code and is not the General catch-all.
    /// </summary>
    public bool IsOwn => !HasCode && !IsGeneral;
    public string Label => IsGeneral ? "Any court" : Name;
    /// <summary>
    /// Invariant culture keeps the count free of local digit grouping.
    /// </summary>
    public string Count { get; } = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public bool IsSelected { get; } = isSelected;
    /// <summary>
    /// A new command is built on each read; it always runs the same choose action.
    /// </summary>
    public ICommand Choose => new Act(choose);
}
