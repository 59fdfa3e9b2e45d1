/*
 * Edits the user-facing settings and runs the component and data update check from the same
 * dialog. The constructor fills every selector from catalogs, detected GPUs and the current
 * settings, and the selection handlers keep the GPU device picker, model-ready description and
 * auto-model summary consistent with each other. GPU device choices are held in per-backend
 * pending indexes until Save copies the current settings with the edited values, saves them and
 * compares the previous session against them to set RestartRequired. The update path downloads,
 * hands work to an installer or worker and then shuts the application down, with a watchdog
 * forcing exit if shutdown stalls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Globalization;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType;

/// <summary>
/// Editing form for the deliberately small set of simple user settings. The rest of the
/// settings still live in VoiceType.ini.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettingsService _settingsService;
    private readonly ComponentUpdateService _componentUpdateService;
    private readonly CustomDictionaryService _customDictionaryService;
    private readonly SupplementalDictionaryService _supplementalDictionaries;
    /// <summary>
    /// Detected once in the constructor for CUDA and Vulkan and reused to build the backend list,
    /// fill the device picker, normalize saved indexes and describe the auto model choice.
    /// </summary>
    private readonly IReadOnlyDictionary<ComputeBackend, IReadOnlyList<GpuDeviceInfo>> _gpuDevices;
    private readonly LocalStorageManagementService _localStorageManagementService = new();
    /// <summary>
    /// Non-null only while an update check is running; it doubles as the re-entry guard for the
    /// update button and is cancelled by OnClosed.
    /// </summary>
    private CancellationTokenSource? _updateCancellation;
    /// <summary>
    /// Backend whose devices the GPU picker currently shows, or null while the picker is hidden, so
    /// a captured selection is written only to the backend it belongs to.
    /// </summary>
    private ComputeBackend? _displayedGpuBackend;
    /// <summary>
    /// Raised while UpdateGpuDeviceSelector swaps the picker's items and selection, so
    /// GpuDeviceComboBox_SelectionChanged ignores those programmatic changes.
    /// </summary>
    private bool _updatingGpuDeviceSelector;
    /// <summary>
    /// Device choices made in the window but not yet saved, kept per backend so switching the
    /// backend away and back restores each one.
    /// </summary>
    private int _pendingCudaGpuDeviceIndex;
    private int _pendingVulkanGpuDeviceIndex;

    public SettingsWindow()
    {
        InitializeComponent();
        ComponentDownloadsButton.Content = LocalizationService.Get("ComponentDownloadsOpen");
        EnableLayoutCorrectionCheckBox.Content = LocalizationService.Get("LayoutCorrectionToggle");
        var app = (App)Application.Current;
        _settingsService = app.SettingsService;
        _customDictionaryService = app.CustomDictionaryService;
        _supplementalDictionaries = app.SupplementalDictionaries;
        _componentUpdateService = new ComponentUpdateService(_settingsService);

        // Auto, Russian and English lead the list; every other Whisper language follows by native
        // name, sorted case-insensitively under the current interface culture.
        List<InterfaceLanguageOption> interfaceLanguages =
        [
            new(LocalizationService.Translate("Авто (язык Windows)"), "auto"),
            new(LocalizationService.Translate("Русский"), "ru"),
            new("English", "en")
        ];
        interfaceLanguages.AddRange(SpeechLanguageCatalog.WhisperLanguageCodes
            .Where(code => code != "ru" && code != "en")
            .Select(code => new InterfaceLanguageOption(
                CultureInfo.GetCultureInfo(code).NativeName,
                code))
            .OrderBy(option => option.Name, StringComparer.Create(
                CultureInfo.GetCultureInfo(LocalizationService.CurrentLanguageCode),
                ignoreCase: true)));
        InterfaceLanguageComboBox.ItemsSource = interfaceLanguages;
        // The stored InterfaceLanguage is matched case-insensitively against these codes; First
        // throws if it is none of them.
        InterfaceLanguageComboBox.SelectedItem = interfaceLanguages.First(option =>
            option.Code.Equals(_settingsService.Current.InterfaceLanguage, StringComparison.OrdinalIgnoreCase));

        // Seeded before the backend selection is set so the device picker preselects the saved
        // devices.
        _pendingCudaGpuDeviceIndex = _settingsService.Current.CudaGpuDeviceIndex;
        _pendingVulkanGpuDeviceIndex = _settingsService.Current.VulkanGpuDeviceIndex;
        _gpuDevices = new Dictionary<ComputeBackend, IReadOnlyList<GpuDeviceInfo>>
        {
            [ComputeBackend.NvidiaGpu] = GpuDeviceDetector.GetDevices(ComputeBackend.NvidiaGpu, false),
            [ComputeBackend.VulkanGpu] = GpuDeviceDetector.GetDevices(ComputeBackend.VulkanGpu, false)
        };
        // A GPU backend is offered only when at least one device was detected for it; CPU is
        // always present and always last.
        List<ComputeBackendOption> computeBackends = [];
        if (_gpuDevices[ComputeBackend.NvidiaGpu].Count > 0)
        {
            computeBackends.Add(new ComputeBackendOption("NVIDIA GPU (CUDA)", ComputeBackend.NvidiaGpu));
        }

        if (_gpuDevices[ComputeBackend.VulkanGpu].Count > 0)
        {
            computeBackends.Add(new ComputeBackendOption("GPU (Vulkan)", ComputeBackend.VulkanGpu));
        }

        computeBackends.Add(new ComputeBackendOption(LocalizationService.Translate("Процессор (CPU)"), ComputeBackend.Cpu));
        ComputeBackendComboBox.ItemsSource = computeBackends;
        // A saved backend with no detected devices is not in the list, so the CPU option is
        // selected instead, e.g. a saved CUDA backend on a machine with no NVIDIA device.
        ComputeBackendComboBox.SelectedItem = computeBackends.FirstOrDefault(option =>
            option.Value == _settingsService.Current.ComputeBackend)
            ?? computeBackends.First(option => option.Value == ComputeBackend.Cpu);
        // Called directly so the picker matches the initial backend; its capture step does nothing
        // here because no backend is displayed yet.
        UpdateGpuDeviceSelector();

        ModelReadyModeOption[] readyModeOptions =
        [
            new(LocalizationService.Translate("Экономия энергии"), ModelReadyMode.EnergySaving),
            new(LocalizationService.Translate("Сбалансированный"), ModelReadyMode.Balanced),
            new(LocalizationService.Translate("Всегда готова"), ModelReadyMode.AlwaysReady)
        ];
        ModelReadyModeComboBox.ItemsSource = readyModeOptions;
        ModelReadyModeComboBox.SelectedItem = readyModeOptions.First(option =>
            option.Value == _settingsService.Current.ModelReadyMode);
        // The description depends on both the backend and the ready mode, so it runs after both
        // selectors are set.
        UpdateModelReadyModeDescription();

        // Auto comes first, followed by every catalog model with its translated settings name.
        var modelOptions = new[]
        {
            new SpeechModelOption(LocalizationService.Get("AutoModelChoice"), SpeechModel.Auto)
        }.Concat(SpeechModelCatalog.All.Select(model => new SpeechModelOption(LocalizationService.Translate(model.SettingsName), model.Value))).ToArray();
        SpeechModelComboBox.ItemsSource = modelOptions;
        SpeechModelComboBox.SelectedItem = modelOptions.First(option =>
            option.Value == _settingsService.Current.SpeechModel);
        UpdateAutoModelSummary();

        var spellCheckProviders = new[]
        {
            new SpellCheckProviderOption(LocalizationService.Translate("Локальные словари VoiceType (русский и English)"), SpellCheckProvider.Local),
            new SpellCheckProviderOption(LocalizationService.Translate("Словари Windows"), SpellCheckProvider.Windows)
        };
        SpellCheckProviderComboBox.ItemsSource = spellCheckProviders;
        SpellCheckProviderComboBox.SelectedItem = spellCheckProviders.First(option =>
            option.Value == _settingsService.Current.SpellCheckProvider);
        AutoCorrectCheckBox.IsChecked = _settingsService.Current.AutoCorrectObviousTypos;
        RussianSlangCheckBox.IsChecked = _settingsService.Current.RussianSlangEnabled;
        RussianProfanityCheckBox.IsChecked = _settingsService.Current.RussianProfanityEnabled;
        RefreshSupplementalDictionaries();
        RefreshCustomDictionaryStatus();
        ExternalDictationCheckBox.IsChecked = _settingsService.Current.InsertRecognizedTextIntoPreviousWindow;
        PushToTalkCheckBox.IsChecked = _settingsService.Current.PushToTalkEnabled;
        // The checkbox shows "enabled", so it holds the inverse of the stored paused flag; Save
        // inverts it back.
        EnableLayoutCorrectionCheckBox.IsChecked = !_settingsService.Current.LayoutCorrectionPaused;
        LayoutCorrectionCheckBox.IsChecked = _settingsService.Current.LayoutCorrectionEnabled;
        AutoCorrectEditorLayoutCheckBox.IsChecked = _settingsService.Current.AutoCorrectEditorLayout;
        var chordOptions = new[]
        {
            new PushToTalkOption(LocalizationService.Translate("Caps Lock — удержание"), "CapsLock"),
            new PushToTalkOption(LocalizationService.Translate("Правый Ctrl"), "RightCtrl"),
            new PushToTalkOption("F1 + F2", "F1+F2")
        };
        PushToTalkComboBox.ItemsSource = chordOptions;
        // An unknown stored chord falls back to the first option, Caps Lock.
        PushToTalkComboBox.SelectedItem = chordOptions.FirstOrDefault(option =>
            option.Chord.Equals(_settingsService.Current.PushToTalkChord, StringComparison.OrdinalIgnoreCase))
            ?? chordOptions[0];
        StartMinimizedCheckBox.IsChecked = _settingsService.Current.StartMinimized;
        RefreshLocalStorageStatus();
        // Shown only if a check has happened before, in local time with the short general date and
        // time format.
        if (_settingsService.Current.LastComponentsCheckUtc is { } lastCheck)
        {
            UpdateStatusText.Text = LocalizationService.Translate(LocalizationService.IsEnglish
                ? $"Last checked: {lastCheck.ToLocalTime():g}"
                : $"Последняя проверка: {lastCheck.ToLocalTime():g}");
        }
    }

    /// <summary>True when startup-affecting settings changed and the process must restart.</summary>
    public bool RestartRequired { get; private set; }

    /// <summary>
    /// Builds the new settings from the controls, saves them and closes the dialog with a true
    /// result.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // If any of these five selectors has no selection, the click does nothing and the dialog
        // stays open.
        if (InterfaceLanguageComboBox.SelectedItem is not InterfaceLanguageOption languageOption
            || ComputeBackendComboBox.SelectedItem is not ComputeBackendOption computeOption
            || ModelReadyModeComboBox.SelectedItem is not ModelReadyModeOption readyModeOption
            || SpeechModelComboBox.SelectedItem is not SpeechModelOption modelOption
            || SpellCheckProviderComboBox.SelectedItem is not SpellCheckProviderOption spellOption)
        {
            return;
        }

        // The session settings taken before saving are compared with the new ones to decide
        // whether a restart is needed.
        var previous = _settingsService.Session;
        // Records the device visible in the picker first, so a choice made just before Save is not
        // lost.
        CaptureGpuDeviceSelection();
        int cudaGpuDeviceIndex = NormalizePendingGpuDeviceIndex(ComputeBackend.NvidiaGpu);
        int vulkanGpuDeviceIndex = NormalizePendingGpuDeviceIndex(ComputeBackend.VulkanGpu);
        // The with expression copies Current, so settings this window does not edit keep their
        // values.
        var updated = _settingsService.Current with
        {
            InterfaceLanguage = languageOption.Code,
            ComputeBackend = computeOption.Value,
            ComputeBackendAutoSelectionCompleted = true,
            CudaGpuDeviceIndex = cudaGpuDeviceIndex,
            VulkanGpuDeviceIndex = vulkanGpuDeviceIndex,
            SpeechModel = modelOption.Value,
            ModelReadyMode = readyModeOption.Value,
            SpellCheckProvider = spellOption.Value,
            AutoCorrectObviousTypos = AutoCorrectCheckBox.IsChecked == true,
            RussianSlangEnabled = RussianSlangCheckBox.IsChecked == true,
            RussianProfanityEnabled = RussianProfanityCheckBox.IsChecked == true,
            InsertRecognizedTextIntoPreviousWindow = ExternalDictationCheckBox.IsChecked == true,
            PushToTalkEnabled = PushToTalkCheckBox.IsChecked == true,
            LayoutCorrectionPaused = EnableLayoutCorrectionCheckBox.IsChecked != true,
            LayoutCorrectionEnabled = LayoutCorrectionCheckBox.IsChecked == true,
            AutoCorrectEditorLayout = AutoCorrectEditorLayoutCheckBox.IsChecked == true,
            PushToTalkChord = (PushToTalkComboBox.SelectedItem as PushToTalkOption)?.Chord ?? "CapsLock",
            StartMinimized = StartMinimizedCheckBox.IsChecked == true
        };
        _settingsService.Save(updated);
        RestartRequired = previous.RequiresRestart(updated);
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Opens the settings file through the shell's default handler; any failure is reported as a
    /// warning with the exception message.
    /// </summary>
    private void SettingsFileHyperlink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = _settingsService.SettingsPath,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(
                LocalizationService.Translate(LocalizationService.IsEnglish
                    ? "VoiceType.ini could not be opened.\n\n" + exception.Message
                    : "Не удалось открыть VoiceType.ini.\n\n" + exception.Message),
                "VoiceType",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Passes the pending, normalized device indexes, so the benchmark uses the devices chosen in
    /// this window even before they are saved.
    /// </summary>
    private void BenchmarkButton_Click(object sender, RoutedEventArgs e)
    {
        CaptureGpuDeviceSelection();
        var window = new BenchmarkWindow(
            NormalizePendingGpuDeviceIndex(ComputeBackend.NvidiaGpu),
            NormalizePendingGpuDeviceIndex(ComputeBackend.VulkanGpu))
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void ComponentDownloadsButton_Click(object sender, RoutedEventArgs e)
    {
        ComponentDownloadsWindow.Open(this);
    }

    private void ModelStorageButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new ModelStorageWindow(_localStorageManagementService) { Owner = this };
        window.ShowDialog();
        // Reread after the storage window closes, since folders may have been moved there.
        RefreshLocalStorageStatus();
    }

    /// <summary>
    /// Shows how many component folders were moved, e.g. "Moved folders: 2 of 3.", or a hint when
    /// none were, followed by each component's size or "not installed", joined with " · ".
    /// </summary>
    private void RefreshLocalStorageStatus()
    {
        LocalComponentsStorageState state = _localStorageManagementService.GetLocalComponentsStorageState();
        ModelStorageStatusText.Text = LocalizationService.Translate(state.RelocatedCount > 0
            ? LocalizationService.IsEnglish
                ? $"Moved folders: {state.RelocatedCount} of {state.Components.Count}."
                : $"Вынесено каталогов: {state.RelocatedCount} из {state.Components.Count}."
            : LocalizationService.Translate("Whisper, Silero VAD и локальный CUDA runtime можно вынести на другой диск."));
        ModelStorageModelsText.Text = string.Join(" · ", state.Components.Select(component =>
            LocalizationService.Translate(component.DisplayName) + ": " + (component.IsPresent
                ? LocalizationService.Translate(StorageSizeFormatter.Format(component.Bytes))
                : LocalizationService.Translate("не установлен"))));
    }

    private void CustomDictionaryButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomDictionaryWindow(_customDictionaryService) { Owner = this };
        window.ShowDialog();
        RefreshCustomDictionaryStatus();
    }

    private void CustomDictionaryFileHyperlink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty dictionary is written first when the file is missing, so the shell has a
            // file to open.
            if (!File.Exists(_customDictionaryService.FilePath))
            {
                _customDictionaryService.SaveEntries([]);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = _customDictionaryService.FilePath,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(
                LocalizationService.Translate(LocalizationService.IsEnglish
                    ? "The custom dictionary file could not be opened.\n\n" + exception.Message
                    : "Не удалось открыть файл пользовательского словаря.\n\n" + exception.Message),
                "VoiceType",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rereads both dictionary statuses whenever the window is activated, so edits made in an
    /// external editor opened from the links show when the user returns.
    /// </summary>
    private void SettingsWindow_Activated(object? sender, EventArgs e)
    {
        if (_supplementalDictionaries is not null)
        {
            RefreshSupplementalDictionaries();
        }

        if (_customDictionaryService is not null)
        {
            RefreshCustomDictionaryStatus();
        }
    }

    /// <summary>
    /// Slang maps to the slang controls and any other kind to the profanity controls; each shows a
    /// word count, or an error text when the status reports an error, with the file path as
    /// tooltip.
    /// </summary>
    private void RefreshSupplementalDictionaries()
    {
        foreach (SupplementalDictionaryKind kind in Enum.GetValues<SupplementalDictionaryKind>())
        {
            SupplementalDictionaryStatus status = _supplementalDictionaries.GetStatus(kind);
            var statusRun = kind == SupplementalDictionaryKind.Slang ? RussianSlangStatusRun : RussianProfanityStatusRun;
            var link = kind == SupplementalDictionaryKind.Slang ? RussianSlangFileLink : RussianProfanityFileLink;
            statusRun.Text = status.Error == SupplementalDictionaryError.None
                ? LocalizationService.Get("WiktionaryWordCount", status.Words.Count)
                : LocalizationService.Get("WiktionaryFileError");
            link.ToolTip = status.FilePath;
        }
    }

    private void SupplementalDictionaryFile_Click(object sender, RoutedEventArgs e)
    {
        // The hyperlink's Tag holds a SupplementalDictionaryKind name; a click from any other
        // sender, or with a missing or unparsable tag, is ignored.
        if (sender is not System.Windows.Documents.Hyperlink link
            || link.Tag is not string tag
            || !Enum.TryParse(tag, out SupplementalDictionaryKind kind))
        {
            return;
        }

        OpenSupplementalDictionaryFile(_supplementalDictionaries.GetFilePath(kind));
    }

    /// <summary>
    /// Opens the file with its shell association; a failure is logged and reported as a warning
    /// instead of propagating.
    /// </summary>
    private static void OpenSupplementalDictionaryFile(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception exception)
        {
            AppLogger.WriteRecognitionError(exception);
            ThemedMessageBox.Show(LocalizationService.Get("WiktionaryOpenError"), "VoiceType", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Read errors are shown in the status text rather than thrown, with the file path and
    /// exception message in the tooltip so the user can open and fix the file.
    /// </summary>
    private void RefreshCustomDictionaryStatus()
    {
        try
        {
            CustomDictionaryStatistics statistics = _customDictionaryService.GetStatistics();
            // An empty dictionary gets its own message; otherwise entries and recognition variants
            // are counted.
            CustomDictionaryStatusRun.Text = LocalizationService.Translate(statistics.EntryCount == 0
                ? LocalizationService.Translate("Словарь пока пуст")
                : LocalizationService.IsEnglish
                    ? $"Entries: {statistics.EntryCount} · variants: {statistics.RecognitionVariantCount}"
                    : $"Записей: {statistics.EntryCount} · вариантов: {statistics.RecognitionVariantCount}");
            CustomDictionaryStatusText.ToolTip = LocalizationService.Translate(LocalizationService.IsEnglish
                ? "Click to open the dictionary file in the default editor.\n" + _customDictionaryService.FilePath
                : "Щёлкните, чтобы открыть файл словаря в стандартном редакторе.\n" + _customDictionaryService.FilePath);
        }
        catch (Exception exception)
        {
            CustomDictionaryStatusRun.Text = LocalizationService.Translate("Не удалось прочитать пользовательский словарь");
            CustomDictionaryStatusText.ToolTip = LocalizationService.Translate(LocalizationService.IsEnglish
                ? "Click to open the file and fix it manually.\n" + _customDictionaryService.FilePath + "\n\n" + exception.Message
                : "Щёлкните, чтобы открыть файл и исправить его вручную.\n" + _customDictionaryService.FilePath + "\n\n" + exception.Message);
        }
    }

    private void ComputeBackendComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateGpuDeviceSelector();
    }

    /// <summary>
    /// Programmatic changes made by UpdateGpuDeviceSelector are skipped; a user's pick is recorded
    /// into the pending index and the auto-model summary is refreshed.
    /// </summary>
    private void GpuDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingGpuDeviceSelector)
        {
            return;
        }

        CaptureGpuDeviceSelection();
        UpdateAutoModelSummary();
    }

    private void SpeechModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAutoModelSummary();
    }

    /// <summary>
    /// The summary is visible only when Auto is the selected model; it names the backend and the
    /// device the model would run on.
    /// </summary>
    private void UpdateAutoModelSummary()
    {
        // Returns early if the summary control or either selection is not there yet.
        if (AutoModelSummaryText is null
            || SpeechModelComboBox.SelectedItem is not SpeechModelOption modelOption
            || ComputeBackendComboBox.SelectedItem is not ComputeBackendOption backend)
        {
            return;
        }

        AutoModelSummaryText.Visibility = modelOption.Value == SpeechModel.Auto
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (modelOption.Value != SpeechModel.Auto)
        {
            return;
        }

        if (backend.Value == ComputeBackend.Cpu)
        {
            AutoModelSummaryText.Text = LocalizationService.Get("AutoModelSummaryCpu");
            return;
        }

        // Looks for the device whose index equals the pending one, then the first detected device,
        // then a generic name; e.g. pending CUDA index 1 with devices 0 and 1 names device 1,
        // while pending index 5 names device 0.
        GpuDeviceInfo? device = _gpuDevices[backend.Value]
            .FirstOrDefault(item => item.Index == GetPendingGpuDeviceIndex(backend.Value))
            ?? _gpuDevices[backend.Value].FirstOrDefault();
        AutoModelSummaryText.Text = LocalizationService.Get(
            "AutoModelSummaryGpu",
            backend.Value == ComputeBackend.NvidiaGpu ? "CUDA" : "Vulkan",
            device?.Name ?? LocalizationService.Translate("Видеокарта"));
    }

    private void ModelReadyModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateModelReadyModeDescription();

    /// <summary>
    /// The ready mode applies only to GPU backends, so the selector is disabled and a fixed
    /// explanation is shown when CPU is chosen.
    /// </summary>
    private void UpdateModelReadyModeDescription()
    {
        if (ModelReadyModeDescriptionText is null
            || ComputeBackendComboBox.SelectedItem is not ComputeBackendOption backend
            || ModelReadyModeComboBox.SelectedItem is not ModelReadyModeOption readyMode)
            return;
        ModelReadyModeComboBox.IsEnabled = backend.Value != ComputeBackend.Cpu;
        if (backend.Value == ComputeBackend.Cpu)
        {
            ModelReadyModeDescriptionText.Text = LocalizationService.Translate("Режим относится к CUDA и Vulkan. При выборе CPU видеокарта не используется.");
            return;
        }
        // Balanced and AlwaysReady have their own texts; any other mode, including EnergySaving,
        // gets the default text.
        ModelReadyModeDescriptionText.Text = LocalizationService.Translate(readyMode.Value switch
        {
            ModelReadyMode.Balanced => "После диктовки модель остаётся готовой 15 секунд. Повторные фразы обрабатываются без новой загрузки.",
            ModelReadyMode.AlwaysReady => "Модель загружается вместе с VoiceType и остаётся готовой до выхода. Быстрее всего, но GPU постоянно активна.",
            _ => "Подготовка начинается при обнаружении речи во время записи. После распознавания GPU освобождается."
        });
    }

    /// <summary>
    /// Rebuilds the device picker for the selected backend and refreshes the texts that depend on
    /// the backend.
    /// </summary>
    private void UpdateGpuDeviceSelector()
    {
        // The outgoing backend's selection must be captured before ItemsSource is replaced,
        // because replacing the items changes the selected item.
        CaptureGpuDeviceSelection();
        if (ModelReadyModeComboBox is not null)
            UpdateModelReadyModeDescription();
        _updatingGpuDeviceSelector = true;
        try
        {
            // The picker is hidden for CPU, for a backend without detected devices and when only
            // one device exists; in that last case normalization later picks the single device.
            if (ComputeBackendComboBox.SelectedItem is not ComputeBackendOption option
                || option.Value == ComputeBackend.Cpu
                || !_gpuDevices.TryGetValue(option.Value, out IReadOnlyList<GpuDeviceInfo>? devices)
                || devices.Count <= 1)
            {
                GpuDeviceDescriptionPanel.Visibility = Visibility.Collapsed;
                GpuDeviceComboBox.Visibility = Visibility.Collapsed;
                GpuDeviceComboBox.ItemsSource = null;
                _displayedGpuBackend = null;
            }
            else
            {
                _displayedGpuBackend = option.Value;
                GpuDeviceComboBox.ItemsSource = devices;
                int requestedIndex = GetPendingGpuDeviceIndex(option.Value);
                // Preselects the pending device, or the first device if that index was not
                // detected.
                GpuDeviceComboBox.SelectedItem = devices.FirstOrDefault(device =>
                    device.Index == requestedIndex)
                    ?? devices[0];
                GpuDeviceDescriptionPanel.Visibility = Visibility.Visible;
                GpuDeviceComboBox.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Reset in finally so a failure while filling the picker does not leave the device
            // handler silenced.
            _updatingGpuDeviceSelector = false;
        }

        UpdateAutoModelSummary();
    }

    /// <summary>
    /// Copies the picker's current device into the pending index of the displayed backend; does
    /// nothing while the picker is hidden.
    /// </summary>
    private void CaptureGpuDeviceSelection()
    {
        if (_displayedGpuBackend is not { } backend
            || GpuDeviceComboBox.SelectedItem is not GpuDeviceInfo device)
        {
            return;
        }

        SetPendingGpuDeviceIndex(backend, device.Index);
    }

    /// <summary>
    /// Turns a pending index into one that exists on this machine, e.g. with devices 0 and 2 a
    /// pending 1 becomes 0 and a pending 2 stays 2.
    /// </summary>
    private int NormalizePendingGpuDeviceIndex(ComputeBackend backend)
    {
        // With no devices detected for the backend, the pending value is kept unchanged so a saved
        // choice survives on a machine without that GPU.
        if (!_gpuDevices.TryGetValue(backend, out IReadOnlyList<GpuDeviceInfo>? devices) || devices.Count == 0)
        {
            return GetPendingGpuDeviceIndex(backend);
        }

        int requestedIndex = GetPendingGpuDeviceIndex(backend);
        return devices.Any(device => device.Index == requestedIndex) ? requestedIndex : devices[0].Index;
    }

    private int GetPendingGpuDeviceIndex(ComputeBackend backend)
    {
        // Any backend other than Vulkan reads the CUDA index.
        return backend == ComputeBackend.VulkanGpu
            ? _pendingVulkanGpuDeviceIndex
            : _pendingCudaGpuDeviceIndex;
    }

    /// <summary>
    /// Stores only for Vulkan and CUDA; any other backend is ignored.
    /// </summary>
    private void SetPendingGpuDeviceIndex(ComputeBackend backend, int deviceIndex)
    {
        if (backend == ComputeBackend.VulkanGpu)
        {
            _pendingVulkanGpuDeviceIndex = deviceIndex;
        }
        else if (backend == ComputeBackend.NvidiaGpu)
        {
            _pendingCudaGpuDeviceIndex = deviceIndex;
        }
    }

    /// <summary>
    /// Checks for updates, offers a data or application update, downloads and hands it over, and
    /// shuts the application down once an update has started.
    /// </summary>
    private async void UpdateComponentsButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a check is already running.
        if (_updateCancellation is not null)
        {
            return;
        }

        _updateCancellation = new CancellationTokenSource();
        UpdateComponentsButton.IsEnabled = false;
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateStatusText.Text = LocalizationService.Translate("Проверяем версию VoiceType…");
        // Progress created on the UI thread posts its callbacks to that thread, so the status text
        // can be set directly from reported messages.
        var progress = new Progress<string>(message => UpdateStatusText.Text = LocalizationService.Translate(message));
        try
        {
            ComponentUpdateResult result = await _componentUpdateService
                .CheckAndUpdateAsync(progress, _updateCancellation.Token);
            UpdateStatusText.Text = LocalizationService.Translate("Проверка завершена.");
            var report = new System.Text.StringBuilder();
            foreach (string message in result.Messages)
            {
                report.Append("• ").AppendLine(LocalizationService.Translate(message));
            }

            // A data update is offered only when it has entries and a signed release is present;
            // that path then handles any application update as well, and finally still runs after
            // it returns.
            if (result.DataUpdate?.Entries is { Count: > 0 }
                && result.SignedRelease is not null)
            {
                await OfferDataUpdateAsync(result.DataUpdate, result.ApplicationUpdate,
                    result.SignedRelease, report.ToString(), progress);
                return;
            }

            if (result.ApplicationUpdate is null)
            {
                ThemedMessageBox.Show(this, report.ToString().TrimEnd(), LocalizationService.Translate("Обновление компонентов"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            report.AppendLine().Append(LocalizationService.Translate("Скачать VoiceType-App.7z.001 и обновить только VoiceType.exe?"));
            // Yes is the default button; any other answer leaves the application update for later.
            MessageBoxResult decision = ThemedMessageBox.Show(
                this, report.ToString().TrimEnd(), LocalizationService.Get("Ui0343", result.ApplicationUpdate.VersionText), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (decision != MessageBoxResult.Yes)
            {
                UpdateStatusText.Text = LocalizationService.Translate("Обновление приложения отложено.");
                return;
            }

            var downloaded = await _componentUpdateService.DownloadApplicationUpdateAsync(
                result.ApplicationUpdate, progress, _updateCancellation.Token);
            if (!downloaded.Success)
            {
                UpdateStatusText.Text = LocalizationService.Translate("Компонент приложения обновить не удалось.");
                ThemedMessageBox.Show(this, LocalizationService.Translate(downloaded.Message), LocalizationService.Translate("Обновление VoiceType"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ApplicationUpdateApplyResult applyResult;
            // Machine-wide installations submit the signed release and download to
            // MachineUpdateClient with no data stage; other installations, or a missing signed
            // release, go through ApplicationUpdateApplyService.
            if (MachineUpdateLocations.IsMachineInstallation && result.SignedRelease is { } signedRelease)
            {
                await MachineUpdateClient.SubmitAsync(signedRelease, null, downloaded, _updateCancellation.Token);
                applyResult = new ApplicationUpdateApplyResult(true, LocalizationService.Get("ApplicationUpdatePrepared"));
            }
            else
            {
                applyResult = ApplicationUpdateApplyService.TryStart(result.ApplicationUpdate, downloaded);
            }

            if (!applyResult.Started)
            {
                UpdateStatusText.Text = LocalizationService.Translate("Обновление приложения не применено.");
                ThemedMessageBox.Show(this, LocalizationService.Translate(applyResult.Message), LocalizationService.Translate("Обновление VoiceType"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            UpdateStatusText.Text = LocalizationService.Translate(applyResult.Message);
            ShutdownForApplicationUpdate();
        }
        catch (OperationCanceledException)
        {
            UpdateStatusText.Text = LocalizationService.Translate("Проверка отменена.");
        }
        catch (Exception exception)
        {
            UpdateStatusText.Text = LocalizationService.Translate("Не удалось проверить обновления.");
            ThemedMessageBox.Show(exception.Message, LocalizationService.Translate("Обновление компонентов"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Disposes and clears the token source on every exit path so the button can start a
            // new check.
            _updateCancellation.Dispose();
            _updateCancellation = null;
            UpdateComponentsButton.IsEnabled = true;
            UpdateProgressBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Cancels a running update so the async handler unwinds through its cancellation branch.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _updateCancellation?.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// Confirms a data package update, prepares the staged files and installs or hands them over,
    /// removing the stage when nothing was started with it.
    /// </summary>
    private async Task OfferDataUpdateAsync(
        DataPackageUpdatePlan plan, ApplicationUpdateInfo? application, VerifiedUpdateRelease release,
        string report, IProgress<string> progress)
    {
        // Counts changed entries by group: keys under Data/Dictionaries/ form one dictionary
        // group, others group by their first path segment, e.g. "Models/a.bin" and "Models/b.bin"
        // give "• Models: 2".
        string changed = string.Join("\n", plan.Entries.GroupBy(
                entry => entry.Key.StartsWith("Data/Dictionaries/", StringComparison.Ordinal)
                    ? LocalizationService.Get("DataUpdateDictionaries")
                    : entry.Key.Split('/')[0])
            .Select(group => $"• {group.Key}: {group.Count()}"));
        string appNotice = application is null
            ? string.Empty
            : LocalizationService.Get("DataUpdateApplicationNotice", application.VersionText) + "\n";
        string confirmation = LocalizationService.Get(
            "DataUpdateConfirmation", report, changed,
            LocalizationService.Translate(StorageSizeFormatter.Format(plan.DownloadBytes)), appNotice);
        // No is the default button, so the update runs only on an explicit Yes.
        if (ThemedMessageBox.Show(this, confirmation, "VoiceType Data",
                MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            UpdateStatusText.Text = LocalizationService.Get("DataUpdateDeferred");
            return;
        }

        // Together these decide cleanup: the staged directory is deleted in finally unless a
        // worker was started to use it.
        PreparedDataUpdate? prepared = null;
        bool started = false;
        try
        {
            CatalogComponentUpdateService dataUpdate = _componentUpdateService.DataPackages(release);
            // The token source is non-null here because this method is awaited inside the click
            // handler's try block, before its finally clears it.
            prepared = await dataUpdate.PrepareAsync(plan, progress, _updateCancellation!.Token);
            // A relocation-only plan is installed in place on a background thread and returns
            // without shutting down; finally then deletes its stage.
            if (plan.RelocatedOnly)
            {
                await Task.Run(() => dataUpdate.InstallRelocated(prepared), _updateCancellation.Token);
                UpdateStatusText.Text = LocalizationService.Get("UiDataUpdateSucceeded");
                return;
            }

            ApplicationUpdateDownloadResult? downloaded = null;
            if (application is not null)
            {
                // The application package is downloaded without being activated, so it can be
                // handed over together with the data stage.
                downloaded = await _componentUpdateService.DownloadApplicationUpdateAsync(
                    application, progress, _updateCancellation.Token, activate: false);
                if (!downloaded.Success)
                {
                    // Thrown so a download failure ends in the shared error branch and its
                    // cleanup.
                    throw new IOException(downloaded.Message);
                }
            }

            ApplicationUpdateApplyResult result;
            if (MachineUpdateLocations.IsMachineInstallation)
            {
                // After the machine-wide client receives the update, the local stage is removed
                // here; started then stays true, so finally does not delete it again.
                await MachineUpdateClient.SubmitAsync(release, prepared, downloaded, _updateCancellation.Token);
                DataPackageUpdateService.DeleteStage(prepared.Directory, AppPaths.UpdatesDirectory);
                result = new ApplicationUpdateApplyResult(true, LocalizationService.Get(
                    application is null ? "UiDataUpdatePrepared" : "ApplicationUpdatePrepared"));
            }
            else
            {
                result = DataUpdateWorker.TryStart(
                    prepared, downloaded, application?.VersionText, release.Envelope);
            }

            started = result.Started;
            UpdateStatusText.Text = LocalizationService.Translate(result.Message);
            if (started)
            {
                ShutdownForApplicationUpdate();
            }
            else
            {
                ThemedMessageBox.Show(this, result.Message, "VoiceType Data",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the click handler shows the cancelled status; finally still removes the
            // stage.
            throw;
        }
        catch (Exception exception)
        {
            // Other failures are logged and reported with a bilingual message chosen by
            // DataPackageUpdateService.Text.
            AppLogger.WriteRecognitionError(exception);
            string message = DataPackageUpdateService.Text(
                "Обновить VoiceType Data не удалось. Проверьте интернет и свободное место. Установленные файлы не изменены.",
                "Could not update VoiceType Data. Check the connection and free disk space. Installed files were not changed.");
            UpdateStatusText.Text = message;
            ThemedMessageBox.Show(this, message, "VoiceType Data", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (!started && prepared is not null)
            {
                DataPackageUpdateService.DeleteStage(prepared.Directory, AppPaths.UpdatesDirectory);
            }
        }
    }

    /// <summary>
    /// Starts normal shutdown and, on a background thread that does not keep the process alive
    /// itself, forces Environment.Exit(0) if the process is still running eight seconds later.
    /// </summary>
    private static void ShutdownForApplicationUpdate()
    {
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(8));
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "VoiceType update shutdown watchdog" };
        watchdog.Start();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Chord is the value stored in PushToTalkChord; Name is the text offered to the user.
    /// </summary>
    private sealed record PushToTalkOption(string Name, string Chord);

    /// <summary>
    /// ToString returns Name, which a ComboBox shows for items that have no display template or
    /// member path.
    /// </summary>
    private sealed record InterfaceLanguageOption(string Name, string Code)
    {
        public override string ToString() => Name;
    }
}
