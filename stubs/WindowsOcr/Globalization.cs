// A stand-in for Windows' Windows.Globalization.Language, as the text-recognition stand-in (read with
// tesseract) names its languages.
using System.Globalization;

namespace Windows.Globalization;

/// <summary>A language by its tag, such as "en-US".</summary>
public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;

    /// <summary>The language's name as .NET knows it, or the tag when it knows none.</summary>
    public string DisplayName
    {
        get
        {
            try
            {
                return CultureInfo.GetCultureInfo(LanguageTag).DisplayName;
            }
            catch (CultureNotFoundException)
            {
                return LanguageTag;
            }
        }
    }
}
