using System.Text;

namespace VoiceType.Services;

/// <summary>
/// Recognises text Whisper tends to produce from noise or silence: subtitle credits and sign-off
/// phrases learned from video captions, one word looping, and more text than the measured speech
/// could hold.
/// </summary>
public static class TranscriptHallucinationFilter
{
    /// <summary>
    /// Caption credits; any text containing one of these is rejected.
    /// </summary>
    private static readonly string[] CreditMarkers =
    [
        "субтитры сделал", "субтитры создавал", "субтитры подготовил", "редактор субтитров", "dimatorzok",
        "amara org", "subtitles by"
    ];

    /// <summary>
    /// Sign-off phrases; rejected only when they are the whole text.
    /// </summary>
    private static readonly HashSet<string> WholePhrases = new(StringComparer.Ordinal)
    {
        "продолжение следует", "спасибо за просмотр", "спасибо за внимание", "подписывайтесь на канал",
        "до новых встреч", "thank you for watching", "thanks for watching"
    };

    /// <summary>
    /// Fast speech stays under about 20 letters a second; 30 plus a small allowance leaves room for
    /// speech the detector trimmed.
    /// </summary>
    private const double MaximumLettersPerSecond = 30;
    private const int LetterAllowance = 20;

    public static bool IsLikelyHallucination(string text, TimeSpan totalSpeechDuration)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var normalized = Normalize(text);
        if (CreditMarkers.Any(marker => normalized.Contains(marker, StringComparison.Ordinal)) ||
            WholePhrases.Contains(normalized))
            return true;

        // A loop such as "спасибо спасибо спасибо …": at least eight words, at most a quarter of
        // them distinct.
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 8 && words.Distinct(StringComparer.Ordinal).Count() * 4 <= words.Length)
            return true;

        var letters = text.Count(char.IsLetterOrDigit);
        return letters > LetterAllowance + MaximumLettersPerSecond * Math.Max(0, totalSpeechDuration.TotalSeconds);
    }

    /// <summary>
    /// Lower case, letters and digits only, single spaces between words; "Спасибо за просмотр!"
    /// becomes "спасибо за просмотр".
    /// </summary>
    private static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
                builder.Append(character == 'ё' ? 'е' : character);
            else if (builder.Length > 0 && builder[^1] != ' ')
                builder.Append(' ');
        }
        return builder.ToString().TrimEnd();
    }
}
