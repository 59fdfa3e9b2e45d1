/*
 * Builds the initial recognition prompt: a fixed sentence for "ru" or "en", followed by the
 * caller's dictionary text and joined with one space.
 */
namespace VoiceType.Services;

/// <summary>Initial Whisper text is punctuation/spelling guidance; custom terms are supplied separately by the caller.</summary>
public static class RecognitionPrompt
{
    public const string RussianBase="Здравствуйте! Это точная расшифровка русской речи: слова записаны кириллицей, а предложения оформлены с правильной пунктуацией.";
    public const string EnglishBase="Hello! This is an accurate speech transcript with correct capitalization and punctuation.";

    public static string Base(string language)=>language switch{"ru"=>RussianBase,"en"=>EnglishBase,_=>string.Empty};

    /// <summary>
    /// Blank parts are dropped, so an unknown language with an empty dictionary yields an empty
    /// string.
    /// </summary>
    public static string Compose(string language,string dictionary)
        =>string.Join(" ",new[]{Base(language),dictionary}.Where(value=>!string.IsNullOrWhiteSpace(value)));
}
