/*
 * Runs one dictation from trigger to inserted text. Hotkey, tray and in-app button calls feed a
 * press trigger that decides when to start or stop. Start opens the microphone and switches the
 * shared view model to Recording, and StopAsync screens the clip before SendAsync uploads it. The
 * view model's Phase is the state every entry point checks; it moves from Idle to Recording to
 * Busy and back to Idle through Finish or one of the early exits. The target window and optional
 * text sink are fixed at Start and carried to the upload, and a retryable failure keeps the clip
 * so Retry can resend it to the same place.
 */
using System.Windows;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.ViewModels;
using ZalvaRo.Windows.Views;

namespace ZalvaRo.Windows.Services;
using Native = ZalvaRo.Windows.Native.Native;
using TriggerAction = ZalvaRo.Windows.Core.TriggerAction;

/// <summary>
/// One dictation at a time. Owns the recorder, the trigger state and the overlay choreography; the
/// window and tray are bystanders. Captures the target window when the hotkey fires, because by the
/// time the transcript returns the user may have clicked somewhere else and the text still belongs
/// to the window they spoke to.
/// </summary>
public sealed class DictationController
{
    /// <summary>
    /// Tick stops the recording once the recorder's elapsed time reaches this limit. Because the
    /// check runs every 100 ms, a clip ends within about one tick after the limit.
    /// </summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(118);
    /// <summary>
    /// Clips shorter than this are dropped in StopAsync with a hint to hold the key and are never
    /// uploaded; for example, a 400 ms tap ends there.
    /// </summary>
    private static readonly TimeSpan MinDuration = TimeSpan.FromMilliseconds(600);

    private readonly Recorder _recorder = new();
    private readonly PressTrigger _trigger = new();
    private readonly AppHost _host;
    /// <summary>
    /// Runs Tick ten times a second on the UI thread while recording, to refresh the overlay timer
    /// and enforce MaxDuration.
    /// </summary>
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Window the text is pasted into, fixed when recording starts; it is zero for manual dictation
    /// and when the tray found no earlier window.
    /// </summary>
    private nint _target;
    /// <summary>
    /// Badge of the current upload, kept so a hotkey press during Busy can show the same overlay
    /// again.
    /// </summary>
    private string _busyBadge = "";
    /// <summary>
    /// When set, the transcript is handed to this callback instead of being pasted.
    /// </summary>
    private Action<string>? _sink;
    /// <summary>
    /// Source of the running upload's token, so Escape and Shutdown can abort it; it is null
    /// outside SendAsync's await.
    /// </summary>
    private CancellationTokenSource? _upload;

    /// <summary>
    /// Clip, window and sink of the last retryable failure, read by Retry; each new retryable
    /// failure overwrites them.
    /// </summary>
    private Recording? _lastRecording;
    private nint _lastTarget;
    private Action<string>? _lastSink;

    public DictationController(AppHost host)
    {
        _host = host;
        _ticker.Tick += (_, _) => Tick();
        // Level reports are passed to the UI dispatcher. The IsRecording check drops any that
        // arrive after Stop or Cancel, so a late report cannot undo the zero level that
        // EndRecordingUi sets.
        _recorder.Level += db => _host.Dispatcher.BeginInvoke(() =>
        {
            if (!_recorder.IsRecording) return;
            _host.Overlay.PushLevel(db);
            _host.Vm.Level = db;
        });
    }

    private MainViewModel Vm => _host.Vm;
    private OverlayWindow Overlay => _host.Overlay;

    public DictationPhase Phase => Vm.Phase;

    // ------------------------------------------------------------------ hotkey

    public void OnHotkeyPressed()
    {
        // While an upload runs, the hotkey neither starts nor stops anything; it only brings the
        // busy overlay back with the saved badge.
        if (Phase == DictationPhase.Busy)
        {
            Overlay.ShowBusy(_busyBadge);
            return;
        }

        // Pressed decides from the press time whether this press begins or ends a dictation; any
        // other action it returns is ignored.
        switch (_trigger.Pressed(DateTimeOffset.UtcNow))
        {
            case TriggerAction.Start:
                Start(TextInserter.CaptureTarget(), null);
                break;
            case TriggerAction.Stop:
                _ = StopAsync();
                break;
        }
    }

