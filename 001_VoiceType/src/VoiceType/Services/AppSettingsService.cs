/*
 * Keeps the application settings in a per-user INI file: it loads the file at start-up, converts
 * between INI text and AppSettings, and writes it back through a temporary file. The public
 * constructor runs a fixed sequence: create the data folders, copy an INI found beside the
 * executable if the profile has none, read the INI or else the first readable of two JSON files or
 * else defaults, save at once, then delete the JSON files. Bad content never stops loading,
 * because each key falls back to its AppSettings default, and the immediate save rewrites the file
 * in normalized form.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed class AppSettingsService
{
    /// <summary>
    /// UTF-8 with a byte order mark, used for both writing and reading the file.
    /// </summary>
    private static readonly Encoding IniEncoding = new UTF8Encoding(true);
    private static readonly JsonSerializerOptions LegacyJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly string _settingsPath;
    /// <summary>
    /// Built from Current on first access and kept afterwards; it is not rebuilt when Save replaces
    /// Current.
    /// </summary>
    private SessionSettings? _session;
    /// <summary>
    /// Serializes Save calls on this instance so two writers never share the temporary file.
    /// </summary>
    private readonly object _syncRoot = new();

    public AppSettingsService()
    {
        // The Config folder must exist before the save below writes into it.
        AppPaths.EnsureDataDirectories();
        _settingsPath = AppPaths.SettingsFilePath;
        TryMigrateLegacyIni();

        if (File.Exists(_settingsPath))
        {
            Current = LoadIni();
        }
        else
        {
            Current = LoadLegacyJson() ?? new AppSettings();
        }
        // Saving right after load rewrites the file with only known keys and normalized values; if
        // the INI could not be read, this replaces it with defaults. If the save throws, the
        // constructor throws and the JSON files are left in place.
        Save(Current);
        DeleteLegacySettingsFiles();
    }

    public AppSettings Current { get; private set; }
    internal SessionSettings Session => _session ??= new SessionSettings(Current);

    /// <summary>
    /// Uses the given path and settings without touching the disk: no migration, no load and no
    /// initial save. A relative path is resolved against the current directory.
    /// </summary>
    internal AppSettingsService(string settingsPath, AppSettings initialSettings)
    {
        _settingsPath = Path.GetFullPath(settingsPath);
        Current = initialSettings;
    }
    public string SettingsPath => _settingsPath;

    /// <summary>
    /// Writes the full INI to a sibling .tmp file and moves it over the settings file, so a failed
    /// write leaves the previous file intact; Current changes only after the move succeeds, and any
    /// exception propagates.
    /// </summary>
    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_syncRoot)
        {
            string temporaryPath = _settingsPath + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, BuildIni(settings), IniEncoding);
                File.Move(temporaryPath, _settingsPath, overwrite: true);
                Current = settings;
            }
            finally
            {
                // After a successful move the temporary file is gone and this does nothing; after
                // a failure it removes the partial file.
                TryDeleteFile(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Any read error yields defaults, which the constructor then saves over the unreadable file.
    /// </summary>
    private AppSettings LoadIni()
    {
        try
        {
            string[] lines = File.ReadAllLines(_settingsPath, IniEncoding);
            return ReadIni(lines);
        }
        catch
        { return new AppSettings(); }
    }

    /// <summary>
    /// Each setting is looked up by section and key on its own; a missing or unparsable value takes
    /// the matching default from a fresh AppSettings, so one bad line affects only its own setting.
    /// Example: CudaGpuDeviceIndex=99 becomes 63, -5 becomes 0, and abc keeps the default.
    /// </summary>
    internal static AppSettings ReadIni(IEnumerable<string> lines)
    {
        Dictionary<string, string> values = ParseIni(lines);
        AppSettings defaults = new();

        // LastComponentsCheckUtc is the only value without a default: it is null when missing or
        // unparsable.
        return new AppSettings
        {
            InterfaceLanguage = NormalizeInterfaceLanguage(GetValue(values, "Application", "InterfaceLanguage") ?? defaults.InterfaceLanguage),
            Theme = ParseEnum(GetValue(values, "Application", "Theme"), defaults.Theme),
            RecognitionLanguage = NormalizeLanguage(GetValue(values, "Recognition", "Language") ?? defaults.RecognitionLanguage),
            RecognitionTask = ParseEnum(GetValue(values, "Recognition", "Task"), defaults.RecognitionTask),
            ComputeBackend = ParseEnum(GetValue(values, "Recognition", "ComputeBackend"), defaults.ComputeBackend),
            ComputeBackendAutoSelectionCompleted = ParseBoolean(GetValue(values, "Recognition", "ComputeBackendAutoSelectionCompleted"), defaults.ComputeBackendAutoSelectionCompleted),
            CudaGpuDeviceIndex = ParseInteger(GetValue(values, "Recognition", "CudaGpuDeviceIndex"), defaults.CudaGpuDeviceIndex, 0, 63),
            VulkanGpuDeviceIndex = ParseInteger(GetValue(values, "Recognition", "VulkanGpuDeviceIndex"), defaults.VulkanGpuDeviceIndex, 0, 63),
            SpeechModel = ParseSpeechModel(GetValue(values, "Recognition", "SpeechModel"), defaults.SpeechModel),
            ModelReadyMode = ParseEnum(GetValue(values, "Recognition", "ModelReadyMode"), defaults.ModelReadyMode),
            SpellCheckProvider = ParseEnum(GetValue(values, "Proofreading", "SpellCheckProvider"), defaults.SpellCheckProvider),
            AutoCorrectObviousTypos = ParseBoolean(GetValue(values, "Proofreading", "AutoCorrectObviousTypos"), defaults.AutoCorrectObviousTypos),
            RussianSlangEnabled = ParseBoolean(GetValue(values, "Proofreading", "RussianSlangEnabled"), defaults.RussianSlangEnabled),
            RussianProfanityEnabled = ParseBoolean(GetValue(values, "Proofreading", "RussianProfanityEnabled"), defaults.RussianProfanityEnabled),
            InsertRecognizedTextIntoPreviousWindow = ParseBoolean(GetValue(values, "Integration", "InsertRecognizedTextIntoPreviousWindow"), defaults.InsertRecognizedTextIntoPreviousWindow),
            KeepDictationHistory = ParseBoolean(GetValue(values, "History", "Enabled"), defaults.KeepDictationHistory),
            PushToTalkEnabled = ParseBoolean(GetValue(values, "Hotkeys", "PushToTalkEnabled"), defaults.PushToTalkEnabled),
            LayoutCorrectionPaused = ParseBoolean(GetValue(values, "Hotkeys", "LayoutCorrectionPaused"), defaults.LayoutCorrectionPaused),
            LayoutCorrectionEnabled = ParseBoolean(GetValue(values, "Hotkeys", "LayoutCorrectionEnabled"), defaults.LayoutCorrectionEnabled),
            AutoCorrectEditorLayout = ParseBoolean(GetValue(values, "Proofreading", "AutoCorrectEditorLayout"), defaults.AutoCorrectEditorLayout),
            PushToTalkChord = NormalizePushToTalkChord(GetValue(values, "Hotkeys", "PushToTalk"), defaults.PushToTalkChord),
            StartMinimized = ParseBoolean(GetValue(values, "Application", "StartMinimized"), defaults.StartMinimized),
            LastComponentsCheckUtc = ParseDateTimeOffset(GetValue(values, "Application", "LastComponentsCheckUtc"))
        };
    }

    /// <summary>
    /// Writes every setting in a fixed section order, passing language and push-to-talk values
    /// through the same normalizers as ReadIni, so only normalized values reach the file. The
    /// leading lines start with ';' and are skipped by ParseIni.
    /// </summary>
    internal static string BuildIni(AppSettings settings)
    {
        StringBuilder builder = new();

        builder.AppendLine("; VoiceType — локальные настройки приложения");
        builder.AppendLine("; Файл хранится в профиле текущего пользователя (%LocalAppData%).");
        builder.AppendLine();
        builder.AppendLine("[Recognition]");
        builder.Append("Language=").AppendLine(NormalizeLanguage(settings.RecognitionLanguage));
        builder.Append("Task=").AppendLine(settings.RecognitionTask.ToString());
        builder.Append("ComputeBackend=").AppendLine(settings.ComputeBackend.ToString());
        builder.Append("ComputeBackendAutoSelectionCompleted=").AppendLine(ToIniBoolean(settings.ComputeBackendAutoSelectionCompleted));
        builder.Append("CudaGpuDeviceIndex=").AppendLine(settings.CudaGpuDeviceIndex.ToString(CultureInfo.InvariantCulture));
        builder.Append("VulkanGpuDeviceIndex=").AppendLine(settings.VulkanGpuDeviceIndex.ToString(CultureInfo.InvariantCulture));
        builder.Append("SpeechModel=").AppendLine(settings.SpeechModel.ToString());
        builder.Append("ModelReadyMode=").AppendLine(settings.ModelReadyMode.ToString());
        builder.AppendLine();
        builder.AppendLine("[Proofreading]");
        builder.Append("SpellCheckProvider=").AppendLine(settings.SpellCheckProvider.ToString());
        builder.Append("AutoCorrectObviousTypos=").AppendLine(ToIniBoolean(settings.AutoCorrectObviousTypos));
        builder.Append("RussianSlangEnabled=").AppendLine(ToIniBoolean(settings.RussianSlangEnabled));
        builder.Append("RussianProfanityEnabled=").AppendLine(ToIniBoolean(settings.RussianProfanityEnabled));
        builder.Append("AutoCorrectEditorLayout=").AppendLine(ToIniBoolean(settings.AutoCorrectEditorLayout));
        builder.AppendLine();
        builder.AppendLine("[Integration]");
        builder.Append("InsertRecognizedTextIntoPreviousWindow=").AppendLine(ToIniBoolean(settings.InsertRecognizedTextIntoPreviousWindow));
        builder.AppendLine();
        builder.AppendLine("[History]");
        builder.Append("Enabled=").AppendLine(ToIniBoolean(settings.KeepDictationHistory));
        builder.AppendLine();
        builder.AppendLine("[Hotkeys]");
        builder.Append("PushToTalkEnabled=").AppendLine(ToIniBoolean(settings.PushToTalkEnabled));
        builder.Append("LayoutCorrectionPaused=").AppendLine(ToIniBoolean(settings.LayoutCorrectionPaused));
        builder.Append("LayoutCorrectionEnabled=").AppendLine(ToIniBoolean(settings.LayoutCorrectionEnabled));
        // Falls back to CapsLock when the chord is empty or unrecognized, whereas ReadIni falls
        // back to the AppSettings default.
        builder.Append("PushToTalk=")
            .AppendLine(NormalizePushToTalkChord(settings.PushToTalkChord, "CapsLock"));
        builder.AppendLine();
        builder.AppendLine("[Application]");
        builder.Append("InterfaceLanguage=").AppendLine(NormalizeInterfaceLanguage(settings.InterfaceLanguage));
        builder.Append("Theme=").AppendLine(settings.Theme.ToString());
        builder.Append("StartMinimized=").AppendLine(ToIniBoolean(settings.StartMinimized));
        builder.Append("LastComponentsCheckUtc=")
            .AppendLine(settings.LastComponentsCheckUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty);

        return builder.ToString();
    }

    /// <summary>
    /// Flattens the file into "Section.Key" entries compared without case; a later duplicate
    /// overwrites an earlier one, and keys before any section header get an empty section that
    /// GetValue never asks for. Example: "Language = ru" under [Recognition] becomes
    /// Recognition.Language → ru.
    /// </summary>
    private static Dictionary<string, string> ParseIni(IEnumerable<string> lines)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        string section = string.Empty;

        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            // Only whole-line comments are recognized; text after a value, such as "ru ; note",
            // stays part of the value.
            if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
            {
                continue;
            }

            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                section = trimmed[1..^1].Trim();
                continue;
            }

            // Splits at the first '=', so a value may itself contain '='; a line with no '=' or
            // with an empty key is ignored.
            int separatorIndex = trimmed.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            string key = trimmed[..separatorIndex].Trim();
            string value = trimmed[(separatorIndex + 1)..].Trim();
            values[section + '.' + key] = value;
        }

        return values;
    }

    private static string? GetValue(IReadOnlyDictionary<string, string> values, string section, string key) =>
        values.TryGetValue(section + '.' + key, out string? value) ? value : null;

    /// <summary>
    /// Enum.TryParse also accepts numbers and comma lists, so IsDefined rejects any result that is
    /// not a declared member; for example "42" returns the fallback. Matching ignores case.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback)
        where TEnum : struct, Enum =>
        Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed)
            ? parsed
            : fallback;

    private static SpeechModel ParseSpeechModel(string? value, SpeechModel fallback) => ParseEnum(value, fallback);

    /// <summary>
    /// Accepts true or false in any case, then 1/yes/on and 0/no/off; anything else, including
    /// null, returns the fallback.
    /// </summary>
    private static bool ParseBoolean(string? value, bool fallback) =>
        bool.TryParse(value, out bool parsed)
            ? parsed
            : value?.Trim().ToLowerInvariant() switch
            {
                "1" or "yes" or "on" => true,
                "0" or "no" or "off" => false,
                _ => fallback
            };

    /// <summary>
    /// Out-of-range numbers are clamped rather than rejected; only unparsable text uses the
    /// fallback. NumberStyles.Integer allows a leading sign and surrounding spaces.
    /// </summary>
    private static int ParseInteger(string? value, int fallback, int minimum, int maximum) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Math.Clamp(parsed, minimum, maximum)
            : fallback;

    private static DateTimeOffset? ParseDateTimeOffset(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
            ? parsed
            : null;

    private static string NormalizeLanguage(string? value) =>
        SpeechLanguageCatalog.Normalize(value);

    /// <summary>
    /// Checks the interface language against the speech language catalog and returns "auto" for
    /// anything it does not support, including null or empty input.
    /// </summary>
    private static string NormalizeInterfaceLanguage(string? value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return SpeechLanguageCatalog.IsSupported(normalized) ? normalized : "auto";
    }

    /// <summary>
    /// Removes spaces, then maps several spellings onto one of three stored chords: RightCtrl,
    /// CapsLock or F1+F2. Ctrl+Alt+Space becomes CapsLock, F2+F3 and Ctrl+Alt+F12 become RightCtrl,
    /// and anything else returns the fallback. Example: "Right Control" → "RightCtrl".
    /// </summary>
    private static string NormalizePushToTalkChord(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        string normalized = value.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (normalized.Equals("RightCtrl", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("RightControl", StringComparison.OrdinalIgnoreCase))
        {
            return "RightCtrl";
        }

        if (normalized.Equals("CapsLock", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Caps", StringComparison.OrdinalIgnoreCase))
        {
            return "CapsLock";
        }

        if (normalized.Equals("F1+F2", StringComparison.OrdinalIgnoreCase))
        {
            return "F1+F2";
        }

        if (normalized.Equals("Ctrl+Alt+Space", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Control+Alt+Space", StringComparison.OrdinalIgnoreCase))
        {
            return "CapsLock";
        }

        if (normalized.Equals("F2+F3", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Ctrl+Alt+F12", StringComparison.OrdinalIgnoreCase))
        {
            return "RightCtrl";
        }

        return fallback;
    }

    private static string ToIniBoolean(bool value) => value ? "true" : "false";

    /// <summary>
    /// Returns the first JSON file that exists and deserializes, matching property names without
    /// regard to case; a file containing the literal null ends the search with null, so the caller
    /// uses defaults.
    /// </summary>
    private static AppSettings? LoadLegacyJson()
    {
        foreach (string legacyPath in GetLegacySettingsPaths())
        {
            try
            {
                if (!File.Exists(legacyPath))
                {
                    continue;
                }

                string legacyJson = File.ReadAllText(legacyPath);
                return JsonSerializer.Deserialize<AppSettings>(legacyJson, LegacyJsonOptions);
            }
            catch
            {
                // Try the next legacy location and fall back to defaults if none are readable.
            }
        }

        return null;
    }

    /// <summary>
    /// Copies rather than moves and never overwrites an INI already in the profile folder; the file
    /// beside the executable is not among the files deleted later.
    /// </summary>
    private static void TryMigrateLegacyIni()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFilePath) ||
                !File.Exists(AppPaths.LegacyAdjacentSettingsFilePath))
            {
                return;
            }

            Directory.CreateDirectory(AppPaths.ConfigDirectory);
            File.Copy(AppPaths.LegacyAdjacentSettingsFilePath, AppPaths.SettingsFilePath, overwrite: false);
        }
        catch
        {
            // Settings migration must not prevent the application from starting.
            // If the adjacent file cannot be copied, defaults are used for this session.
        }
    }

    /// <summary>
    /// Deletes each JSON file and then its own folder if that folder is now empty; parent folders
    /// are left. The profile Config folder also holds the INI just saved, so the constructor's call
    /// never removes it.
    /// </summary>
    private static void DeleteLegacySettingsFiles()
    {
        foreach (string legacyPath in GetLegacySettingsPaths())
        {
            TryDeleteFile(legacyPath);

            try
            {
                string? directory = Path.GetDirectoryName(legacyPath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) &&
                    !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch
            {
                // Legacy cleanup is best-effort; a remaining old file cannot affect application settings.
            }
        }
    }

    /// <summary>
    /// Distinct stops one path from being processed twice if both properties resolve to it.
    /// </summary>
    private static IEnumerable<string> GetLegacySettingsPaths() =>
        new[] { AppPaths.LegacySettingsFilePath, AppPaths.UserProfileLegacySettingsFilePath }
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // The next save and startup sequence removes the file again.
        }
    }
}
