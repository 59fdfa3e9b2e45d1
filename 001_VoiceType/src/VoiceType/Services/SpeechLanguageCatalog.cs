using System.Globalization;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Languages Whisper recognizes. The same codes serve as recognition languages and as interface
/// languages, so each one must be a culture that CultureInfo.GetCultureInfo knows; Whisper
/// languages without such a culture (la, oc, ht, ba, jw) are left out. "auto" is a recognition
/// choice only and is never a supported code.
/// </summary>
public static class SpeechLanguageCatalog
{
    private const string AutoCode = "auto";

    private static readonly string[] Codes =
    [
        "en", "zh", "de", "es", "ru", "ko", "fr", "ja", "pt", "tr", "pl", "ca", "nl", "ar", "sv",
        "it", "id", "hi", "fi", "vi", "he", "uk", "el", "ms", "cs", "ro", "da", "hu", "ta", "no",
        "th", "ur", "hr", "bg", "lt", "mi", "ml", "cy", "sk", "te", "fa", "lv", "bn", "sr", "az",
        "sl", "kn", "et", "mk", "br", "eu", "is", "hy", "ne", "mn", "bs", "kk", "sq", "sw", "gl",
        "mr", "pa", "si", "km", "sn", "yo", "so", "af", "ka", "be", "tg", "sd", "gu", "am", "yi",
        "lo", "uz", "fo", "ps", "tk", "nn", "mt", "sa", "lb", "my", "bo", "tl", "mg", "as", "tt",
        "haw", "ln", "ha", "su", "yue"
    ];

    private static readonly HashSet<string> SupportedCodes = new(Codes, StringComparer.Ordinal);

    /// <summary>
    /// The 25 European languages of Parakeet TDT 0.6B v3. The model detects which of them is
    /// spoken, so "auto" counts as supported; NemoSpeechRecognizer passes it to the model as a
    /// null language.
    /// </summary>
    private static readonly HashSet<string> ParakeetCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        AutoCode, "bg", "hr", "cs", "da", "nl", "en", "et", "fi", "fr", "de", "el", "hu", "it",
        "lv", "lt", "mt", "pl", "pt", "ro", "sk", "sl", "es", "sv", "ru", "uk"
    };

    public static IEnumerable<string> WhisperLanguageCodes => Codes;

    public static bool IsSupported(string code) => SupportedCodes.Contains(code);

    /// <summary>
    /// Recognition language as stored in settings: a supported code in lower case, otherwise
    /// "auto".
    /// </summary>
    public static string Normalize(string? code)
    {
        var normalized = code?.Trim().ToLowerInvariant() ?? string.Empty;
        return IsSupported(normalized) ? normalized : AutoCode;
    }

    public static bool IsParakeetSupported(string languageCode) => ParakeetCodes.Contains(languageCode);

    /// <summary>
    /// The language's name in the interface language, first letter capitalized: "de" reads
    /// "Немецкий" for "ru" and "German" for "en".
    /// </summary>
    public static string DisplayName(string code, string uiLanguageCode)
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            // CultureInfo.DisplayName is written in the current UI language.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(uiLanguageCode);
            var name = CultureInfo.GetCultureInfo(code).DisplayName;
            return name.Length == 0 ? code : char.ToUpper(name[0], CultureInfo.CurrentUICulture) + name[1..];
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    /// <summary>
    /// Recognition-language picker: automatic detection first, then every language sorted by its
    /// name in the interface language.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Options(string uiLanguageCode)
    {
        var comparer = StringComparer.Create(CultureInfo.GetCultureInfo(uiLanguageCode), ignoreCase: true);
        return Codes
            .Select(code => new LanguageOption(DisplayName(code, uiLanguageCode), code))
            .OrderBy(option => option.Name, comparer)
            .Prepend(new LanguageOption(LocalizationService.Translate("Автоопределение"), AutoCode))
            .ToList();
    }
}
