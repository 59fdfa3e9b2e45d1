using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public sealed class SettingsAndLanguageTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("voicetype-settings-").FullName;
    private string SettingsPath => Path.Combine(_directory, "VoiceType.ini");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Settings_saved_to_VoiceType_ini_read_back_unchanged()
    {
        var service = new AppSettingsService(SettingsPath, new AppSettings());
        var settings = new AppSettings
        {
            InterfaceLanguage = "en",
            Theme = ThemePreference.Light,
            RecognitionLanguage = "de",
            RecognitionTask = RecognitionTask.TranslateToEnglish,
            ComputeBackend = ComputeBackend.VulkanGpu,
            ComputeBackendAutoSelectionCompleted = true,
            CudaGpuDeviceIndex = 1,
            VulkanGpuDeviceIndex = 2,
            SpeechModel = SpeechModel.LargeV3Turbo,
            ModelReadyMode = ModelReadyMode.AlwaysReady,
            SpellCheckProvider = SpellCheckProvider.LocalAndWindows,
            AutoCorrectObviousTypos = true,
            RussianSlangEnabled = true,
            AutoCorrectEditorLayout = true,
            KeepDictationHistory = true,
            PushToTalkEnabled = true,
            LayoutCorrectionPaused = true,
            LayoutCorrectionEnabled = true,
            PushToTalkChord = "F1+F2",
            StartMinimized = true,
            LastComponentsCheckUtc = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.FromHours(3))
        };

        service.Save(settings);

        // The comparison is by value over every property, so a field missed by either Save or
        // ReadIni fails. The +3 hour offset checks that the time zone survives the round trip.
        Assert.Equal(settings, AppSettingsService.ReadIni(File.ReadAllLines(SettingsPath)));
    }

    /// <summary>
    /// Bad values do not throw. An undefined theme becomes Dark, a GPU index of 99 is limited to
    /// 63, an unknown interface language becomes auto, an unsupported chord becomes RightCtrl, and
    /// "on" reads as true.
    /// </summary>
    [Theory]
    [InlineData("Application", "Theme=42", nameof(AppSettings.Theme), "Dark")]
    [InlineData("Recognition", "CudaGpuDeviceIndex=99", nameof(AppSettings.CudaGpuDeviceIndex), "63")]
    [InlineData("Application", "InterfaceLanguage=xx", nameof(AppSettings.InterfaceLanguage), "auto")]
    [InlineData("Hotkeys", "PushToTalk=F2+F3", nameof(AppSettings.PushToTalkChord), "RightCtrl")]
    [InlineData("History", "Enabled=on", nameof(AppSettings.KeepDictationHistory), "True")]
    public void Bad_or_old_ini_values_fall_back(string section, string line, string property, string expected)
    {
        // A section header and one line are enough. Every other setting keeps its default.
        var settings = AppSettingsService.ReadIni(["[" + section + "]", line]);

        Assert.Equal(expected, typeof(AppSettings).GetProperty(property)!.GetValue(settings)!.ToString());
    }

    [Fact]
    public void First_start_without_gpus_chooses_the_processor_and_saves_it()
    {
        // This starts from an NVIDIA choice with device 3, so both can be seen replaced.
        var service = new AppSettingsService(SettingsPath,
            new AppSettings { ComputeBackend = ComputeBackend.NvidiaGpu, CudaGpuDeviceIndex = 3 });

        InitialComputeBackendSelector.EnsureAvailableSelection(service);

        var saved = AppSettingsService.ReadIni(File.ReadAllLines(SettingsPath));
        Assert.Equal(ComputeBackend.Cpu, saved.ComputeBackend);
        Assert.True(saved.ComputeBackendAutoSelectionCompleted);
        // Falling back to the processor also resets the CUDA device index to 0. The same settings
        // are written to the file and held as current.
        Assert.Equal(0, saved.CudaGpuDeviceIndex);
        Assert.Equal(saved, service.Current);
    }

    /// <summary>
    /// Codes are trimmed and lower-cased. Null, or a language outside the catalog, becomes auto.
    /// </summary>
    [Theory]
    [InlineData(" DE ", "de")]
    [InlineData(null, "auto")]
    [InlineData("la", "auto")]
    public void Recognition_language_is_normalized_to_a_catalog_code_or_auto(string? code, string expected)
        => Assert.Equal(expected, SpeechLanguageCatalog.Normalize(code));

    [Theory]
    [InlineData("auto", true)]
    [InlineData("ja", false)]
    public void Parakeet_takes_its_european_languages_and_detection(string code, bool expected)
        => Assert.Equal(expected, SpeechLanguageCatalog.IsParakeetSupported(code));

    [Fact]
    public void Every_whisper_language_is_a_known_culture_and_offered_once_after_auto()
    {
        // "auto" is not a whisper language, so IsSupported refuses it, while Parakeet accepts it.
        Assert.False(SpeechLanguageCatalog.IsSupported("auto"));
        foreach (var code in SpeechLanguageCatalog.WhisperLanguageCodes)
        {
            Assert.True(SpeechLanguageCatalog.IsSupported(code));
            // With predefinedOnly, an unknown code throws instead of yielding a made-up culture.
            Assert.Equal(code, CultureInfo.GetCultureInfo(code, predefinedOnly: true).Name);
        }

        var options = SpeechLanguageCatalog.Options("en");
        Assert.Equal("auto", options[0].Code);
        // Both sides are sorted, so order does not matter, but a missing or doubled code fails.
        Assert.Equal(SpeechLanguageCatalog.WhisperLanguageCodes.Order(), options.Skip(1).Select(option => option.Code).Order());
        Assert.Equal("German", SpeechLanguageCatalog.DisplayName("de", "en"));
        Assert.Equal("Немецкий", SpeechLanguageCatalog.DisplayName("de", "ru"));
    }
}

