/*
 * Stores one dictation record: the target application and window, the text, whether it was
 * inserted, any error, and the language, model and hardware used. Stored properties have defaults,
 * and Id and CreatedAt are set at construction unless an initializer supplies them. The JsonIgnore
 * properties are recomputed on every read for display, localized through LocalizationService, and
 * left out of serialization.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using VoiceType.Services;

namespace VoiceType.Models;

public sealed class DictationHistoryEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    public string ApplicationName { get; init; } = string.Empty;

    public string WindowTitle { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public bool Inserted { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    public string LanguageCode { get; init; } = "auto";

    public bool TranslatedToEnglish { get; init; }

    public string ModelName { get; init; } = string.Empty;

    public string HardwareName { get; init; } = string.Empty;

    /// <summary>
    /// Takes the first text element, so a surrogate pair or combining sequence stays whole; a blank
    /// name gives "?".
    /// </summary>
    [JsonIgnore]
    public string ApplicationInitial =>
        string.IsNullOrWhiteSpace(ApplicationName)
            ? "?"
            : StringInfo.GetNextTextElement(ApplicationName.Trim()).ToUpperInvariant();

    /// <summary>
    /// Converts CreatedAt to the local zone before applying the fixed day-first pattern.
    /// </summary>
    [JsonIgnore]
    public string LocalTimeText =>
        CreatedAt.ToLocalTime().ToString("dd.MM.yyyy · HH:mm", CultureInfo.CurrentCulture);

    [JsonIgnore]
    public string StatusText => LocalizationService.Translate(Inserted ? "Вставлено" : "Не вставлено");

    [JsonIgnore]
    public string ErrorDisplay => LocalizationService.Translate(ErrorMessage);

    [JsonIgnore]
    public string TechnicalDetails
    {
        get
        {
            // Codes the catalog does not support are shown as stored instead of by display name.
            string language = SpeechLanguageCatalog.IsSupported(LanguageCode)
                ? SpeechLanguageCatalog.DisplayName(
                    LanguageCode,
                    LocalizationService.CurrentLanguageCode)
                : LanguageCode;
            string languageText = TranslatedToEnglish
                ? $"{language} → English"
                : language;
            string[] values =
            [
                languageText,
                ModelName,
                HardwareName
            ];

            // Blank parts are skipped so no stray separators appear; an empty ModelName gives
            // "language · hardware".
            return string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        }
    }

    [JsonIgnore]
    public string CopyActionText => LocalizationService.Translate("Копировать");

    [JsonIgnore]
    public string OpenInEditorActionText => LocalizationService.Translate("В редактор");

    [JsonIgnore]
    public string DeleteActionText => LocalizationService.Translate("Удалить");
}