    public void OnHotkeyReleased()
    {
        // A release can end the dictation by itself. If it does not and the trigger is latched,
        // the hint tells the user to press the hotkey again to finish.
        if (_trigger.Released(DateTimeOffset.UtcNow) == TriggerAction.Stop)
        {
            _ = StopAsync();
            return;
        }

        if (_trigger.IsLatched && Phase == DictationPhase.Recording)
            Overlay.SetHint($"حرف بزن؛ برای پایان دوباره {Vm.Hotkey.Display} را بزن");
    }

    public void OnEscape()
    {
        // A recording is discarded without upload. While Busy, cancelling the token makes
        // SendAsync take its OperationCanceledException path.
        if (Phase == DictationPhase.Recording) Cancel("ضبط لغو شد");
        else if (Phase == DictationPhase.Busy) _upload?.Cancel();
    }

    // ------------------------------------------------------------------ start / stop

    /// <summary>
    /// Click-to-record for text boxes inside the app. The result goes to <paramref name="sink"/>
    /// instead of being pasted, and the next click ends it.
    /// </summary>
    public void ToggleManual(Action<string> sink)
    {
        if (Phase == DictationPhase.Recording)
        {
            _ = StopAsync();
            return;
        }

        if (Phase == DictationPhase.Busy) return;
        // Latching happens only after Start succeeds, so a refused start leaves the trigger in the
        // reset state the guards set.
        if (Start(nint.Zero, sink)) _trigger.StartLatched();
    }

    /// <summary>
    /// Tray-menu entry: refocus the window the user was in, then start. Refocusing first is what
    /// makes the menu useful — otherwise there is nothing to paste into.
    /// </summary>
    public void ToggleFromMenu()
    {
        if (Phase == DictationPhase.Recording)
        {
            _ = StopAsync();
            return;
        }

        if (Phase == DictationPhase.Busy) return;

        // LastExternal skips this process's windows, so it still names the window in use before
        // the menu opened. Zero means there is none, and Start then records with no target.
        var target = _host.Foreground.LastExternal;
        if (target != nint.Zero) Native.SetForegroundWindow(target);
        if (Start(target, null)) _trigger.StartLatched();
    }

    private bool Start(nint target, Action<string>? sink)
    {
        // Each refusal resets the trigger, so a held or latched press does not leave it expecting
        // a stop for a recording that never began.
        if (!_host.IsSignedIn)
        {
            _trigger.Reset();
            _host.Sounds.Error();
            Overlay.ShowMessage(OverlayTone.Warning, "اول وارد ویس‌تایپ شو", "با شماره موبایل، در چند ثانیه",
                "ورود", () => _host.ShowMain(AppView.Login));
            return false;
        }

        // An exhausted wallet is caught before a second is recorded; the server re-checks at the end
        // because two clients may be racing.
        var wallet = Vm.Wallet;
        if (wallet is not null && wallet.Available <= 0)
        {
            _trigger.Reset();
            _host.Sounds.Error();
            Overlay.ShowMessage(OverlayTone.Warning, "اعتبارت تمام شده است", "برای ادامه، اعتبار را افزایش بده.",
                "افزایش اعتبار", _host.OpenWallet);
            return false;
        }

        try
        {
            // The recorder opens the chosen microphone. A RecorderException's message is shown as
            // is, with a button to the system microphone privacy page.
            _recorder.Start(_host.Settings.MicrophoneIndex);
        }
        catch (RecorderException ex)
        {
            _trigger.Reset();
            _host.Sounds.Error();
            Overlay.ShowMessage(OverlayTone.Warning, ex.Message, null, "تنظیمات میکروفون", OpenMicrophonePrivacy);
            return false;
        }

        // State changes only after the microphone opened, so any refusal above leaves the
        // controller Idle.
        _target = target;
        _sink = sink;
        _host.Sounds.Start();

        Vm.Phase = DictationPhase.Recording;
        // Escape is registered only while a dictation is recording or uploading, so the key is
        // left free at other times.
        _host.Hotkeys.SetEscapeEnabled(true);
        _host.UpdateTray();

        Overlay.ShowRecording(
            sink is null ? "حرف بزن؛ رها کنی، نوشته می‌شود" : "حرف بزن؛ برای پایان دوباره کلیک کن",
            Vm.SelectedModeBadge);
        _ticker.Start();
        return true;
    }

