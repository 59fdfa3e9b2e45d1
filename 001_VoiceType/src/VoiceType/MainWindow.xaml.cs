/*
 * Runs the main dictation window. A microphone recording or a dropped audio file first passes a
 * speech-detection gate. It is then recognized through an ordered list of model and device
 * candidates and corrected by the custom dictionary and typo rules. The result is appended to the
 * editor or inserted into an outside window, with an optional history entry. The _isRecording,
 * _isBusy and _isClosing flags and the _dictationOperation gate are shared across handlers and
 * stop operations from overlapping. ResolveModelChoice replaces _modelManager, so readiness,
 * prompts and status text depend on it having run first. Layout correction, debounced
 * proofreading, the tray icon and the global hook are wired here, and Window_Closing tears them
 * down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using VoiceType.Controls;
using VoiceType.Models;
using VoiceType.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VoiceType;

public partial class MainWindow
{
    /// <summary>
    /// Allows only one outside-window layout correction at a time. It is set and cleared on the UI
    /// thread around the awaited Task.Run, so a second request that arrives during the await
    /// returns at once rather than queuing behind the first.
    /// </summary>
    private bool _externalLayoutCorrectionRunning;

    /// <summary>
    /// Handed to TrayIconService as a query callback, so the tray reads the current paused flag
    /// each time it asks rather than holding a copy.
    /// </summary>
    private bool IsLayoutCorrectionEnabled()
    {
        return !((App)Application.Current).SettingsService.Current.LayoutCorrectionPaused;
    }

    /// <summary>
    /// Flips the paused flag in memory, persists it, and only then re-applies the hook settings. An
    /// IO or access failure restores the previous flag and shows a warning, so the in-memory value
    /// keeps matching the saved file and nothing is re-applied. Other exception types are not
    /// caught here.
    /// </summary>
    private void ToggleLayoutCorrectionFromTray()
    {
        if (_isClosing)
            return;

        var settingsService = ((App)Application.Current).SettingsService;
        var settings = settingsService.Current;
        var paused = settings.LayoutCorrectionPaused;
        settings.LayoutCorrectionPaused = !paused;

        try
        {
            settingsService.Save(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Rolled back before the message box is shown, so the tray query sees the old state
            // while the dialog is open.
            settings.LayoutCorrectionPaused = paused;
            ThemedMessageBox.Show(GetFriendlyError(exception), "VoiceType",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ApplyLayoutCorrectionSettings();
    }

    /// <summary>
    /// Rebuilds the whole hook through ConfigureGlobalPushToTalk when dictation settings changed,
    /// when no hook exists yet, or when both push-to-talk and the shortcut are off (in that case
    /// the rebuild only disposes the old hook and leaves the field null). Otherwise it only toggles
    /// the shortcut on the live hook and keeps the chord registration. Example: the user flips only
    /// the layout-shortcut checkbox while push-to-talk stays on and unchanged, so the else branch
    /// runs.
    /// </summary>
    private void ApplyLayoutCorrectionSettings(bool dictationChanged = false)
    {
        var settings = ((App)Application.Current).SettingsService.Current;
        if (dictationChanged ||
            _globalPushToTalkService == null ||
            (!settings.PushToTalkEnabled && !settings.UseLayoutCorrectionShortcut))
        {
            ConfigureGlobalPushToTalk(showErrors: true);
        }
        else
        {
            _globalPushToTalkService.SetLayoutCorrectionShortcutEnabled(
                settings.UseLayoutCorrectionShortcut);
        }

        // Dictionaries are needed by both layout features, so either one starts a fire-and-forget
        // load; an already-running load is not awaited here.
        if (settings.UseLayoutCorrectionShortcut || settings.UseAutomaticLayoutCorrection)
            _ = EnsureDictionariesAsync();
    }

    /// <summary>
    /// The hook may raise this event off the UI thread. In that case the handler re-posts itself to
    /// the dispatcher and returns, so everything below runs on the UI thread and can read controls
    /// and the flags.
    /// </summary>
    private async void LayoutCorrection_Requested(
        GlobalPushToTalkService hook,
        LayoutCorrectionRequest request)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
                LayoutCorrection_Requested(hook, request));
            return;
        }

        // Requests are dropped while closing, recording or busy, so a correction never interleaves
        // with dictation. Requests the hook no longer considers current are dropped too, so an
        // outdated request cannot rewrite text.
        if (_isClosing || _isRecording || _isBusy || !hook.IsCurrent(request))
            return;

        // Focus is read again on the UI thread and compared with the focus stored in the request.
        // If the user moved focus after pressing the shortcut, the request is abandoned rather
        // than applied to a different control.
        var capturedFocus = ExternalDictationService.CaptureKeyboardFocus();
        if (capturedFocus != request.Focus)
            return;

        // When the focused window belongs to this process, the transcript editor is corrected
        // directly with WPF text APIs instead of going through the external path.
        if (request.Focus.ProcessId == Environment.ProcessId)
        {
            if (!CanCorrectEditorLayout())
                return;
            var editor = TranscriptTextBox;
            // With no selection, the caret word is searched in manual mode. With a selection, the
            // selected text is converted as a whole, and Start is set to SelectionStart so the
            // edit lands exactly over the selection in the full text. A null conversion leaves the
            // editor unchanged.
            TypingLayoutCorrection? edit = editor.SelectionLength == 0
                ? FindEditorLayoutCorrection(automatic: false)
                : KeyboardLayoutCorrection.ConvertSelection(
                    editor.SelectedText,
                    _localSpellChecker.GetLayoutWordCheck()) is { } selected
                    ? selected with { Start = editor.SelectionStart }
                    : null;
            if (edit is { } resolved)
                ApplyEditorLayoutCorrection(resolved, request.Focus);
            return;
        }

        // Checked and set with no await in between, so on the single UI thread no second request
        // can slip past the guard.
        if (_externalLayoutCorrectionRunning)
            return;
        _externalLayoutCorrectionRunning = true;
        try
        {
            // TryCorrect runs on the thread pool. The isCurrent callback lets it stop if the hook
            // issues a newer request in the meantime. ConfigureAwait(true) resumes on the UI
            // thread, so the finally block clears the flag on the same thread that tests it.
            await Task.Run(() => ExternalLayoutCorrection.TryCorrect(
                request.Focus,
                isCurrent: () => hook.IsCurrent(request),
                isKnownWord: _localSpellChecker.GetLayoutWordCheck()))
                .ConfigureAwait(true);
        }
        finally
        {
            _externalLayoutCorrectionRunning = false;
        }
    }

    /// <summary>
    /// The editor must hold keyboard focus, be writable, enabled and visible. Both the shortcut
    /// path and the automatic space-triggered path require this before touching its text.
    /// </summary>
    private bool CanCorrectEditorLayout()
    {
        return TranscriptTextBox is { IsKeyboardFocused: true, IsReadOnly: false } editor &&
            editor.IsEnabled && editor.IsVisible;
    }

    /// <summary>
    /// Manual mode searches the full text around the caret, and the word check may be null.
    /// Automatic mode needs a word check and looks only at a bounded window ending at the caret.
    /// The result's Start is always an index into the editor's full text.
    /// </summary>
    private TypingLayoutCorrection? FindEditorLayoutCorrection(bool automatic)
    {
        var isKnownInvalid = _localSpellChecker.GetLayoutWordCheck();
        var editor = TranscriptTextBox;
        var caret = editor.CaretIndex;
        var text = editor.Text;
        if (!automatic)
            return KeyboardLayoutCorrection.FindAtCaret(text, caret, isKnownInvalid);

        // Automatic correction is skipped entirely until a dictionary-backed word check exists, so
        // nothing is rewritten on guesswork while typing.
        if (isKnownInvalid is null)
            return null;

        // The window starts at most MaxPrefixLength characters before the caret. If that cuts into
        // a word, start moves right until the preceding character is whitespace. Example: caret 50
        // and a limit of 20 give start 30; if text[29] is a letter, start advances past the
        // partial word. If no whitespace is found before the caret, start reaches the caret and
        // the slice is empty.
        var start = Math.Max(0, caret - KeyboardLayoutCorrection.MaxPrefixLength);
        if (start > 0)
        {
            while (start < caret && !char.IsWhiteSpace(text[start - 1]))
                start++;
        }

        // automatic is true here, since this path is reached only with automatic set;
        // offsets from the slice are shifted back by start.
        return KeyboardLayoutCorrection.FindBeforeCaret(
            text[start..caret],
            isKnownInvalid,
            automatic: automatic) is { } correction
            ? correction with { Start = correction.Start + start }
            : null;
    }

    /// <summary>
    /// Runs before WPF inserts the typed text. A single space is the trigger, so correcting the
    /// word just typed can include that space in one edit.
    /// </summary>
    private void TranscriptTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text != " ")
            return;

        // Typing during dictation or while the editor cannot be corrected inserts the space
        // normally.
        if (_isClosing || _isBusy || _isRecording || !CanCorrectEditorLayout())
            return;

        // With a selection, the typed space would replace it, so no correction is attempted. The
        // automatic setting is read on every keystroke, so a settings change takes effect at once.
        if (TranscriptTextBox.SelectionLength != 0 ||
            !((App)Application.Current).SettingsService.Current.UseAutomaticLayoutCorrection)
        {
            return;
        }

        var correction = FindEditorLayoutCorrection(automatic: true);
        if (correction is null)
            return;

        // The current focus is captured for SwitchTypingLayout, which changes the layout of the
        // focused window after the text edit.
        var focus = ExternalDictationService.CaptureKeyboardFocus();
        // The typed space is folded into the replacement and the event is marked handled, so WPF
        // does not insert a second space. Example: a replacement of "word" becomes "word " and the
        // caret lands after the space.
        correction = correction.Value with
        {
            Replacement = correction.Value.Replacement + e.Text
        };
        ApplyEditorLayoutCorrection(correction.Value, focus);
        e.Handled = true;
    }

    /// <summary>
    /// BeginChange and EndChange bracket the select-and-replace so the editor treats them as one
    /// change block. The caret is placed after the replacement, then the focused window's typing
    /// layout is switched to the target layout so further typing comes out in the corrected layout.
    /// The layout switch runs after EndChange, even when the text edit is the only visible effect.
    /// </summary>
    private void ApplyEditorLayoutCorrection(
        TypingLayoutCorrection edit,
        KeyboardFocus focus)
    {
        var editor = TranscriptTextBox;
        editor.BeginChange();
        try
        {
            editor.Select(edit.Start, edit.Length);
            editor.SelectedText = edit.Replacement;
            editor.Select(edit.Start + edit.Replacement.Length, 0);
        }
        finally
        {
            editor.EndChange();
        }

        ExternalDictationService.SwitchTypingLayout(focus, edit.TargetLayout);
    }

    /// <summary>
    /// Brushes are resolved through ThemeService on every access rather than cached, so status
    /// colors set after a theme switch use the new theme.
    /// </summary>
    private static Brush NeutralStatusBrush => ThemeService.GetBrush("SubtleTextBrush");
    private static Brush ReadyStatusBrush => ThemeService.GetBrush("SuccessBrush");
    private static Brush RecordingStatusBrush => ThemeService.GetBrush("DangerBrush");
    private static Brush BusyStatusBrush => ThemeService.GetBrush("AccentBrush");
    private static Brush ErrorStatusBrush => ThemeService.GetBrush("WarningBrush");

    private readonly WhisperTranscriber _transcriber = new();
    private readonly RecognitionSessionManager _gpuSessions = new();
    /// <summary>
    /// Gates dictation and import. TryBegin refuses a second concurrent operation, Advance records
    /// the current stage, Cancel and Token drive cancellation, and every begun operation calls
    /// Complete in its cleanup.
    /// </summary>
    private readonly DictationOperation _dictationOperation = new();
    private readonly SpeechActivityDetector _speechActivityDetector = new();
    /// <summary>
    /// Bound to HistoryListBox. The newest entry sits at index 0, and RouteRecognizedTextAsync
    /// trims the list to 300 items.
    /// </summary>
    private readonly ObservableCollection<DictationHistoryEntry> _historyEntries = [];
    /// <summary>
    /// Only refreshes the mm:ss label every quarter second. The stopwatch is the actual clock, so
    /// timer jitter does not affect the shown duration.
    /// </summary>
    private readonly DispatcherTimer _recordingTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// Debounce timer for proofreading. ScheduleProofreading restarts it, and its Tick stops it
    /// before running the check, so one check runs 450 ms after the last change rather than once
    /// per keystroke.
    /// </summary>
    private readonly DispatcherTimer _proofreadingTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(450)
    };
    private readonly Stopwatch _recordingStopwatch = new();
    /// <summary>
    /// Supplies the selected speech model, compute backend and GPU index used for model resolution.
    /// Persisted user preferences such as language, task and history come from
    /// SettingsService.Current instead.
    /// </summary>
    private readonly SessionSettings _sessionSettings;
    private readonly CustomDictionaryService _customDictionaryService;
    private readonly DictationHistoryService _dictationHistoryService;
    /// <summary>
    /// These proofreading results are filled by UpdateProofreadingStatus and read by
    /// BuildProofreadingSummary, so the summary always reflects the most recent check.
    /// </summary>
    private IReadOnlyList<string> _misspelledWords = Array.Empty<string>();
    private IReadOnlyList<SpellingErrorRange> _spellingErrorRanges =
        Array.Empty<SpellingErrorRange>();
    private readonly LocalSpellChecker _localSpellChecker;
    private IReadOnlyList<string> _punctuationIssues = Array.Empty<string>();
    private readonly WindowEdgeSnapService _windowEdgeSnapService;
    /// <summary>
    /// Reassigned by ResolveModelChoice and by each fallback candidate in RecognizeWaveAsync.
    /// Whatever it holds decides IsModelReady, ModelPath, the Whisper prompt and the model name
    /// written to history.
    /// </summary>
    private ModelManager _modelManager;
    private AudioRecorder? _audioRecorder;
    private SpeechWarmupMonitor? _speechWarmupMonitor;
    private CancellationTokenSource? _operationCancellation;
    private string? _recordingPath;
    /// <summary>
    /// True from a successful StartRecording until ResetRecordingControls. _isBusy covers the
    /// processing phase, and most handlers refuse to act while either is set.
    /// </summary>
    private bool _isRecording;
    private bool _isBusy;
    private int _spellingErrorCount;
    private TextBoxErrorAdorner? _spellingErrorAdorner;
    private ExternalDictationService? _externalDictationService;
    /// <summary>
    /// Captured when recording starts, so recognized text goes to the window chosen at that moment
    /// even if focus changes during dictation; it is cleared after each operation.
    /// </summary>
    private ExternalDictationTarget? _dictationTarget;
    private TrayIconService? _trayIconService;
    private GlobalPushToTalkService? _globalPushToTalkService;
    /// <summary>
    /// Marks that the current recording was started by the global hotkey, so releasing the chord
    /// stops only that recording and never one started with the button.
    /// </summary>
    private bool _pushToTalkRecordingActive;
    private bool _isClosing;
    private string _lastDictationText = string.Empty;
    private bool _showingHistory;
    /// <summary>
    /// Caches the automatic model pick so repeated ResolveModelChoice calls skip GPU probing. It is
    /// reset on language, task or download changes and after each operation so the next resolve
    /// probes again.
    /// </summary>
    private AutomaticModelChoice? _activeAutomaticChoice;

    /// <summary>
    /// The services, spell checker and _modelManager are created before InitializeComponent, so
    /// handlers raised while the XAML loads find them already set.
    /// </summary>
    public MainWindow()
    {
        var app = (App)Application.Current;
        _ = app.SettingsService.Current;
        _sessionSettings = app.SettingsService.Session;
        _customDictionaryService = app.CustomDictionaryService;
        _dictationHistoryService = new DictationHistoryService();
        _localSpellChecker = new LocalSpellChecker(_customDictionaryService, app.SupplementalDictionaries);
        _modelManager = new ModelManager(_sessionSettings.SpeechModel);
        InitializeComponent();
        ThemeService.Changed += ThemeService_Changed;
        // ThemeService is static, so its event keeps a reference to this window; unsubscribing on
        // Closed stops callbacks into a closed window.
        Closed += (_, _) => ThemeService.Changed -= ThemeService_Changed;
        UpdateThemeToggleButton();
        HistoryListBox.ItemsSource = _historyEntries;
        _windowEdgeSnapService = new WindowEdgeSnapService(this);
        VersionTextBlock.Text = LocalizationService.Get("Ui0360", AppVersion.Current);
        Title = "VoiceType";

        // Formats the stopwatch as minutes and seconds; a recording of 75 seconds shows 01:15.
        _recordingTimer.Tick += (_, _) =>
        {
            RecordingTimerText.Text = _recordingStopwatch.Elapsed.ToString(@"mm\:ss");
        };
        // Stopping first makes the debounce fire once; a later ScheduleProofreading starts a fresh
        // 450 ms wait.
        _proofreadingTimer.Tick += (_, _) =>
        {
            _proofreadingTimer.Stop();
            UpdateProofreadingStatus();
        };
        // A dictionary change alters the proofreading results and the Whisper prompt built from
        // the dictionary, so in always-ready mode the prepared GPU session is rebuilt with the new
        // prompt.
        _customDictionaryService.DictionaryChanged += (_, _) =>
        {
            ScheduleProofreading();
            if (IsLoaded && GetModelReadyMode() == ModelReadyMode.AlwaysReady)
                BeginReusableGpuRecognitionPreparation();
        };
    }

    /// <summary>
    /// Finishes startup once controls exist: external insertion support, the global hook, the
    /// spelling adorner, language and task state, history, model resolution and status, then
    /// dictionaries. It is async void, so a fault after the await is not observed by any caller.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _externalDictationService = new ExternalDictationService();
        }
        catch
        {
            // Degrade gracefully when UI Automation is unavailable.
            _externalDictationService = null;
        }
        ConfigureGlobalPushToTalk(showErrors: true);

        // If the editor has no adorner layer, the adorner stays null, the null-conditional calls
        // become no-ops, and spelling underlines are simply not drawn.
        var adornerLayer = AdornerLayer.GetAdornerLayer(TranscriptTextBox);
        if (adornerLayer != null)
        {
            _spellingErrorAdorner = new TextBoxErrorAdorner(TranscriptTextBox);
            adornerLayer.Add(_spellingErrorAdorner);
        }

        // The saved language is matched case-insensitively. If no option matches, the first option
        // is selected, so the combo box never starts empty.
        var options = SpeechLanguageCatalog.Options(LocalizationService.CurrentLanguageCode);
        LanguageComboBox.ItemsSource = options;
        var savedLanguage = ((App)Application.Current).SettingsService.Current.RecognitionLanguage;
        LanguageComboBox.SelectedItem =
            options.FirstOrDefault(option => string.Equals(
                option.Code, savedLanguage, StringComparison.OrdinalIgnoreCase)) ?? options[0];

        var settings = ((App)Application.Current).SettingsService.Current;
        // Exactly one task radio ends up checked, and transcription is the default whenever the
        // saved task is not translation.
        TranslateTaskRadioButton.IsChecked =
            settings.RecognitionTask == RecognitionTask.TranslateToEnglish;
        TranscribeTaskRadioButton.IsChecked =
            !TranslateTaskRadioButton.IsChecked.GetValueOrDefault();
        ApplyRecognitionTask();
        KeepHistoryCheckBox.IsChecked = settings.KeepDictationHistory;
        HistoryModeRadioButton.IsEnabled = settings.KeepDictationHistory;
        // History is loaded before the view mode is applied, so the count and empty-state panel
        // are correct on the first pass.
        LoadHistoryEntries();
        if (settings.KeepDictationHistory)
            HistoryModeRadioButton.IsChecked = true;
        else
            EditorModeRadioButton.IsChecked = true;
        ApplyContentViewMode();
        // Model resolution runs before the hardware and model-state displays, because both read
        // the _modelManager and _activeAutomaticChoice it sets.
        ResolveModelChoice(settings);
        ShowCurrentHardware();
        RefreshModelState();
        UpdateTextStatistics();
        ScheduleProofreading();
        if (settings.ModelReadyMode == ModelReadyMode.AlwaysReady)
            BeginReusableGpuRecognitionPreparation();
        // Unsubscribed in Window_Closing. The handler re-checks which dictionaries to load
        // whenever the shared store changes.
        SharedDictionaryStore.Changed += SharedDictionaries_Changed;
        // Proofreading is scheduled again after the load, so the first check done with real
        // dictionaries replaces the one scheduled above.
        await EnsureDictionariesAsync();
        ScheduleProofreading();
    }

    /// <summary>
    /// The TranscriptTextBox null check skips selection changes raised while InitializeComponent is
    /// still building controls. The language is saved only when it actually differs, ignoring case.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TranscriptTextBox == null ||
            LanguageComboBox.SelectedItem is not LanguageOption option)
        {
            return;
        }

        var settingsService = ((App)Application.Current).SettingsService;
        if (!string.Equals(settingsService.Current.RecognitionLanguage, option.Code,
            StringComparison.OrdinalIgnoreCase))
        {
            settingsService.Current.RecognitionLanguage = option.Code;
            settingsService.Save(settingsService.Current);
        }

        ApplyProofreadingProvider();
        _ = EnsureDictionariesAsync();
        ScheduleProofreading();
        if (IsLoaded)
        {
            // The automatic choice depends on whether the language supports Parakeet, so the cache
            // is dropped before resolving again.
            _activeAutomaticChoice = null;
            ResolveModelChoice(settingsService.Current);
            RefreshModelState();
        }

        if (IsLoaded && GetModelReadyMode() == ModelReadyMode.AlwaysReady)
            BeginReusableGpuRecognitionPreparation();
    }

    /// <summary>
    /// Sets the editor's xml:lang for WPF spelling: "en" and "ru" map to full culture names and
    /// other codes pass through unchanged. Windows spell checking is on only for the Windows
    /// provider, and then the local results and underlines are cleared so two sets of marks never
    /// show at once.
    /// </summary>
    private void ApplyProofreadingProvider()
    {
        if (TranscriptTextBox == null)
            return;

        var outputLanguage = GetOutputLanguageCode();
        var cultureName = outputLanguage switch
        {
            "en" => "en-US",
            "ru" => "ru-RU",
            _ => outputLanguage
        };
        TranscriptTextBox.Language = XmlLanguage.GetLanguage(cultureName);
        var windowsProofreading =
            ((App)Application.Current).SettingsService.Current.SpellCheckProvider ==
            SpellCheckProvider.Windows;
        SpellCheck.SetIsEnabled(TranscriptTextBox, windowsProofreading);
        if (windowsProofreading)
        {
            _misspelledWords = Array.Empty<string>();
            _spellingErrorRanges = Array.Empty<SpellingErrorRange>();
            _spellingErrorAdorner?.SetErrors(_spellingErrorRanges);
        }
    }

    /// <summary>
    /// Picks which local dictionaries to load. Either layout feature loads the "auto" set and skips
    /// the language-specific load. Otherwise only Russian and English load. With the Windows
    /// provider, loading happens only for Russian with typo autocorrection on. Example: Windows
    /// provider, "ru", autocorrect on loads "ru"; the same with "en" returns early. After a load,
    /// proofreading is rescheduled unless the window is closing.
    /// </summary>
    private async Task EnsureDictionariesAsync()
    {
        var settings = ((App)Application.Current).SettingsService.Current;
        var language = GetOutputLanguageCode();
        if (settings.UseLayoutCorrectionShortcut || settings.UseAutomaticLayoutCorrection)
        {
            await _localSpellChecker.InitializeAsync("auto");
            if (!_isClosing)
                ScheduleProofreading();
            return;
        }
        if (language is not ("ru" or "en"))
            return;
        if (settings.SpellCheckProvider == SpellCheckProvider.Windows &&
            (!settings.AutoCorrectObviousTypos || language == "en"))
        {
            return;
        }

        await _localSpellChecker.InitializeAsync(language);
        if (!_isClosing)
            ScheduleProofreading();
    }

    /// <summary>
    /// Posts the reload through the dispatcher, so settings and controls are read on the UI thread
    /// whatever thread raised the change.
    /// </summary>
    private void SharedDictionaries_Changed()
    {
        _ = Dispatcher.BeginInvoke(async () => await EnsureDictionariesAsync());
    }

    /// <summary>
    /// Translation always yields English. Otherwise the selected option wins, and the saved setting
    /// is used while the combo box has no selection.
    /// </summary>
    private string GetOutputLanguageCode()
    {
        return TranslateTaskRadioButton.IsChecked == true
            ? "en"
            : (LanguageComboBox.SelectedItem as LanguageOption)?.Code
              ?? ((App)Application.Current).SettingsService.Current.RecognitionLanguage;
    }

    /// <summary>
    /// The null checks skip events raised during InitializeComponent. Changes are ignored while
    /// recording or busy, when the radios are also disabled. The task is saved only when it
    /// differs.
    /// </summary>
    private void RecognitionTaskRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (LanguagePanel == null || TranslateTaskRadioButton == null || _isBusy || _isRecording)
            return;

        var settingsService = ((App)Application.Current).SettingsService;
        var task = TranslateTaskRadioButton.IsChecked == true
            ? RecognitionTask.TranslateToEnglish
            : RecognitionTask.Transcribe;
        if (settingsService.Current.RecognitionTask != task)
        {
            settingsService.Current.RecognitionTask = task;
            settingsService.Save(settingsService.Current);
        }

        ApplyRecognitionTask();
    }

    /// <summary>
    /// Updates the labels first. Before Loaded it stops there, because model resolution,
    /// dictionaries and hardware display are first run by Window_Loaded.
    /// </summary>
    private void ApplyRecognitionTask()
    {
        var translating = TranslateTaskRadioButton.IsChecked == true;
        LanguageLabel.Text = L(translating ? "С языка" : "Язык");
        TranslationDirectionText.Visibility = translating ? Visibility.Visible : Visibility.Collapsed;
        RecordButtonText.Text = L(translating ? "Начать перевод" : "Начать запись");
        PlaceholderText.Text = L(translating
            ? "Говорите или перетащите сюда MP3, M4A, WAV, OGG…"
            : "Начните запись или перетащите сюда MP3, M4A, WAV, OGG…");

        if (!IsLoaded)
            return;

        // Translation forces Large v3 while transcription may pick another model, so the cached
        // automatic choice is discarded.
        _activeAutomaticChoice = null;
        var settings = ((App)Application.Current).SettingsService.Current;
        ResolveModelChoice(settings);
        ApplyProofreadingProvider();
        _ = EnsureDictionariesAsync();
        ScheduleProofreading();
        RefreshModelState();
        ShowCurrentHardware();
        if (settings.ModelReadyMode == ModelReadyMode.AlwaysReady)
            BeginReusableGpuRecognitionPreparation();
    }

    /// <summary>
    /// With a ready model, the download panel hides and recording is allowed. Otherwise the panel
    /// explains whether the model is missing or its relocated storage is unreachable, and the
    /// record button stays disabled.
    /// </summary>
    private void RefreshModelState()
    {
        if (_modelManager.IsModelReady)
        {
            ModelPanel.Visibility = Visibility.Collapsed;
            RecordButton.IsEnabled = true;
            SetStatus(TranslateTaskRadioButton.IsChecked == true ? "Готово к переводу" : "Готово к записи", "Готово",
                ReadyStatusBrush);
            return;
        }

        ModelPanel.Visibility = Visibility.Visible;
        RecordButton.IsEnabled = false;
        UpdateIncompleteDownloadText();
        SetStatus(string.IsNullOrWhiteSpace(_modelManager.UnavailableRelocatedStorage)
                ? "Сначала скачайте локальную модель"
                : "Подключите диск с перенесёнными моделями",
            string.IsNullOrWhiteSpace(_modelManager.UnavailableRelocatedStorage)
                ? "Нужна модель"
                : "Хранилище недоступно",
            NeutralStatusBrush);
    }

    /// <summary>
    /// Refreshes the panel text before opening the downloads window, so its state matches the files
    /// on disk.
    /// </summary>
    private void DownloadModelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        RefreshModelState();
        ComponentDownloadsWindow.Open(this);
    }

    /// <summary>
    /// Called after downloads change. The cache is cleared even while busy, so the next resolve
    /// after the current operation sees the new files. Re-resolving itself waits for idle, because
    /// it replaces _modelManager, which a running recognition relies on.
    /// </summary>
    internal void RefreshDownloadedModels()
    {
        _activeAutomaticChoice = null;
        if (_isBusy || _isRecording)
            return;

        ResolveModelChoice(((App)Application.Current).SettingsService.Current);
        RefreshModelState();
        ShowCurrentHardware();
    }

    /// <summary>
    /// One button both starts and stops. While busy it does nothing, so a second click during
    /// recognition cannot start a new recording.
    /// </summary>
    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        if (_isRecording)
        {
            await StopAndTranscribeAsync();
        }
        else
        {
            StartRecording();
        }
    }

    /// <summary>
    /// The insertion target is captured before recording starts, so it is the window known at that
    /// moment. The dictation gate is then claimed, the GPU session is marked in use, and the
    /// recorder is started. State flags and controls change only after Start returns a path, so a
    /// failure leaves them untouched until the catch resets them.
    /// </summary>
    private void StartRecording()
    {
        if (!_modelManager.IsModelReady)
        {
            RefreshModelState();
            return;
        }

        AudioRecorder? recording = null;
        try
        {
            var settings = ((App)Application.Current).SettingsService.Current;
            _dictationTarget = settings.InsertRecognizedTextIntoPreviousWindow
                ? _externalDictationService?.CaptureTarget()
                : null;
            if (!_dictationOperation.TryBegin())
                return;
            _gpuSessions.BeginOperation();
            _audioRecorder = new AudioRecorder();
            recording = _audioRecorder;
            // The monitor watches incoming samples and, once speech is heard, asks for GPU
            // preparation so the model can load while the user is still talking.
            _speechWarmupMonitor = new SpeechWarmupMonitor(
                _speechActivityDetector,
                () => Dispatcher.BeginInvoke(() =>
                {
                    // The callback is posted to the dispatcher, and the ReferenceEquals check
                    // stops a late callback from an earlier recording from preparing the GPU for a
                    // different one.
                    if (_isRecording && !_isBusy &&
                        ReferenceEquals(_audioRecorder, recording))
                    {
                        BeginGpuRecognitionPreparation();
                    }
                }));
            _audioRecorder.SamplesAvailable += _speechWarmupMonitor.AddSamples;
            // Start returns the temporary file path; StopAndTranscribeAsync later reads and
            // deletes it.
            _recordingPath = _audioRecorder.Start();
            _isRecording = true;
            _trayIconService?.SetRecordingState(isRecording: true);
            _recordingStopwatch.Restart();
            _recordingTimer.Start();

            RecordButtonText.Text = L("Завершить запись");
            RecordButton.Background = ThemeService.GetBrush("DangerBrush");
            RecordingTimerText.Visibility = Visibility.Visible;
            LanguageComboBox.IsEnabled = false;
            TranscribeTaskRadioButton.IsEnabled = false;
            TranslateTaskRadioButton.IsEnabled = false;
            DownloadModelButton.IsEnabled = false;
            SetStatus(_dictationTarget == null
                ? L("Говорите — микрофон записывает")
                : L(LocalizationService.IsEnglish
                    ? $"Speak now — the result will be inserted into “{_dictationTarget.WindowName}”"
                    : $"Говорите — результат будет вставлен в «{_dictationTarget.WindowName}»"),
                "Запись", RecordingStatusBrush);
        }
        catch (Exception exception)
        {
            // The catch undoes everything the try may have done. Complete releases the gate so a
            // retry can begin, the warmup monitor and recorder are released, and fields are
            // cleared. The diagnostics dialog then explains the microphone error.
            _dictationOperation.Complete();
            var warmupMonitor = _speechWarmupMonitor;
            if (warmupMonitor != null)
            {
                _speechWarmupMonitor = null;
                _ = warmupMonitor.DisposeAsync();
            }
            _isRecording = false;
            _trayIconService?.SetRecordingState(isRecording: false);
            _gpuSessions.SuspendAsync();
            _audioRecorder?.Dispose();
            _audioRecorder = null;
            _recordingPath = null;
            _dictationTarget = null;
            SetStatus("Не удалось открыть микрофон", "Ошибка", ErrorStatusBrush);
            var diagnostics = MicrophoneDiagnostics.Analyze(exception);
            var dialog = new MicrophoneErrorWindow(diagnostics) { Owner = this };
            dialog.ShowDialog();
            // The retry is posted rather than called directly, so StartRecording runs again only
            // after this catch block has unwound.
            if (dialog.RetryRequested && !_isClosing)
                _ = Dispatcher.BeginInvoke(StartRecording);
        }
    }

    /// <summary>
    /// Called from the speech warmup callback and uses the same reusable preparation path as
    /// always-ready mode.
    /// </summary>
    private void BeginGpuRecognitionPreparation()
    {
        BeginReusableGpuRecognitionPreparation();
    }

    /// <summary>
    /// Does nothing while closing or when no configuration can be built, such as when no model is
    /// ready or no language is selected. Preparation is fire-and-forget.
    /// </summary>
    private void BeginReusableGpuRecognitionPreparation()
    {
        if (_isClosing || !TryCreateGpuConfiguration(out var configuration))
            return;

        _ = PrepareGpuAndRefreshHardwareAsync(configuration);
    }

    /// <summary>
    /// The hardware label is refreshed after preparation only when idle, so it does not overwrite
    /// the hardware text an operation is about to report.
    /// </summary>
    private async Task PrepareGpuAndRefreshHardwareAsync(
        RecognitionConfiguration configuration)
    {
        await _gpuSessions.PrepareAsync(configuration);
        if (!_isClosing && !_isBusy)
            ShowCurrentHardware();
    }

    /// <summary>
    /// ResolveModelChoice replaces _modelManager, so the readiness check, engine and model path
    /// read afterwards belong to the chosen model. Translation gets an empty prompt, and other
    /// tasks get the dictionary prompt that BuildModelPrompt allows.
    /// </summary>
    private bool TryCreateGpuConfiguration(out RecognitionConfiguration? configuration)
    {
        configuration = null;
        var settings = ((App)Application.Current).SettingsService.Current;
        var automaticChoice = ResolveModelChoice(settings);
        if (!_modelManager.IsModelReady)
            return false;

        var translateToEnglish =
            settings.RecognitionTask == RecognitionTask.TranslateToEnglish;
        var language = (LanguageComboBox.SelectedItem as LanguageOption)?.Code;
        if (language == null)
            return false;

        var customDictionaryPrompt = translateToEnglish ? string.Empty : BuildModelPrompt(language);
        configuration = new RecognitionConfiguration(
            _modelManager.Descriptor.Engine,
            _modelManager.ModelPath,
            language,
            customDictionaryPrompt,
            automaticChoice.Backend,
            automaticChoice.DeviceIndex,
            translateToEnglish);
        return true;
    }

    /// <summary>
    /// Picks the model, backend and device in three tiers. Translation always uses Large v3. A
    /// manually chosen model is used when the language supports Parakeet or the model is a Whisper
    /// model. Otherwise the automatic selection runs, and its result is cached. Each tier also
    /// replaces _modelManager.
    /// </summary>
    private AutomaticModelChoice ResolveModelChoice(AppSettings settings)
    {
        // Whisper's built-in translation task produces English for any
        // source language, so translation always stays on Large v3 and never
        // uses the automatic memory-reduction fallback chain.
        if (settings.RecognitionTask == RecognitionTask.TranslateToEnglish)
        {
            _modelManager = new ModelManager(SpeechModel.LargeV3);
            var backend = _sessionSettings.ComputeBackend;
            var deviceIndex = _sessionSettings.GetGpuDeviceIndex(backend);
            if (backend != ComputeBackend.Cpu)
            {
                // Fall back to CPU when the device is missing or the engine
                // runtime's GPU component hasn't been downloaded yet.
                if (GpuDeviceDetector.GetSelectedDevice(backend, deviceIndex) == null ||
                    !GpuComponentDownloads.IsBackendReady(SpeechRecognitionEngine.Whisper, backend))
                {
                    backend = ComputeBackend.Cpu;
                    deviceIndex = 0;
                }
            }
            return new AutomaticModelChoice(SpeechModel.LargeV3, backend, deviceIndex);
        }

        var languageSupportsParakeet = SpeechLanguageCatalog.IsParakeetSupported(
            (LanguageComboBox.SelectedItem as LanguageOption)?.Code ?? settings.RecognitionLanguage);

        var selectedModel = _sessionSettings.SpeechModel;
        // A manually chosen Parakeet model with a language Parakeet does not support falls through
        // to automatic Whisper selection instead of being used.
        if (selectedModel != SpeechModel.Auto &&
            (languageSupportsParakeet ||
             SpeechModelCatalog.Get(selectedModel).Engine == SpeechRecognitionEngine.Whisper))
        {
            _modelManager = new ModelManager(selectedModel);
            var selectedBackend = _sessionSettings.ComputeBackend;
            // The GPU backend drops to CPU when that engine's GPU component is missing, and the
            // device index is read again for the resulting backend.
            if (selectedBackend != ComputeBackend.Cpu &&
                !GpuComponentDownloads.IsBackendReady(_modelManager.Descriptor.Engine, selectedBackend))
            {
                selectedBackend = ComputeBackend.Cpu;
            }
            return new AutomaticModelChoice(
                selectedModel,
                selectedBackend,
                _sessionSettings.GetGpuDeviceIndex(selectedBackend));
        }

        // The cached automatic pick is returned as is; callers clear _activeAutomaticChoice
        // whenever an input to this choice may have changed.
        if (_activeAutomaticChoice is { } cached)
            return cached;

        var backendSetting = _sessionSettings.ComputeBackend;
        var deviceIndexSetting = _sessionSettings.GetGpuDeviceIndex(backendSetting);
        GpuMemoryBudget? budget = null;
        // A missing GPU device turns the request into CPU. Otherwise the detected device index is
        // used, and a memory budget is probed by device name; the budget stays null when it cannot
        // be read.
        if (backendSetting != ComputeBackend.Cpu)
        {
            var selectedDevice = GpuDeviceDetector.GetSelectedDevice(backendSetting, deviceIndexSetting);
            if (selectedDevice == null)
            {
                backendSetting = ComputeBackend.Cpu;
            }
            else
            {
                deviceIndexSetting = selectedDevice.Index;
                budget = GpuMemoryBudgetProbe.TryGet(selectedDevice.Name);
            }
        }

        // On CPU both flags are true, because no GPU component is needed. On a GPU backend each
        // engine needs its own downloaded component.
        var whisperGpuReady = backendSetting == ComputeBackend.Cpu ||
            GpuComponentDownloads.IsBackendReady(
                SpeechRecognitionEngine.Whisper, backendSetting);
        var parakeetGpuReady = backendSetting == ComputeBackend.Cpu ||
            GpuComponentDownloads.IsBackendReady(
                SpeechRecognitionEngine.Parakeet, backendSetting);
        // A model counts as usable when its files are present and the GPU component for its engine
        // is ready.
        bool IsReady(SpeechModel model) =>
            IsModelReadyFor(model) &&
            (SpeechModelCatalog.Get(model).Engine == SpeechRecognitionEngine.Whisper
                ? whisperGpuReady
                : parakeetGpuReady);

        // Languages supported by Parakeet may use either engine, and the others are limited to
        // Whisper models.
        var choice = languageSupportsParakeet
            ? AutomaticSpeechModelSelector.Select(
                backendSetting, deviceIndexSetting, budget, IsReady)
            : AutomaticSpeechModelSelector.SelectWhisper(
                backendSetting, deviceIndexSetting, budget, IsReady);
        // If the GPU selection ends on CPU, selection runs again for CPU with device 0, no budget
        // and a check of model files only, so GPU component readiness no longer narrows the CPU
        // pick.
        if (choice.Backend == ComputeBackend.Cpu)
        {
            choice = languageSupportsParakeet
                ? AutomaticSpeechModelSelector.Select(
                    ComputeBackend.Cpu, 0, null,
                    IsModelReadyFor)
                : AutomaticSpeechModelSelector.SelectWhisper(
                    ComputeBackend.Cpu, 0, null,
                    IsModelReadyFor);
        }
        _modelManager = new ModelManager(choice.Model);
        _activeAutomaticChoice = choice;
        return choice;
    }

    /// <summary>
    /// Builds a throwaway manager for the given model without changing _modelManager, so selectors
    /// can probe many models safely.
    /// </summary>
    internal static bool IsModelReadyFor(SpeechModel model)
    {
        return new ModelManager(model).IsModelReady;
    }

    /// <summary>
    /// Stops the recording and runs it through the pipeline: speech gate, recognition, dictionary
    /// and typo correction, then routing. The recorder and path are copied to locals so the finally
    /// block cleans up exactly this recording. The linked token is cancelled both by the Cancel
    /// button and by _dictationOperation.Cancel.
    /// </summary>
    private async Task StopAndTranscribeAsync()
    {
        // Without a recorder or path there is nothing to process, so only the controls are reset
        // and the gate is left as it is.
        if (_audioRecorder == null || string.IsNullOrWhiteSpace(_recordingPath))
        {
            ResetRecordingControls();
            return;
        }

        _isBusy = true;
        var audioRecorder = _audioRecorder;
        var audioPath = _recordingPath;
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _dictationOperation.Token);

        // _isBusy is set before any await, so handlers running during the awaits see the window as
        // busy.
        _dictationOperation.Advance(DictationStage.Analyzing);
        _recordingTimer.Stop();
        _recordingStopwatch.Stop();
        _trayIconService?.SetRecordingState(isRecording: false);
        RecordButton.IsEnabled = false;
        CancelRecognitionButton.Visibility = Visibility.Visible;
        ClearButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        SetStatus("Обрабатываем запись локально…", "Распознавание", BusyStatusBrush);
        RecordButtonText.Text = L("Распознаём…");

        try
        {
            // Stopping is cancellable. The warmup monitor is released before analysis, so it no
            // longer receives samples or triggers GPU preparation.
            await audioRecorder.StopAsync(_operationCancellation.Token);
            var warmupMonitor = _speechWarmupMonitor;
            if (warmupMonitor != null)
            {
                _speechWarmupMonitor = null;
                await warmupMonitor.DisposeAsync();
            }
            var fileInfo = new FileInfo(audioPath);
            // Either too few recorded samples or too small a file ends the run with a status.
            // Returning from the try still runs the finally cleanup.
            if (audioRecorder.RecordedSamples < 1600 || fileInfo.Length < 44)
            {
                SetStatus("Запись слишком короткая — попробуйте ещё раз", "Готово",
                    ReadyStatusBrush);
                return;
            }

            // A Russian option is built as a fallback when nothing is selected, so processing
            // never runs without a language code.
            var language = LanguageComboBox.SelectedItem as LanguageOption ??
                new LanguageOption(L("Русский"), "ru");
            var settings = ((App)Application.Current).SettingsService.Current;
            var translating = settings.RecognitionTask == RecognitionTask.TranslateToEnglish;
            var languageCode = language.Code;
            SetStatus("Проверяем наличие человеческой речи…", "Анализ записи",
                BusyStatusBrush);
            // The same detector result serves twice: as the gate below and as the speech duration
            // for the hallucination filter.
            var speechActivity =
                await _speechActivityDetector.AnalyzeAsync(audioPath, _operationCancellation.Token);
            if (!speechActivity.ContainsSpeech)
            {
                // No human speech means no recognition and nothing is inserted.
                SetStatus("Голос не обнаружен — распознавание и вставка не выполнялись",
                    "Готово", ReadyStatusBrush);
                return;
            }

            _dictationOperation.Advance(DictationStage.Recognizing);
            SetStatus("Обрабатываем речь локально…", "Распознавание", BusyStatusBrush);

            var (text, hardwareStatusText) = await RecognizeWaveAsync(audioPath, languageCode, settings,
                _operationCancellation.Token, translateToEnglish: translating);
            // The filter compares the text with the detected speech time and runs before the empty
            // check, so noise-like output gets its own status message.
            if (TranscriptHallucinationFilter.IsLikelyHallucination(
                    text, speechActivity.TotalSpeechDuration))
            {
                SetStatus("Результат похож на ошибочную расшифровку шума — текст не вставлен",
                    "Готово", ReadyStatusBrush);
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                SetStatus("Речь не распознана — попробуйте говорить ближе к микрофону", "Готово",
                    ReadyStatusBrush);
                return;
            }

            // Dictionaries may not be loaded yet when the settings skipped them earlier; awaiting
            // here makes the corrections below use them.
            if (!translating)
                await EnsureDictionariesAsync();
            // Dictionary correction applies only to Russian and English transcription. Translation
            // and other languages pass the text through with an empty correction list, so the
            // count suffix below stays empty.
            var dictionaryResult = translating
                ? new CustomDictionaryCorrectionResult(text, Array.Empty<CustomDictionaryCorrection>())
                : languageCode is "ru" or "en"
                ? _customDictionaryService.CorrectRecognizedText(text)
                : new CustomDictionaryCorrectionResult(text, Array.Empty<CustomDictionaryCorrection>());
            // Typo autocorrection runs on the dictionary-corrected text, only for Russian
            // transcription with the setting on.
            var autoCorrection = !translating &&
                                 settings.AutoCorrectObviousTypos &&
                                 language.Code == "ru"
                ? _localSpellChecker.CorrectObviousTypos(dictionaryResult.Text)
                : new AutoCorrectionResult(dictionaryResult.Text, Array.Empty<AutoCorrection>());

            // Counts become status suffixes. Example: 2 dictionary fixes and 1 typo fix add " ·
            // dictionary: 2 · corrected: 1" in English.
            var correctionStatus = autoCorrection.Corrections.Count > 0
                ? L(LocalizationService.IsEnglish
                    ? $" · corrected: {autoCorrection.Corrections.Count}"
                    : $" · исправлено: {autoCorrection.Corrections.Count}")
                : string.Empty;
            var dictionaryStatus = dictionaryResult.Corrections.Count > 0
                ? L(LocalizationService.IsEnglish
                    ? $" · dictionary: {dictionaryResult.Corrections.Count}"
                    : $" · словарь: {dictionaryResult.Corrections.Count}")
                : string.Empty;
            _dictationOperation.Advance(DictationStage.Inserting);
            var statusText = await RouteRecognizedTextAsync(
                autoCorrection.Text,
                languageCode,
                hardwareStatusText,
                _operationCancellation.Token,
                translatedToEnglish: translating);
            SetStatus(statusText + dictionaryStatus + correctionStatus, "Готово",
                ReadyStatusBrush, hardwareStatusText);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Распознавание отменено", "Готово", ReadyStatusBrush);
        }
        catch (Exception exception)
        {
            // The full exception is written to the recognition log, and the dialog shows the
            // friendly text plus the log path.
            SetStatus("Не удалось распознать запись", "Ошибка", ErrorStatusBrush);
            var logPath = AppLogger.WriteRecognitionError(exception);
            var friendlyError = GetFriendlyError(exception);
            ThemedMessageBox.Show(L(LocalizationService.IsEnglish
                    ? "An error occurred during recognition.\n\n" +
                      $"{friendlyError}\n\n" +
                      $"Technical details were saved to:\n{logPath}"
                    : "Во время распознавания произошла ошибка.\n\n" +
                      $"{friendlyError}\n\n" +
                      $"Технические подробности сохранены в:\n{logPath}"), "VoiceType",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The finally block releases the warmup monitor again for paths that left the try
            // before the earlier release. It then applies GPU retention, clears the automatic
            // cache, completes the gate, releases the recorder, deletes the temporary file and
            // clears fields. _isBusy is reset only at the end, so handlers stay blocked until
            // cleanup is done.
            var warmupMonitor = _speechWarmupMonitor;
            if (warmupMonitor != null)
            {
                _speechWarmupMonitor = null;
                await warmupMonitor.DisposeAsync();
            }
            ApplyGpuSessionRetentionPolicy();
            _activeAutomaticChoice = null;
            _dictationOperation.Complete();
            audioRecorder.Dispose();
            TryDeleteTemporaryRecording(audioPath);
            _audioRecorder = null;
            _recordingPath = null;
            _dictationTarget = null;
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            _isBusy = false;
            ResetRecordingControls();
        }
    }

    /// <summary>
    /// Builds an ordered candidate list and tries each until one returns text. Cancellation stops
    /// the search, and any other failure moves on to the next candidate. Translation marks Parakeet
    /// as unsupported, so only Whisper fallbacks are listed. The configured values read first are
    /// replaced by the resolved choice.
    /// </summary>
    private async Task<(string Text, string HardwareStatus)> RecognizeWaveAsync(string audioPath,
        string languageCode, AppSettings settings, CancellationToken token,
        bool translateToEnglish = false)
    {
        var configuredModel = _sessionSettings.SpeechModel;
        var configuredBackend = _sessionSettings.ComputeBackend;
        var configuredDeviceIndex = _sessionSettings.GetGpuDeviceIndex(configuredBackend);
        bool languageSupportsParakeet;
        if (translateToEnglish)
        {
            // Translation always runs Whisper's built-in translate task on
            // Large v3 and never uses the automatic memory-reduction fallback.
            configuredModel = SpeechModel.LargeV3;
            languageSupportsParakeet = false;
        }
        else
        {
            languageSupportsParakeet = SpeechLanguageCatalog.IsParakeetSupported(languageCode);
        }
        var choice = ResolveModelChoice(settings);
        configuredModel = choice.Model;
        configuredBackend = choice.Backend;
        configuredDeviceIndex = choice.DeviceIndex;

        // Keep the selected accelerator runtime resident across dictations.
        // Falling back to CPU on a transient GPU error would defeat that
        // purpose and immediately reload the large CPU model.
        var retrySameConfiguration = configuredBackend != ComputeBackend.Cpu;

        // Example: a GPU choice on device 0 gives that model first, then smaller models that fit
        // the same device, then the CPU model on device 0. A CPU choice gives a single candidate.
        var candidates = new List<AutomaticModelChoice>
        {
            new(configuredModel, configuredBackend, configuredDeviceIndex)
        };
        if (configuredBackend != ComputeBackend.Cpu)
        {
            // A GPU failure only drops to a smaller model that fits the card;
            // CPU is the terminal fallback.
            var selectedDevice = GpuDeviceDetector.GetSelectedDevice(
                configuredBackend, configuredDeviceIndex);
            // If the device is no longer detected, no same-device fallbacks are listed and the CPU
            // candidate follows the first one directly.
            if (selectedDevice != null)
            {
                var budget = GpuMemoryBudgetProbe.TryGet(selectedDevice.Name);
                var sameDeviceFallbacks = languageSupportsParakeet
                    ? AutomaticSpeechModelSelector.EnumerateGpuFallbacks(
                        configuredBackend, selectedDevice.Index, budget,
                        IsModelReadyFor)
                    : AutomaticSpeechModelSelector.EnumerateWhisperGpuFallbacks(
                        configuredBackend, selectedDevice.Index, budget,
                        IsModelReadyFor);
                candidates.AddRange(sameDeviceFallbacks);
            }
            candidates.Add(new(AutomaticSpeechModelSelector.CpuModel,
                ComputeBackend.Cpu, 0));
        }

        Exception? lastFailure = null;
        foreach (var candidate in candidates)
        {
            // Before each attempt, a relocated model directory reported by the current manager
            // becomes the storage root when it differs (ignoring case) from the root in use, so
            // candidate model paths resolve under that directory.
            var moved = _modelManager.RelocatedStorageDirectory;
            if (!string.IsNullOrWhiteSpace(moved) &&
                !string.Equals(ModelManager.GetStorageRootPath(), moved, StringComparison.OrdinalIgnoreCase))
            {
                ModelManager.SetStorageDirectory(moved);
            }

            try
            {
                // After a Whisper GPU failure, further Whisper candidates on the same backend and
                // device are skipped, so the loop moves toward CPU instead of reloading on a
                // failing device. Parakeet candidates on that device are still tried.
                if (lastFailure is WhisperGpuException &&
                    candidate.Backend == configuredBackend &&
                    candidate.DeviceIndex == configuredDeviceIndex &&
                    SpeechModelCatalog.Get(candidate.Model).Engine == SpeechRecognitionEngine.Whisper)
                {
                    SetStatus("GPU-модель пропущена — использую CPU", "Распознавание",
                        BusyStatusBrush, "Распознавание: CPU");
                    continue;
                }

                // The manager is replaced per candidate. The model path, the prompt engine check
                // and the model name recorded in history therefore follow the candidate actually
                // used.
                _modelManager = new ModelManager(candidate.Model);
                var modelPath = _modelManager.ModelPath;
                var customDictionaryPrompt = translateToEnglish
                    ? string.Empty
                    : BuildModelPrompt(languageCode);
                var result = await TranscribeInWorkerAsync(
                    _modelManager.Descriptor.Engine,
                    modelPath,
                    audioPath,
                    languageCode,
                    customDictionaryPrompt,
                    candidate.Backend,
                    candidate.DeviceIndex,
                    token,
                    retrySameConfiguration,
                    translateToEnglish);
                // The device name reported by the worker takes precedence, and the configured
                // backend and index are the fallback for the label.
                var hardwareStatusText = !string.IsNullOrWhiteSpace(result.GpuDeviceName)
                    ? "Распознавание: " + result.GpuDeviceName
                    : BuildHardwareStatusText(candidate.Backend, candidate.DeviceIndex);
                return (result.Transcript, hardwareStatusText);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates immediately and never triggers a fallback.
                throw;
            }
            catch (Exception exception)
            {
                // The failure is kept and logged, and the loop continues. If every candidate
                // fails, the last recorded failure is thrown.
                lastFailure = exception;
                AppLogger.WriteDiagnostic(
                    "Автоматический переход к следующему запасному варианту",
                    candidate.Backend + " → " + candidate.Model + ": " + exception.Message);
            }
        }

        throw lastFailure ?? new InvalidOperationException(
            LocalizationService.Get("NoWhisperRecognitionBackend"));
    }

    /// <summary>
    /// Accepts exactly one supported file while idle; every drag event is marked handled so the
    /// editor does not handle file drops itself.
    /// </summary>
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        var files = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        e.Effects = !_isBusy && !_isRecording && files is { Length: 1 } &&
            ImportedAudioConverter.IsSupported(files[0])
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Marked handled before validation. One-file and format errors are reported, and a drop while
    /// busy or recording is ignored without a message.
    /// </summary>
    private async void Window_PreviewDrop(object sender, DragEventArgs e)
    {
        var files = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? e.Data.GetData(DataFormats.FileDrop) as string[]
            : null;
        e.Handled = true;
        if (files == null || files.Length != 1)
        {
            SetStatus(LocalizationService.Get("AudioImportOneFile"), "Ошибка", ErrorStatusBrush);
            return;
        }
        if (!ImportedAudioConverter.IsSupported(files[0]))
        {
            SetStatus(LocalizationService.Get("AudioImportUnsupported"), "Ошибка", ErrorStatusBrush);
            return;
        }
        if (_isBusy || _isRecording)
            return;

        await ImportAudioAsync(files[0]);
    }

    /// <summary>
    /// Runs the same stages as microphone dictation for a dropped file. The file is converted to
    /// wave on the thread pool, speech-gated, recognized and corrected, and the text always goes to
    /// the editor, with no external insertion or history entry. The gate is claimed only after the
    /// model check, so a missing model never leaves it held.
    /// </summary>
    private async Task ImportAudioAsync(string sourcePath)
    {
        if (!_modelManager.IsModelReady)
        {
            SetStatus(LocalizationService.Get("AudioImportModelMissing"), "Ошибка", ErrorStatusBrush);
            RefreshModelState();
            return;
        }
        if (!_dictationOperation.TryBegin())
            return;

        _isBusy = true;
        _gpuSessions.BeginOperation();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _dictationOperation.Token);
        var token = _operationCancellation.Token;
        string? convertedPath = null;
        RecordButton.IsEnabled = false;
        ClearButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        LanguageComboBox.IsEnabled = false;
        TranscribeTaskRadioButton.IsEnabled = false;
        TranslateTaskRadioButton.IsEnabled = false;
        CancelRecognitionButton.Visibility = Visibility.Visible;
        RecordButtonText.Text = L("Распознаём…");

        try
        {
            _dictationOperation.Advance(DictationStage.Analyzing);
            SetStatus(LocalizationService.Get("AudioImportConverting"), "Распознавание", BusyStatusBrush);
            // Conversion writes a new file. Only that converted copy is deleted later, and the
            // dropped source file is never modified.
            convertedPath = await Task.Run(() =>
                ImportedAudioConverter.ConvertToWave(sourcePath, token), token);

            // Imported audio uses the same local speech gate as microphone input.
            SetStatus("Проверяем наличие человеческой речи…", "Анализ записи", BusyStatusBrush);
            var activity = await _speechActivityDetector.AnalyzeAsync(convertedPath, token);
            if (!activity.ContainsSpeech)
            {
                SetStatus(LocalizationService.Get("AudioImportNoSpeech"), "Готово", ReadyStatusBrush);
                return;
            }

            _dictationOperation.Advance(DictationStage.Recognizing);
            SetStatus("Обрабатываем речь локально…", "Распознавание", BusyStatusBrush);
            var settings = ((App)Application.Current).SettingsService.Current;
            var translating = settings.RecognitionTask == RecognitionTask.TranslateToEnglish;
            // Without a selection, Russian is assumed, the same fallback the microphone path uses.
            var language = (LanguageComboBox.SelectedItem as LanguageOption)?.Code ?? "ru";
            var (recognizedText, hardware) = await RecognizeWaveAsync(
                convertedPath, language, settings, token, translating);
            if (TranscriptHallucinationFilter.IsLikelyHallucination(
                    recognizedText, activity.TotalSpeechDuration) ||
                string.IsNullOrWhiteSpace(recognizedText))
            {
                SetStatus(LocalizationService.Get("AudioImportNoText"), "Готово", ReadyStatusBrush, hardware);
                return;
            }

            if (!translating)
                await EnsureDictionariesAsync();
            // Same correction rules as dictation: the dictionary applies to Russian and English
            // transcription, typo fixes to Russian only.
            var dictionaryCorrected = translating || language is not ("ru" or "en")
                ? recognizedText
                : _customDictionaryService.CorrectRecognizedText(recognizedText).Text;
            var corrected = !translating && settings.AutoCorrectObviousTypos && language == "ru"
                ? _localSpellChecker.CorrectObviousTypos(dictionaryCorrected).Text
                : dictionaryCorrected;
            // Checked just before inserting, so a cancel pressed during correction still prevents
            // any text from being added.
            token.ThrowIfCancellationRequested();
            _dictationOperation.Advance(DictationStage.Inserting);
            _lastDictationText = corrected;
            LastResultButton.Visibility = Visibility.Visible;
            AppendTranscript(corrected);
            ShowEditor();
            SetStatus(
                translating
                    ? LocalizationService.Get("AudioImportTranslationComplete", Path.GetFileName(sourcePath))
                    : LocalizationService.Get("AudioImportComplete", Path.GetFileName(sourcePath)),
                "Готово", ReadyStatusBrush, hardware);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Распознавание отменено", "Готово", ReadyStatusBrush);
        }
        catch (Exception exception)
        {
            SetStatus(LocalizationService.Get("AudioImportFailed"), "Ошибка", ErrorStatusBrush);
            var logPath = AppLogger.WriteRecognitionError(exception);
            // Unsupported-format and missing-file errors show their own message, decode failures
            // get a dedicated text, and other errors go through GetFriendlyError.
            var reason = exception is NotSupportedException or FileNotFoundException
                ? exception.Message
                : exception is InvalidDataException
                    ? LocalizationService.Get("AudioImportDecodeFailed")
                    : GetFriendlyError(exception);
            ThemedMessageBox.Show(LocalizationService.Get("AudioImportErrorDetails", reason, logPath),
                "VoiceType", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ApplyGpuSessionRetentionPolicy();
            _activeAutomaticChoice = null;
            _dictationOperation.Complete();
            if (convertedPath != null)
                TryDeleteTemporaryRecording(convertedPath);
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            _isBusy = false;
            ResetRecordingControls();
        }
    }

    /// <summary>
    /// Wraps the parameters into a RecognitionConfiguration and hands recognition to the session
    /// manager. retrySameConfiguration is true for GPU runs, as set in RecognizeWaveAsync.
    /// </summary>
    private Task<RecognitionWorkerResult> TranscribeInWorkerAsync(
        SpeechRecognitionEngine engine,
        string modelPath,
        string audioPath,
        string languageCode,
        string customDictionaryPrompt,
        ComputeBackend backend,
        int gpuDeviceIndex,
        CancellationToken cancellationToken,
        bool retrySameConfiguration = true,
        bool translateToEnglish = false)
    {
        var configuration = new RecognitionConfiguration(
            engine,
            modelPath,
            languageCode,
            customDictionaryPrompt,
            backend,
            gpuDeviceIndex,
            translateToEnglish);
        return _gpuSessions.TranscribeAsync(
            configuration,
            audioPath,
            cancellationToken,
            retrySameConfiguration);
    }

    /// <summary>
    /// Only Whisper models with Russian or English get the custom dictionary prompt, and other
    /// combinations get an empty string. The result depends on the current _modelManager, so
    /// callers set it to the intended model first.
    /// </summary>
    private string BuildModelPrompt(string languageCode)
    {
        if (_modelManager.Descriptor.Engine != SpeechRecognitionEngine.Whisper ||
            languageCode is not ("ru" or "en"))
        {
            return string.Empty;
        }
        return _customDictionaryService.BuildRecognitionPrompt(languageCode, _modelManager.ModelPath);
    }

    /// <summary>
    /// Tells the session manager the operation ended and passes the ready mode. In always-ready
    /// mode, preparation then starts again so the next dictation finds a loaded model.
    /// </summary>
    private void ApplyGpuSessionRetentionPolicy()
    {
        _gpuSessions.FinishOperation(GetModelReadyMode());
        if (!_isClosing && GetModelReadyMode() == ModelReadyMode.AlwaysReady)
            BeginReusableGpuRecognitionPreparation();
    }

    private static ModelReadyMode GetModelReadyMode()
    {
        return ((App)Application.Current).SettingsService.Current.ModelReadyMode;
    }

    /// <summary>
    /// A line break is added only when the editor already has non-blank text. Text is trimmed, and
    /// the caret moves to the end so the new line is visible and focused.
    /// </summary>
    private void AppendTranscript(string text)
    {
        if (!string.IsNullOrWhiteSpace(TranscriptTextBox.Text))
            TranscriptTextBox.AppendText(Environment.NewLine);

        TranscriptTextBox.AppendText(text.Trim());
        TranscriptTextBox.CaretIndex = TranscriptTextBox.Text.Length;
        TranscriptTextBox.ScrollToEnd();
        TranscriptTextBox.Focus();
    }

    /// <summary>
    /// Decides where recognized text ends up and returns the status text. Without external
    /// insertion, without UI Automation or without a captured target, the text goes to the editor.
    /// Otherwise it is inserted into the target window and, with history on, recorded there. The
    /// last result is always kept for the repeat buttons.
    /// </summary>
    private async Task<string> RouteRecognizedTextAsync(
        string text,
        string languageCode,
        string hardwareStatusText,
        CancellationToken cancellationToken,
        bool translatedToEnglish = false)
    {
        _lastDictationText = text;
        LastResultButton.Visibility = Visibility.Visible;
        var settings = ((App)Application.Current).SettingsService.Current;
        if (!settings.InsertRecognizedTextIntoPreviousWindow)
        {
            AppendTranscript(text);
            ShowEditor();
            return L(translatedToEnglish ? "Перевод добавлен" : "Расшифровка добавлена");
        }

        if (_externalDictationService == null)
        {
            AppendTranscript(text);
            ShowEditor();
            return L(translatedToEnglish ? "Перевод сохранён — отслеживание внешних окон недоступно" : "Расшифровка сохранена — отслеживание внешних окон недоступно");
        }

        if (_dictationTarget == null)
        {
            AppendTranscript(text);
            ShowEditor();
            return L(translatedToEnglish ? "Перевод сохранён — перед записью не было выбрано внешнее окно" : "Расшифровка сохранена — перед записью не было выбрано внешнее окно");
        }

        var target = _dictationTarget;
        var result = await _externalDictationService.InsertTextAsync(target, text, cancellationToken);
        var historySaved = false;
        if (settings.KeepDictationHistory)
        {
            // The window title is left empty when it equals the application name, ignoring case.
            // The hardware name has the status prefix stripped, and the insertion error is kept
            // only on failure.
            var entry = new DictationHistoryEntry
            {
                CreatedAt = DateTimeOffset.Now,
                ApplicationName = target.ApplicationName,
                WindowTitle = string.Equals(
                    target.WindowName,
                    target.ApplicationName,
                    StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : target.WindowName,
                Text = text.Trim(),
                Inserted = result.Success,
                ErrorMessage = result.Success ? string.Empty : result.ErrorMessage,
                LanguageCode = languageCode,
                TranslatedToEnglish = translatedToEnglish,
                ModelName = _modelManager.Descriptor.DisplayName,
                HardwareName = NormalizeHistoryHardwareName(hardwareStatusText)
            };
            try
            {
                // The entry is saved through the service before the in-memory list changes, so a
                // failed save leaves the list unchanged.
                _dictationHistoryService.Add(entry);
                _historyEntries.Insert(0, entry);
                // The newest entry goes first and the oldest are dropped from the end. Example:
                // 300 entries plus one makes 301, and the last one is removed.
                while (_historyEntries.Count > 300)
                    _historyEntries.RemoveAt(_historyEntries.Count - 1);
                UpdateHistorySummary();
                historySaved = true;
            }
            catch (Exception exception)
            {
                AppLogger.WriteRecognitionError(exception);
            }
        }
        // A failed insertion whose history entry was saved keeps the text in the journal. Only
        // when both fail is it appended to the editor, so the text always stays somewhere visible.
        if (!result.Success && !historySaved)
        {
            AppendTranscript(text);
            ShowEditor();
        }

        var prefix = result.Success
            ? L(LocalizationService.IsEnglish
                ? $"Text sent to “{target.WindowName}” · last result is available"
                : $"Текст передан в «{target.WindowName}» · доступен последний результат")
            : translatedToEnglish
                ? LocalizationService.Get("TranslationInsertionFailed", L(result.ErrorMessage))
                : L(LocalizationService.IsEnglish
                    ? $"Transcript saved — insertion failed: {L(result.ErrorMessage)}"
                    : $"Расшифровка сохранена — вставка не выполнена: {result.ErrorMessage}");
        // With history on but not saved, a suffix warns that the journal entry is missing.
        return settings.KeepDictationHistory && !historySaved
            ? prefix + L(" · журнал сохранить не удалось")
            : prefix;
    }

    /// <summary>
    /// Returns every recording-related flag and control to idle. It is called after each operation
    /// and when stopping finds nothing to process. The record button is enabled only if the current
    /// model is ready.
    /// </summary>
    private void ResetRecordingControls()
    {
        _pushToTalkRecordingActive = false;
        _isRecording = false;
        _trayIconService?.SetRecordingState(isRecording: false);
        _recordingTimer.Stop();
        _recordingStopwatch.Reset();
        RecordingTimerText.Text = "00:00";
        RecordingTimerText.Visibility = Visibility.Collapsed;
        RecordButtonText.Text = L(TranslateTaskRadioButton.IsChecked == true
            ? "Начать перевод"
            : "Начать запись");
        // The XAML's dynamic reference is restored, so the idle button follows later theme changes.
        RecordButton.SetResourceReference(BackgroundProperty, "AccentBrush");
        CancelRecognitionButton.Visibility = Visibility.Collapsed;
        RecordButton.IsEnabled = _modelManager.IsModelReady;
        ClearButton.IsEnabled = true;
        CopyButton.IsEnabled = true;
        LanguageComboBox.IsEnabled = true;
        TranscribeTaskRadioButton.IsEnabled = true;
        TranslateTaskRadioButton.IsEnabled = true;
        DownloadModelButton.IsEnabled = true;
    }

    /// <summary>
    /// Appends the last recognized text to the editor again, whatever the original destination was.
    /// </summary>
    private void LastResultButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastDictationText))
            return;

        AppendTranscript(_lastDictationText);
        ShowEditor();
    }

    /// <summary>
    /// Captures the window that is the target now, not the one from the original dictation. With no
    /// target, or without external insertion support, it falls back to appending into the editor.
    /// The insertion is not cancellable.
    /// </summary>
    private async void RetryLastInsertion_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _isRecording || string.IsNullOrWhiteSpace(_lastDictationText))
            return;

        var target = _externalDictationService?.CaptureTarget();
        if (target is null)
        {
            LastResultButton_Click(sender, e);
            return;
        }

        try
        {
            var result = await _externalDictationService!.InsertTextAsync(
                target,
                _lastDictationText,
                CancellationToken.None);
            SetStatus(
                result.Success
                    ? L("Последний текст передан в выбранное окно")
                    : L(result.ErrorMessage),
                result.Success ? "Готово" : "Ошибка",
                result.Success ? ReadyStatusBrush : ErrorStatusBrush);
        }
        catch (Exception exception)
        {
            SetStatus(GetFriendlyError(exception), "Ошибка", ErrorStatusBrush);
        }
    }

    /// <summary>
    /// Clipboard access can throw when another process holds it; the error is shown in the status
    /// line only.
    /// </summary>
    private void CopyLastResult_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastDictationText))
            return;
        try { Clipboard.SetText(_lastDictationText); }
        catch (Exception exception)
        {
            SetStatus(GetFriendlyError(exception), "Ошибка", ErrorStatusBrush);
        }
    }

    /// <summary>
    /// Both cancellations are requested. The operation token and the linked source are then both
    /// cancelled, so whichever stage is awaiting sees it.
    /// </summary>
    private void CancelRecognitionButton_Click(object sender, RoutedEventArgs e)
    {
        _dictationOperation.Cancel();
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Nothing is copied from a blank editor; a status message is shown instead.
    /// </summary>
    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TranscriptTextBox.Text))
        {
            SetStatus("Пока нечего копировать", "Готово", ReadyStatusBrush);
            return;
        }

        try
        {
            Clipboard.SetText(TranscriptTextBox.Text);
            SetStatus("Текст скопирован в буфер обмена", "Скопировано", ReadyStatusBrush);
        }
        catch (Exception exception)
        {
            // Clipboard is an external, intermittently-locked resource: another
            // process can hold it for milliseconds and make SetText throw while
            // the transcript itself is perfectly intact.
            SetStatus("Буфер обмена временно недоступен", "Ошибка", ErrorStatusBrush);
            ThemedMessageBox.Show(GetFriendlyError(exception), "VoiceType",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // In history mode the button clears the journal. It asks first with No as the default,
        // clears the service before the list so a failure keeps the list intact, and shows an
        // error without changing state.
        if (_showingHistory)
        {
            if (_historyEntries.Count == 0)
            {
                SetStatus("Журнал уже пуст", "Готово", ReadyStatusBrush);
                return;
            }

            var result = ThemedMessageBox.Show(this,
                L("Удалить всю историю диктовок? Это действие нельзя отменить."),
                L("Очистка журнала"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                _dictationHistoryService.Clear();
                _historyEntries.Clear();
                UpdateHistorySummary();
                SetStatus("Журнал очищен", "Готово", ReadyStatusBrush);
            }
            catch (Exception exception)
            {
                ThemedMessageBox.Show(GetFriendlyError(exception), L("Очистка журнала"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // In editor mode the editor is cleared without confirmation.
        TranscriptTextBox.Clear();
        TranscriptTextBox.Focus();
        SetStatus("Поле очищено", "Готово", ReadyStatusBrush);
    }

    /// <summary>
    /// Saves the preference at once. Turning history off also switches to the editor view, and
    /// turning it on switches to history.
    /// </summary>
    private void KeepHistoryCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var keepHistory = KeepHistoryCheckBox.IsChecked == true;
        var settingsService = ((App)Application.Current).SettingsService;
        settingsService.Current.KeepDictationHistory = keepHistory;
        settingsService.Save(settingsService.Current);
        HistoryModeRadioButton.IsEnabled = keepHistory;
        if (keepHistory)
        {
            HistoryModeRadioButton.IsChecked = true;
            SetStatus("Журнал диктовок включён", "Готово", ReadyStatusBrush);
        }
        else
        {
            EditorModeRadioButton.IsChecked = true;
            SetStatus("Журнал диктовок выключен", "Готово", ReadyStatusBrush);
        }
    }

    private void ViewModeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        // WPF can raise IsChecked during InitializeComponent before the XAML
        // panels and footers exist; the Loaded handler makes the first real pass.
        if (EditorPanel == null || HistoryPanel == null)
            return;
        ApplyContentViewMode();
    }

    /// <summary>
    /// History is shown only when its radio is checked and history is enabled. The copy button
    /// hides and the clear button relabels to match.
    /// </summary>
    private void ApplyContentViewMode()
    {
        _showingHistory = HistoryModeRadioButton.IsChecked == true &&
                           KeepHistoryCheckBox.IsChecked == true;
        EditorPanel.Visibility = _showingHistory ? Visibility.Collapsed : Visibility.Visible;
        EditorFooterPanel.Visibility = _showingHistory ? Visibility.Collapsed : Visibility.Visible;
        HistoryPanel.Visibility = _showingHistory ? Visibility.Visible : Visibility.Collapsed;
        HistoryFooterPanel.Visibility = _showingHistory ? Visibility.Visible : Visibility.Collapsed;
        CopyButton.Visibility = _showingHistory ? Visibility.Collapsed : Visibility.Visible;
        ClearButton.Content = L(_showingHistory ? "Очистить журнал" : "Очистить");
        UpdateHistorySummary();
    }

    /// <summary>
    /// Setting IsChecked raises Checked only when the state changes. The explicit call also covers
    /// the case where the editor radio was already checked.
    /// </summary>
    private void ShowEditor()
    {
        EditorModeRadioButton.IsChecked = true;
        ApplyContentViewMode();
    }

    /// <summary>
    /// Replaces the list contents with what the history service returns.
    /// </summary>
    private void LoadHistoryEntries()
    {
        _historyEntries.Clear();
        foreach (var entry in _dictationHistoryService.GetEntries())
            _historyEntries.Add(entry);
        UpdateHistorySummary();
    }

    /// <summary>
    /// The null check skips calls made before the XAML elements exist. Russian uses its plural
    /// forms, and other interface languages use a localized count string.
    /// </summary>
    private void UpdateHistorySummary()
    {
        if (HistoryEmptyPanel == null || HistoryCountText == null)
            return;

        HistoryEmptyPanel.Visibility = _historyEntries.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        var interfaceLanguage = LocalizationService.CurrentLanguageCode;
        HistoryCountText.Text = interfaceLanguage is "ru" or "en"
            ? LocalizationService.IsEnglish
                ? $"{_historyEntries.Count} {(_historyEntries.Count == 1 ? "entry" : "entries")}"
                : $"{_historyEntries.Count} {GetHistoryEntryForm(_historyEntries.Count)}"
            : LocalizationService.Get("HistoryEntryCount", _historyEntries.Count);
    }

    private void HistoryCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row button's DataContext is its history entry. Any other sender is ignored.
        if (sender is not FrameworkElement element ||
            element.DataContext is not DictationHistoryEntry entry)
        {
            return;
        }

        try
        {
            Clipboard.SetText(entry.Text);
            SetStatus("Текст из журнала скопирован", "Скопировано", ReadyStatusBrush);
        }
        catch (Exception exception)
        {
            SetStatus("Буфер обмена временно недоступен", "Ошибка", ErrorStatusBrush);
            ThemedMessageBox.Show(GetFriendlyError(exception), "VoiceType",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void HistoryOpenInEditorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not DictationHistoryEntry entry)
        {
            return;
        }

        ShowEditor();
        AppendTranscript(entry.Text);
        SetStatus("Текст из журнала добавлен в редактор", "Готово",
            ReadyStatusBrush);
    }

    private void HistoryDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not DictationHistoryEntry entry)
        {
            return;
        }

        try
        {
            // Deleted from the service before the list, so a failing delete leaves the row visible
            // and reports the error.
            _dictationHistoryService.Delete(entry.Id);
            _historyEntries.Remove(entry);
            UpdateHistorySummary();
            SetStatus("Запись удалена из журнала", "Готово", ReadyStatusBrush);
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(GetFriendlyError(exception), L("Журнал диктовок"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Strips a leading Russian or English status prefix, ignoring case. Example: "Recognition:
    /// CPU" becomes "CPU"; text without a prefix is only trimmed.
    /// </summary>
    private static string NormalizeHistoryHardwareName(string value)
    {
        var text = value.Trim();
        foreach (var prefix in new[] { "Распознавание:", "Recognition:" })
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return text[prefix.Length..].Trim();
        }

        return text;
    }

    /// <summary>
    /// Chooses the Russian plural form. 11 to 14 in the last two digits always take the many form,
    /// otherwise the last digit decides. Examples: 21 gives the singular form, 23 the few form, 112
    /// the many form.
    /// </summary>
    private static string GetHistoryEntryForm(int number)
    {
        var mod100 = number % 100;
        if (mod100 is >= 11 and <= 14)
            return "записей";

        return (number % 10) switch
        {
            1 => "запись",
            2 or 3 or 4 => "записи",
            _ => "записей"
        };
    }

    /// <summary>
    /// Snapshots push-to-talk and ready mode before the dialog, so the effects apply only on OK.
    /// Dictation counts as changed when push-to-talk was toggled, or when it stays on with a chord
    /// that differs ignoring case. A ready-mode change re-applies GPU retention, and a restart is
    /// offered last.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var previousReadyMode = GetModelReadyMode();
        var settingsService = ((App)Application.Current).SettingsService;
        var previousGlobalDictationEnabled = settingsService.Current.PushToTalkEnabled;
        var previousChord = settingsService.Current.PushToTalkChord;
        var settingsWindow = new SettingsWindow
        {
            Owner = this
        };
        WindowPositioningService.CenterOnOwnerMonitor(settingsWindow, this);
        if (settingsWindow.ShowDialog() != true)
            return;

        ApplyProofreadingProvider();
        ScheduleProofreading();
        var settings = settingsService.Current;
        ApplyLayoutCorrectionSettings(
            previousGlobalDictationEnabled != settings.PushToTalkEnabled ||
            (settings.PushToTalkEnabled &&
             !StringComparer.OrdinalIgnoreCase.Equals(previousChord, settings.PushToTalkChord)));

        if (previousReadyMode != GetModelReadyMode())
            ApplyGpuSessionRetentionPolicy();

        if (!settingsWindow.RestartRequired)
            return;

        if (ThemedMessageBox.Show(L(LocalizationService.IsEnglish
                    ? "Some changes take effect after restarting VoiceType. Restart now?"
                    : "Некоторые изменения применяются после перезапуска VoiceType. Перезапустить программу сейчас?"),
                L("Применение настроек"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            RestartApplication();
        }
    }

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Toggle();
    }

    private void ThemeService_Changed(object? sender, EventArgs e) => UpdateThemeToggleButton();

    /// <summary>
    /// The sun icon shows in dark theme and the moon in light theme; the tooltip names the theme a
    /// click switches to and is also set as the accessible name.
    /// </summary>
    private void UpdateThemeToggleButton()
    {
        var isDark = ThemeService.Current == ThemePreference.Dark;
        ThemeSunIcon.Visibility = isDark ? Visibility.Visible : Visibility.Collapsed;
        ThemeMoonIcon.Visibility = isDark ? Visibility.Collapsed : Visibility.Visible;
        var tooltip = LocalizationService.Get(isDark ? "ThemeSwitchToLight" : "ThemeSwitchToDark");
        ThemeToggleButton.ToolTip = tooltip;
        AutomationProperties.SetName(ThemeToggleButton, tooltip);
        MinimizeButton.ToolTip = L(LocalizationService.IsEnglish
            ? "Minimize to the system tray"
            : "Свернуть в системный трей");
        CloseButton.ToolTip = L(LocalizationService.IsEnglish ? "Close VoiceType" : "Закрыть VoiceType");
    }

    private void AboutArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var aboutWindow = new AboutWindow
        {
            Owner = this
        };
        aboutWindow.ShowDialog();
    }

    /// <summary>
    /// Without a known process path nothing happens. Otherwise the App is flagged to restart, then
    /// the application shuts down.
    /// </summary>
    private static void RestartApplication()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
            return;

        ((App)Application.Current).RestartRequested = true;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The placeholder shows only when the text is completely empty; whitespace hides it.
    /// </summary>
    private void TranscriptTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PlaceholderText.Visibility = string.IsNullOrEmpty(TranscriptTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateTextStatistics();
        ScheduleProofreading();
    }


    /// <summary>
    /// Restarting the timer pushes the proofreading check 450 ms past the most recent call.
    /// </summary>
    private void ScheduleProofreading()
    {
        if (_proofreadingTimer == null)
            return;

        _proofreadingTimer.Stop();
        _proofreadingTimer.Start();
    }


    /// <summary>
    /// Always disposes the current hook first. A new hook is created only when push-to-talk or the
    /// layout shortcut is on, with a null chord when only the shortcut is needed. On failure the
    /// partial hook is disposed and the warning is optional.
    /// </summary>
    private void ConfigureGlobalPushToTalk(bool showErrors)
    {
        _globalPushToTalkService?.Dispose();
        _globalPushToTalkService = null;
        var settings = ((App)Application.Current).SettingsService.Current;
        if (!settings.PushToTalkEnabled && !settings.UseLayoutCorrectionShortcut)
            return;

        try
        {
            _globalPushToTalkService = new GlobalPushToTalkService(
                settings.PushToTalkEnabled ? settings.PushToTalkChord : null,
                settings.UseLayoutCorrectionShortcut);
            _globalPushToTalkService.Pressed += GlobalPushToTalk_Pressed;
            _globalPushToTalkService.Released += GlobalPushToTalk_Released;
            _globalPushToTalkService.LayoutCorrectionRequested += LayoutCorrection_Requested;
        }
        catch (Exception exception)
        {
            _globalPushToTalkService?.Dispose();
            _globalPushToTalkService = null;
            if (showErrors)
            {
                ThemedMessageBox.Show(L(LocalizationService.IsEnglish
                        ? $"Global dictation with {settings.PushToTalkChord} could not be enabled.\n\n" +
                          GetFriendlyError(exception)
                        : $"Не удалось включить глобальную диктовку {settings.PushToTalkChord}.\n\n" +
                          GetFriendlyError(exception)), "VoiceType",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Marshals to the UI thread, then starts recording when idle. The active flag copies
    /// _isRecording, so a failed or refused start leaves it false.
    /// </summary>
    private void GlobalPushToTalk_Pressed(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => GlobalPushToTalk_Pressed(sender, e));
            return;
        }
        if (_isClosing || _isBusy || _isRecording)
            return;

        StartRecording();
        _pushToTalkRecordingActive = _isRecording;
    }

    /// <summary>
    /// Release stops only a hotkey-started recording and clears the flag before awaiting, so a
    /// repeated release during processing does nothing.
    /// </summary>
    private async void GlobalPushToTalk_Released(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => GlobalPushToTalk_Released(sender, e));
            return;
        }
        if (!_pushToTalkRecordingActive)
            return;

        _pushToTalkRecordingActive = false;
        if (_isRecording && !_isBusy)
            await StopAndTranscribeAsync();
    }

    /// <summary>
    /// Recomputes spelling and punctuation findings and updates the button. Spelling comes from WPF
    /// for the Windows provider and from the local checker once its dictionaries are ready;
    /// otherwise it counts as zero. Punctuation is always checked locally.
    /// </summary>
    private void UpdateProofreadingStatus()
    {
        if (TranscriptTextBox == null || ProofreadingButton == null)
            return;

        var language = GetOutputLanguageCode();
        var settings = ((App)Application.Current).SettingsService.Current;
        // With the combined provider and a language other than Russian or English, no spelling
        // dictionary applies and only punctuation is reported.
        var systemProofreadingUnavailable = settings.SpellCheckProvider == SpellCheckProvider.LocalAndWindows &&
                                            language is not ("ru" or "en");
        // A blank editor resets all findings and shows the idle state without running any checks.
        if (string.IsNullOrWhiteSpace(TranscriptTextBox.Text))
        {
            _spellingErrorCount = 0;
            _misspelledWords = Array.Empty<string>();
            _spellingErrorRanges = Array.Empty<SpellingErrorRange>();
            _spellingErrorAdorner?.SetErrors(_spellingErrorRanges);
            _punctuationIssues = Array.Empty<string>();
            ProofreadingButton.Content = systemProofreadingUnavailable
                ? L(LocalizationService.IsEnglish ? "✓ Punctuation only" : "✓ Только пунктуация")
                : L("✓ Проверка включена");
            ProofreadingButton.ToolTip = systemProofreadingUnavailable
                ? L(LocalizationService.IsEnglish
                    ? "No local spelling dictionary for this language; only punctuation is checked."
                    : "Для этого языка нет локального орфографического словаря; проверяется только пунктуация.")
                : GetProofreadingIdleDescription();
            ProofreadingButton.SetResourceReference(Button.BackgroundProperty, "ProofreadingIdleBrush");
            return;
        }

        if (settings.SpellCheckProvider == SpellCheckProvider.Windows)
        {
            _misspelledWords = Array.Empty<string>();
            _spellingErrorRanges = Array.Empty<SpellingErrorRange>();
            _spellingErrorAdorner?.SetErrors(_spellingErrorRanges);
            _spellingErrorCount = CountSystemSpellingErrors();
        }
        else if (_localSpellChecker.IsReadyFor(language))
        {
            // Each range is one occurrence. Words are deduplicated ignoring case and sorted for
            // the tooltip list, and the count is the number of ranges.
            _spellingErrorRanges = _localSpellChecker.FindMisspelledRanges(TranscriptTextBox.Text, language);
            _misspelledWords = _spellingErrorRanges
                .Select(error => error.Word)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(word => word, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _spellingErrorCount = _spellingErrorRanges.Count;
            _spellingErrorAdorner?.SetErrors(_spellingErrorRanges);
        }
        else
        {
            _misspelledWords = Array.Empty<string>();
            _spellingErrorRanges = Array.Empty<SpellingErrorRange>();
            _spellingErrorAdorner?.SetErrors(_spellingErrorRanges);
            _spellingErrorCount = 0;
        }
        _punctuationIssues = PunctuationChecker.FindIssues(TranscriptTextBox.Text);

        // The total drives the button. Example: 3 spelling ranges and 2 punctuation issues give 5.
        var issueCount = _spellingErrorCount + _punctuationIssues.Count;
        if (issueCount == 0)
        {
            ProofreadingButton.Content = systemProofreadingUnavailable
                ? L(LocalizationService.IsEnglish ? "✓ Punctuation only" : "✓ Только пунктуация")
                : L("✓ Ошибок не найдено");
            ProofreadingButton.ToolTip = settings.SpellCheckProvider == SpellCheckProvider.Windows
                ? L("Словарь Windows и локальная проверка пунктуации не нашли замечаний")
                : systemProofreadingUnavailable
                    ? L(LocalizationService.IsEnglish
                        ? "No local spelling dictionary for this language; no punctuation issues found."
                        : "Для этого языка нет локального орфографического словаря; замечаний по пунктуации нет.")
                    : L("Локальные словари и проверка пунктуации не нашли замечаний");
            ProofreadingButton.SetResourceReference(Button.BackgroundProperty, "SuccessSurfaceBrush");
            return;
        }

        var interfaceLanguage = LocalizationService.CurrentLanguageCode;
        ProofreadingButton.Content = interfaceLanguage is "ru" or "en"
            ? LocalizationService.IsEnglish
                ? $"Proofreading: {issueCount} issue{(issueCount == 1 ? string.Empty : "s")}"
                : $"Проверка: {issueCount} {GetIssueForm(issueCount)}"
            : LocalizationService.Get("ProofreadingIssueCount", issueCount);
        ProofreadingButton.ToolTip = BuildProofreadingSummary();
        ProofreadingButton.SetResourceReference(Button.BackgroundProperty, "WarningSurfaceBrush");
    }

    private string GetProofreadingIdleDescription()
    {
        if (((App)Application.Current).SettingsService.Current.SpellCheckProvider !=
            SpellCheckProvider.Windows)
        {
            return L("Орфография и пунктуация проверяются локально");
        }

        return L("Орфография проверяется словарём Windows, пунктуация — локально");
    }

    /// <summary>
    /// Walks WPF's spelling errors from the start of the text and counts each one. Advancing by at
    /// least one character guarantees progress even if an error reports length zero. Example: an
    /// error at 10 of length 4 resumes the search at 14.
    /// </summary>
    private int CountSystemSpellingErrors()
    {
        var count = 0;
        var position = 0;
        var length = TranscriptTextBox.Text.Length;
        while (position < length)
        {
            var error = TranscriptTextBox.GetNextSpellingErrorCharacterIndex(
                position, LogicalDirection.Forward);
            if (error < 0)
                break;
            count++;
            var errorLength = TranscriptTextBox.GetSpellingErrorLength(error);
            position = error + Math.Max(errorLength, 1);
        }
        return count;
    }

    /// <summary>
    /// Lists at most ten misspelled words, each with the checker's suggestions after an arrow. With
    /// the Windows provider no word list exists, so a hint about the context menu is shown instead.
    /// Punctuation issues follow.
    /// </summary>
    private string BuildProofreadingSummary()
    {
        var builder = new StringBuilder();
        if (_spellingErrorCount > 0)
        {
            builder.AppendLine(L(LocalizationService.IsEnglish
                ? $"Spelling: {_spellingErrorCount}."
                : $"Орфография: {_spellingErrorCount}."));
            if (_misspelledWords.Count > 0)
            {
                foreach (var word in _misspelledWords.Take(10))
                {
                    var suggestions = _localSpellChecker.Suggest(word);
                    builder.Append("• ").Append(word);
                    if (suggestions.Count > 0)
                        builder.Append(" → ").Append(string.Join(", ", suggestions));
                    builder.AppendLine();
                }
            }
            else
            {
                // WPF proofing exposes error positions and replacement menus,
                // but not the list of misspelled words to the application.
                builder.AppendLine(L("Подчёркнутые слова можно исправить через правую кнопку мыши."));
            }
        }

        if (_punctuationIssues.Count > 0)
        {
            builder.AppendLine(L("Пунктуация:"));
            foreach (var issue in _punctuationIssues)
                builder.AppendLine("• " + L(issue));
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Refreshes the findings first, so the dialog matches the current text even if the debounce
    /// has not fired yet.
    /// </summary>
    private void ProofreadingButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateProofreadingStatus();
        string message;
        if (_spellingErrorCount > 0 || _punctuationIssues.Count > 0)
        {
            message = BuildProofreadingSummary();
        }
        else if (((App)Application.Current).SettingsService.Current.SpellCheckProvider ==
                     SpellCheckProvider.LocalAndWindows &&
                 GetOutputLanguageCode() is not ("ru" or "en"))
        {
            message = L(LocalizationService.IsEnglish
                ? "No punctuation issues found. Local spelling is available only for Russian and English."
                : "Замечаний по пунктуации нет. Локальная орфография доступна только для русского и английского.");
        }
        else
        {
            message = L("Орфографических и пунктуационных ошибок не найдено.");
        }
        ThemedMessageBox.Show(message, L("Проверка текста"),
            MessageBoxButton.OK,
            _spellingErrorCount == 0 && _punctuationIssues.Count == 0
                ? MessageBoxImage.Information
                : MessageBoxImage.Warning);
    }

    /// <summary>
    /// A word is any run of non-whitespace characters. Example: "Hello,  world!" counts 2 words and
    /// 14 characters.
    /// </summary>
    private void UpdateTextStatistics()
    {
        if (WordCountText == null || TranscriptTextBox == null)
            return;

        var text = TranscriptTextBox.Text;
        var wordCount = string.IsNullOrWhiteSpace(text)
            ? 0
            : Regex.Matches(text, @"\S+").Count;
        var interfaceLanguage = LocalizationService.CurrentLanguageCode;
        WordCountText.Text = interfaceLanguage is "ru" or "en"
            ? LocalizationService.IsEnglish
                ? $"{wordCount} word{(wordCount == 1 ? string.Empty : "s")} · {text.Length} character{(text.Length == 1 ? string.Empty : "s")}"
                : $"{wordCount} {GetWordForm(wordCount)} · {text.Length} знаков"
            : LocalizationService.Get("WordCharacterCount", wordCount, text.Length);
    }

    /// <summary>
    /// Same plural rule as GetHistoryEntryForm, applied to the Russian word for "word".
    /// </summary>
    private static string GetWordForm(int number)
    {
        var mod100 = number % 100;
        if (mod100 is >= 11 and <= 14)
            return "слов";

        return (number % 10) switch
        {
            1 => "слово",
            2 or 3 or 4 => "слова",
            _ => "слов"
        };
    }

    /// <summary>
    /// Same plural rule again, for the Russian word for an issue.
    /// </summary>
    private static string GetIssueForm(int number)
    {
        var mod100 = number % 100;
        if (mod100 is >= 11 and <= 14)
            return "замечаний";

        return (number % 10) switch
        {
            1 => "замечание",
            2 or 3 or 4 => "замечания",
            _ => "замечаний"
        };
    }

    /// <summary>
    /// The second argument is ignored. The hardware label changes only when new non-blank text is
    /// given, so otherwise the previous device name stays.
    /// </summary>
    private void SetStatus(string mainText, string _, Brush statusBrush,
        string? hardwareText = null)
    {
        MainStatusText.Text = L(mainText);
        if (!string.IsNullOrWhiteSpace(hardwareText))
        {
            HardwareStatusText.Text = L(hardwareText);
            HardwareStatusText.Visibility = Visibility.Visible;
        }
        StatusDot.Fill = statusBrush;
    }

    /// <summary>
    /// Shows the backend that the cached automatic choice or the session settings would use,
    /// reduced to CPU when that engine's GPU component is missing. The GPU name comes from a
    /// passive lookup that does not select a device.
    /// </summary>
    private void ShowCurrentHardware()
    {
        var startupBackend = _activeAutomaticChoice?.Backend ?? _sessionSettings.ComputeBackend;
        if (startupBackend != ComputeBackend.Cpu &&
            !GpuComponentDownloads.IsBackendReady(
                _modelManager.Descriptor.Engine, startupBackend))
        {
            startupBackend = ComputeBackend.Cpu;
        }
        if (startupBackend == ComputeBackend.Cpu)
        {
            HardwareStatusText.Text = L("Распознавание: " + HardwareInfoService.GetProcessorName());
        }
        else
        {
            var deviceName = GpuDeviceDetector.GetPassiveDisplayName(
                startupBackend, _sessionSettings.GetGpuDeviceIndex(startupBackend));
            HardwareStatusText.Text = L("Распознавание: " + deviceName);
        }
        HardwareStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// For GPU runs, the detected device name is preferred, and the runtime's active display name
    /// is used when the index is not found.
    /// </summary>
    private static string BuildHardwareStatusText(ComputeBackend backend, int gpuDeviceIndex)
    {
        if (backend == ComputeBackend.Cpu)
            return "Распознавание: " + HardwareInfoService.GetProcessorName();

        var device = GpuDeviceDetector.GetSelectedDevice(backend, gpuDeviceIndex);
        var deviceName = device?.Name ?? WhisperRuntimeConfigurator.GetActiveDisplayName();
        return "Распознавание: " + deviceName;
    }

    private static string BuildWorkerHardwareStatusText(RecognitionWorkerResult result)
    {
        var deviceName = string.IsNullOrWhiteSpace(result.GpuDeviceName)
            ? result.RuntimeName
            : result.GpuDeviceName;
        return "Распознавание: " + deviceName;
    }

    private void ResetModelPanel()
    {
        UpdateIncompleteDownloadText();
        ModelProgressBar.Value = 0;
        ModelProgressBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Chooses one of three texts, in this priority: unreachable relocated storage, a partial
    /// download that can resume, or the size of the model still needed. Example: a partial file of
    /// 5242880 bytes shows 5.0 MB.
    /// </summary>
    private void UpdateIncompleteDownloadText()
    {
        if (!string.IsNullOrWhiteSpace(_modelManager.UnavailableRelocatedStorage))
        {
            ModelTitleText.Text = L("Перенесённое хранилище моделей недоступно");
            ModelDescriptionText.Text = L(LocalizationService.IsEnglish
                ? "Expected location: " + _modelManager.UnavailableRelocatedStorage + ". Connect the drive; the models do not need to be downloaded again."
                : "Ожидаемый путь: " + _modelManager.UnavailableRelocatedStorage + ". Подключите диск — повторно скачивать модели не требуется.");
            DownloadModelButton.Content = L("Проверить снова");
            return;
        }

        var partialMegabytes = _modelManager.PartialDownloadSize / 1024.0 / 1024.0;
        if (partialMegabytes > 0)
        {
            ModelTitleText.Text = L("Загрузка модели не завершена");
            ModelDescriptionText.Text = L(LocalizationService.IsEnglish
                ? $"Downloaded {partialMegabytes:0.0} MB. The download will resume from this point."
                : $"Скачано {partialMegabytes:0.0} МБ. Продолжим с этого места.");
            DownloadModelButton.Content = L("Продолжить");
            return;
        }

        ModelTitleText.Text = L("Нужна локальная модель распознавания");
        ModelDescriptionText.Text = L(LocalizationService.IsEnglish
            ? $"{L(_modelManager.Descriptor.DisplayName)} ({L(_modelManager.Descriptor.ApproximateSize)}). Audio never leaves this computer."
            : $"{_modelManager.Descriptor.DisplayName} ({_modelManager.Descriptor.ApproximateSize}). Аудио никуда не отправляется.");
        DownloadModelButton.Content = LocalizationService.Get("ComponentDownloadsOpen");
    }

    /// <summary>
    /// Searches messages across the whole inner-exception chain for known native-library failures
    /// and maps each to a repair hint. Otherwise the innermost-first message is localized if a
    /// translation exists.
    /// </summary>
    private static string GetFriendlyError(Exception exception)
    {
        var messages = EnumerateExceptionMessages(exception).ToArray();
        if (messages.Any(message =>
                message.Contains("Native Library not found", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("libwhisper", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("whisper.dll", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("нативная библиотека Whisper", StringComparison.OrdinalIgnoreCase)))
        {
            return L(LocalizationService.IsEnglish
                ? "The local Whisper recognition library could not be loaded. Repair the VoiceType Data component or reinstall it without removing your settings and models."
                : "Не удалось загрузить локальную библиотеку распознавания Whisper. Восстановите компонент VoiceType Data или переустановите его — настройки и модели удалять не требуется.");
        }
        if (messages.Any(message =>
                message.Contains("NeMo-Speech", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Parakeet", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("nemo_speech", StringComparison.OrdinalIgnoreCase)))
        {
            return L(LocalizationService.IsEnglish
                ? "The local NVIDIA Parakeet runtime could not be loaded. Repair VoiceType Data or check the relocated component storage."
                : "Не удалось загрузить локальный runtime NVIDIA Parakeet. Восстановите VoiceType Data или проверьте перенесённое хранилище компонентов.");
        }
        if (messages.Any(message =>
                message.Contains("Silero VAD", StringComparison.OrdinalIgnoreCase)))
        {
            return L(LocalizationService.IsEnglish
                ? "The local speech-detection model Silero VAD is unavailable. Check the relocated component storage or repair VoiceType Data."
                : "Локальная модель определения речи Silero VAD недоступна. Проверьте перенесённое хранилище компонентов или восстановите VoiceType Data.");
        }

        var technicalMessage = exception.InnerException?.Message ?? exception.Message;
        var localized = LocalizationService.Translate(technicalMessage);
        if (!localized.Equals(technicalMessage, StringComparison.Ordinal))
            return localized;

        // An untranslated message is shown as is only when its script matches the interface:
        // Cyrillic text in Russian, or non-Cyrillic text in English. Any other combination gets a
        // generic message pointing to the log.
        var sourceIsCyrillic = ContainsCyrillic(technicalMessage);
        if ((LocalizationService.CurrentLanguageCode == "ru" && sourceIsCyrillic) ||
            (LocalizationService.CurrentLanguageCode == "en" && !sourceIsCyrillic))
        {
            return localized;
        }

        return L(LocalizationService.IsEnglish
            ? "Recognition could not be completed. See the local log for technical details."
            : "Распознавание не удалось завершить. Технические подробности сохранены в локальном журнале.");
    }

    /// <summary>
    /// Yields the outer message first, then each inner exception's message, skipping blank ones.
    /// </summary>
    private static IEnumerable<string> EnumerateExceptionMessages(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
                yield return current.Message;
        }
    }

    /// <summary>
    /// Checks the basic Cyrillic block, U+0400 to U+04FF.
    /// </summary>
    private static bool ContainsCyrillic(string value)
    {
        return value.Any(character => character is >= '\u0400' and <= '\u04FF');
    }

    /// <summary>
    /// Every user-facing literal passes through here, so the Russian source strings act as
    /// translation keys.
    /// </summary>
    private static string L(string text)
    {
        return LocalizationService.Translate(text);
    }

    public void ShowMaintenanceWarning(string message)
    {
        // Do not let a delayed warning overwrite an active recording or
        // recognition state.
        if (!_isClosing && !_isRecording && !_isBusy)
            SetStatus(message, "Внимание", ErrorStatusBrush);
    }

    /// <summary>
    /// Delete failures are swallowed, so cleanup cannot replace the real outcome of the operation.
    /// </summary>
    private static void TryDeleteTemporaryRecording(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Temporary files are disposable; recognition should not surface a secondary error.
        }
    }

    /// <summary>
    /// Keeps the maximize glyph and tooltip in step with the state, then turns a minimize into
    /// hiding to the tray. The tray service is created on first use. If that fails, the window is
    /// shown again in the taskbar so it never vanishes without a way back.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (MaximizeButton != null)
        {
            var maximized = WindowState == WindowState.Maximized;
            MaximizeButton.Content = maximized ? "❐" : "□";
            MaximizeButton.ToolTip = L(LocalizationService.IsEnglish
                ? maximized ? "Restore" : "Maximize"
                : maximized ? "Восстановить" : "Развернуть");
        }

        if (_isClosing || WindowState != WindowState.Minimized)
        {
            return;
        }

        try
        {
            _trayIconService ??= new TrayIconService(
                RestoreAndActivate,
                RequestExitFromTray,
                IsLayoutCorrectionEnabled,
                ToggleLayoutCorrectionFromTray);
            _trayIconService.SetRecordingState(_isRecording);
            _trayIconService.Show();
            ShowInTaskbar = false;
            Hide();
        }
        catch (Exception exception)
        {
            _trayIconService?.Hide();
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Normal;

            ThemedMessageBox.Show(L(LocalizationService.IsEnglish
                    ? "VoiceType could not be minimized to the system tray.\n\n" +
                      GetFriendlyError(exception)
                    : "Не удалось свернуть VoiceType в системный трей.\n\n" +
                      GetFriendlyError(exception)), "VoiceType", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        MinimizeToTray();
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal :
            WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public void MinimizeToTray()
    {
        // Keep window initialization failures or delayed callbacks from hiding
        // an unowned top-level surface with no taskbar entry, tray icon, or
        // usable close path.
        if (_isClosing || !IsVisible)
            return;

        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Re-posted to the dispatcher when called from another thread; the closing check runs first,
    /// so no restore is queued during shutdown.
    /// </summary>
    public void RestoreAndActivate()
    {
        if (_isClosing)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RestoreAndActivate);
            return;
        }

        _trayIconService?.Hide();
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        if (!Activate())
        {
            // After a shell command, the process may not hold foreground focus.
            // A brief topmost toggle allows WPF to complete activation.
            Topmost = true;
            Topmost = false;
            Activate();
        }
        Focus();
    }

    /// <summary>
    /// Close is posted rather than called, so it runs after the tray's own callback returns.
    /// </summary>
    private void RequestExitFromTray()
    {
        if (_isClosing)
            return;

        Dispatcher.BeginInvoke(Close, DispatcherPriority.Normal);
    }

    /// <summary>
    /// _isClosing is set first, so continuations and late callbacks see it. Operations are
    /// cancelled and hooks, timers, services and the recorder are released. The warmup monitor is
    /// released before the detector it was built on, on a background task so closing does not wait.
    /// A leftover temporary recording is deleted.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _isClosing = true;
        _operationCancellation?.Cancel();
        _dictationOperation.Cancel();
        SharedDictionaryStore.Changed -= SharedDictionaries_Changed;
        _ = _gpuSessions.DisposeAsync();
        _recordingTimer.Stop();
        _proofreadingTimer.Stop();
        _spellingErrorAdorner?.Dispose();
        _spellingErrorAdorner = null;
        _externalDictationService?.Dispose();
        _externalDictationService = null;
        _globalPushToTalkService?.Dispose();
        _globalPushToTalkService = null;
        _audioRecorder?.Dispose();
        var monitor = _speechWarmupMonitor;
        _speechWarmupMonitor = null;
        _ = Task.Run(async () =>
        {
            if (monitor != null)
                await monitor.DisposeAsync();
            _speechActivityDetector.Dispose();
        });
        _trayIconService?.Dispose();
        _trayIconService = null;
        _windowEdgeSnapService.Dispose();
        if (!string.IsNullOrWhiteSpace(_recordingPath))
            TryDeleteTemporaryRecording(_recordingPath);
    }
}