[CollectionDefinition(nameof(InterfaceLanguageCollection), DisableParallelization = true)]
public sealed class InterfaceLanguageCollection;

/// <summary>
/// These switch the process-wide interface language, so they run apart from every other test.
/// </summary>
[Collection(nameof(InterfaceLanguageCollection))]
public sealed class InterfaceTextTests
{
    [Fact]
    public void Interface_text_comes_from_the_resources_in_russian_and_english()
    {
        // Each test resets the interface to Russian in finally. A failed assertion therefore does
        // not leave the process in English for other tests.
        try
        {
            LocalizationService.Initialize("ru");
            Assert.Equal("Да", LocalizationService.Get("DialogYes"));
            Assert.Equal("Установлено моделей: 2 из 4", LocalizationService.Get("ComponentModelsInstalled", 2, 4));
            Assert.Equal("Настройки", LocalizationService.Translate("Настройки"));

            LocalizationService.Initialize("en");
            Assert.Equal("Yes", LocalizationService.Get("DialogYes"));
            Assert.Equal("Models installed: 2 of 4", LocalizationService.Get("ComponentModelsInstalled", 2, 4));
            Assert.Equal("Settings", LocalizationService.Translate("Настройки"));
            // Only the known Russian prefix is translated. The processor name after it is kept as
            // it is.
            Assert.Equal("Recognition: Ryzen 7 5800X", LocalizationService.Translate("Распознавание: Ryzen 7 5800X"));
            Assert.Equal("Auto-detect", SpeechLanguageCatalog.Options("en")[0].Name);
        }
        finally
        {
            LocalizationService.Initialize("ru");
        }
    }

    [Fact]
    public void Status_history_storage_and_proofreading_texts_are_english_in_the_english_interface()
    {
        try
        {
            LocalizationService.Initialize("en");
            Assert.Equal("Translation added", LocalizationService.Translate("Перевод добавлен"));
            Assert.Equal("Not inserted", new DictationHistoryEntry().StatusText);
            Assert.StartsWith("VoiceType is using the bundled CUDA runtime", LocalizationService.Translate(
                "Сейчас VoiceType использует встроенный CUDA runtime, и его DLL загружены в память. " +
                "Временно выберите процессор или Vulkan, сохраните настройки, перезапустите VoiceType и повторите перенос."));
            Assert.Equal(
                ["Extra space before a punctuation mark", "Several spaces between words — 2"],
                PunctuationChecker.FindIssues("Привет , мир  и  всё.").Select(LocalizationService.Translate));
        }
        finally
        {
            LocalizationService.Initialize("ru");
        }
    }

    /// <summary>
    /// Reads the program's sources for the keys it asks LocalizationService.Get for: literal keys,
    /// both arms of a conditional key, SetLabel's keys and the MicrophoneProblem{Kind} keys.
    /// </summary>
    [Fact]
    public void Every_key_the_code_asks_for_exists_in_russian_and_english_with_the_same_placeholders()
    {
        // Walks up from the build output to the folder holding VoiceType.sln.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VoiceType.sln"))) root = Path.GetDirectoryName(root)!;
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "001_VoiceType", "src", "VoiceType"), "*.cs", SearchOption.AllDirectories))
        {
            var source = File.ReadAllText(file);
            // Takes the first argument up to a comma, semicolon or closing parenthesis, then every
            // quoted word in it, so both arms of a conditional count. A quote directly after $ is
            // skipped, since an interpolated key is not literal.
            foreach (Match call in Regex.Matches(source, @"LocalizationService\.Get\(\s*([^,;)]*)"))
                foreach (Match key in Regex.Matches(call.Groups[1].Value, @"(?<!\$)""(\w+)"""))
                    keys.Add(key.Groups[1].Value);
            foreach (Match key in Regex.Matches(source, @"SetLabel\(\w+, ""(\w+)"""))
                keys.Add(key.Groups[1].Value);
        }
        foreach (var kind in Enum.GetNames<MicrophoneProblemKind>())
            keys.UnionWith(new[] { "Title", "Summary", "Recommendation" }.Select(part => "MicrophoneProblem" + kind + part));
        // This guards the scan itself. If the patterns stopped matching, the key set would be
        // nearly empty and the checks below would prove little.
        Assert.Contains("Ui0360", keys);

        var resources = new ResourceManager("VoiceType.Resources.Ui", typeof(LocalizationService).Assembly);
        // Russian is the neutral resource set. With tryParents false, the English set must hold
        // every key itself rather than fall back to Russian.
        var russian = Texts(resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!);
        var english = Texts(resources.GetResourceSet(CultureInfo.GetCultureInfo("en"), true, false)!);
        var missing = keys.Where(key => !russian.ContainsKey(key) || !english.ContainsKey(key)).ToList();
        // Every Russian text needs an English one with the same distinct {n} slots, in any order
        // or count.
        var mismatched = russian.Keys.Where(key => !english.TryGetValue(key, out var text) || Slots(text) != Slots(russian[key])).ToList();
        Assert.Empty(missing);
        Assert.Empty(mismatched);
    }

    private static Dictionary<string, string> Texts(ResourceSet set)
        => set.Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);

    /// <summary>
    /// Gives the distinct placeholders in sorted order, e.g. "{1}{0}{1}" gives "{0},{1}".
    /// </summary>
    private static string Slots(string text)
        => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(slot => slot.Value).Distinct().Order());
}