    private void Tick()
    {
        // Ticks that arrive once recording has ended are ignored.
        if (!_recorder.IsRecording) return;

        var elapsed = _recorder.Elapsed;
        Overlay.UpdateTimer(elapsed, MaxDuration);
        if (elapsed >= MaxDuration) _ = StopAsync();
    }

    private void Cancel(string message)
    {
        _ticker.Stop();
        // Cancel discards the clip and shows a 1.6 s note; unlike StopAsync, it uploads nothing.
        _recorder.Cancel();
        _trigger.Reset();
        EndRecordingUi();

        Vm.Phase = DictationPhase.Idle;
        _host.UpdateTray();
        Overlay.ShowMessage(OverlayTone.Info, message, null, null, null, TimeSpan.FromSeconds(1.6));
    }

    private void EndRecordingUi()
    {
        _host.Hotkeys.SetEscapeEnabled(false);
        Vm.Level = 0;
    }

    private async Task StopAsync()
    {
        // The release, the timer and a toggle can each ask to stop. Only the first finds the
        // recorder running, so later calls return here.
        if (!_recorder.IsRecording) return;

        _ticker.Stop();
        _trigger.Reset();

        // Stop returns the finished clip, whose duration, peak level and WAV data are used below.
        var recording = _recorder.Stop();
        _host.Sounds.Stop();
        EndRecordingUi();

        // Example: a 450 ms clip is below the 600 ms minimum and ends here with a three-second
        // hint and no upload.
        if (recording.Duration < MinDuration)
        {
            Vm.Phase = DictationPhase.Idle;
            _host.UpdateTray();
            Overlay.ShowMessage(OverlayTone.Info, "خیلی کوتاه بود", $"کلید {Vm.Hotkey.Display} را نگه دار و حرف بزن.",
                null, null, TimeSpan.FromSeconds(3));
            return;
        }

        // A silent recording is not sent: point at the microphone instead of returning no text.
        if (LevelMeter.IsSilent(recording.PeakDb))
        {
            Vm.Phase = DictationPhase.Idle;
            _host.UpdateTray();
            _host.Sounds.Error();
            Overlay.ShowMessage(OverlayTone.Warning, "صدایی شنیده نشد", "میکروفون قطع یا بی‌صداست.",
                "تنظیمات میکروفون", OpenMicrophonePrivacy);
            return;
        }

        // The fields are passed as values, and SendAsync hands the same values to HandleError, so
        // a retry resends to the window and sink chosen at Start.
        await SendAsync(recording, _target, _sink);
    }

    // ------------------------------------------------------------------ upload

    private async Task SendAsync(Recording recording, nint target, Action<string>? sink)
    {
        Vm.Phase = DictationPhase.Busy;
        _host.UpdateTray();
        // EndRecordingUi unregistered Escape; it is registered again so the upload can be aborted.
        _host.Hotkeys.SetEscapeEnabled(true); // Escape can abort the upload too

        var process = ForegroundTracker.ProcessName(target);
        // AppModes.Resolve picks the output mode and language from the per-app settings, the
        // target's process name and the user's choice. A zero target gives an empty process name.
        var output = AppModes.Resolve(_host.Settings.AppModes, process, Vm.Choice);
        _busyBadge = Vm.BadgeFor(output);
        Overlay.ShowBusy(_busyBadge);

        // The using disposes the token source when SendAsync returns. _upload is cleared in
        // finally right after the await, so Escape and Shutdown find null instead of a source
        // about to be disposed.
        using var cts = new CancellationTokenSource();
        _upload = cts;

        ApiResult<DictationResult> result;
        try
        {
            result = await _host.Api.DictateAsync(recording.Wav, _host.Settings.Tier, output.Mode, output.Language,
                commands: _host.Settings.SpokenCommands, ct: cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled upload plays no error sound; it returns to Idle and shows a brief note.
            Finish();
            Overlay.ShowMessage(OverlayTone.Info, "لغو شد", null, null, null, TimeSpan.FromSeconds(1.6));
            return;
        }
        finally
        {
            _upload = null;
        }

        // Every failure path calls Finish before its message so the phase is Idle again, which
        // Retry requires.
        if (!result.Ok)
        {
            Finish();
            HandleError(result.Error!, recording, target, sink);
            return;
        }

        var data = result.Value!;
        // The response may carry an updated wallet; without one, the shown balance is kept.
        if (data.Wallet is not null) Vm.Wallet = data.Wallet;

        var text = data.FinalText.Trim();
        Finish();

        // An empty or whitespace-only transcript shows a hint and is not reported as a new
        // transcription.
        if (text.Length == 0)
        {
            Overlay.ShowMessage(OverlayTone.Info, "متنی تشخیص داده نشد", "واضح‌تر و نزدیک‌تر به میکروفون بگو.");
            return;
        }

        _host.OnNewTranscription();

        // Say so when processing failed but the raw text was still returned.
        var note = data.OutputError is not null ? "تبدیل انجام نشد؛ متن اصلی نوشته شد." : null;

        // Manual dictation hands the text to the sink and does not go through TextInserter.
        if (sink is not null)
        {
            sink(text);
            Overlay.ShowDone("نوشته شد", note ?? Fa.Preview(text), TimeSpan.FromSeconds(1.8));
            return;
        }

        // A copy without a paste is shown for 4 s instead of 1.8 s; a failed copy points to the
        // history, which keeps the text.
        var outcome = await TextInserter.InsertAsync(text, target, _host.Settings.AutoPaste);
        if (outcome == InsertOutcome.Pasted)
            Overlay.ShowDone("نوشته شد", note ?? Fa.Preview(text), TimeSpan.FromSeconds(1.8));
        else if (outcome == InsertOutcome.NotCopied)
            Overlay.ShowMessage(OverlayTone.Warning, "کپی نشد؛ متن در تاریخچه هست", note ?? Fa.Preview(text));
        else
            Overlay.ShowDone("کپی شد؛ Ctrl+V بزن", note ?? Fa.Preview(text), TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// Returns to Idle and releases Escape; every exit from SendAsync after the upload began passes
    /// through here.
    /// </summary>
    private void Finish()
    {
        Vm.Phase = DictationPhase.Idle;
        _host.Hotkeys.SetEscapeEnabled(false);
        _host.UpdateTray();
    }

    /// <summary>
    /// Unauthorized signs the user out and offers login. Insufficient balance refreshes the
    /// account, since the server refused what the local wallet check allowed. Any other error
    /// offers a resend for 12 seconds when CanRetry is set; otherwise it is shown for 6 seconds.
    /// </summary>
    private void HandleError(ApiError error, Recording recording, nint target, Action<string>? sink)
    {
        _host.Sounds.Error();
        switch (error.Kind)
        {
            case ApiErrorKind.Unauthorized:
                _ = _host.SignOutAsync(false);
                Overlay.ShowMessage(OverlayTone.Warning, error.Message, null, "ورود", () => _host.ShowMain(AppView.Login));
                break;
            case ApiErrorKind.InsufficientBalance:
                _ = _host.RefreshMeAsync();
                Overlay.ShowMessage(OverlayTone.Warning, "اعتبارت کافی نیست", error.Message, "افزایش اعتبار",
                    _host.OpenWallet);
                break;
            default:
                if (error.CanRetry)
                {
                    _lastRecording = recording;
                    _lastTarget = target;
                    _lastSink = sink;
                    Overlay.ShowMessage(OverlayTone.Error, error.Message, null, "ارسال دوباره", Retry,
                        TimeSpan.FromSeconds(12));
                }
                else
                {
                    Overlay.ShowMessage(OverlayTone.Error, error.Message, null, null, null, TimeSpan.FromSeconds(6));
                }
                break;
        }
    }

    private void Retry()
    {
        // Clearing the stored clip before sending means a second click on the same message does
        // nothing. The phase check blocks a resend while another dictation is running.
        if (_lastRecording is not { } recording || Phase != DictationPhase.Idle) return;
        _lastRecording = null;
        _ = SendAsync(recording, _lastTarget, _lastSink);
    }

    /// <summary>
    /// Opens the Windows microphone privacy page through the shell; a launch failure is swallowed,
    /// leaving the overlay message as the only guidance.
    /// </summary>
    private static void OpenMicrophonePrivacy()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "ms-settings:privacy-microphone") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Stops the timer, aborts any upload and releases the recorder; a recording in progress is not
    /// sent.
    /// </summary>
    public void Shutdown()
    {
        _ticker.Stop();
        _upload?.Cancel();
        _recorder.Dispose();
    }
}
