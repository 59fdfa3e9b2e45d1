/*
 * Drives the main window: it forwards button, key, drag and scroll events to the shared AppHost
 * and its view model, and keeps only window-side state here, such as timers, the media player and
 * the drop overlay. Login takes two steps: the phone number is normalized and checked, an OTP is
 * requested, and the code step then shows a 60-second resend countdown until verification passes
 * the result to the host's sign-in. History handlers call HistoryViewModel and add debounced
 * search, copying, saving to a file, cached audio playback and cache cleanup after deletes.
 * Changes to View in the view model reset the login form and stop audio whenever the history view
 * is left.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.ViewModels;
using Microsoft.Win32;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ZalvaRo.Windows.Views;
using Native = ZalvaRo.Windows.Native.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every service call and all view-model access go through this host; the window owns none of
    /// these services itself.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Each one-second tick calls TickResend, which counts _resendLeft down and re-enables the
    /// resend button when the count reaches zero.
    /// </summary>
    private readonly DispatcherTimer _resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _resendLeft;
    /// <summary>
    /// Re-entry guard for OnVerify, which Enter, the button and the five-digit auto-check can all
    /// trigger while one request is still awaiting.
    /// </summary>
    private bool _verifying;
    /// <summary>
    /// The normalized number the OTP was sent to. Resend and verify use this value, not whatever
    /// PhoneBox holds now.
    /// </summary>
    private string _loginPhone = "";
    private DispatcherTimer? _slideTimer;
    /// <summary>
    /// Set by mouse enter and cleared on leave; OnSlideTick skips rotation while it is true.
    /// </summary>
    private bool _annHover;
    /// <summary>
    /// True from the start of a fade-out until its fade-in finishes; ShowSlide ignores requests
    /// during that time.
    /// </summary>
    private bool _sliding;
    /// <summary>
    /// Polls _lastDragOver and hides the drop overlay once DragOver events stop arriving, which
    /// covers drags that end without a DragLeave.
    /// </summary>
    private DispatcherTimer? _dragWatch;
    private DateTime _lastDragOver;

    public MainWindow(AppHost host)
    {
        _host = host;
        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the host's view
        // model.
        DataContext = host.Vm;
        _resendTimer.Tick += (_, _) => TickResend();
        // The subscription lasts as long as the window; OnVmChanged reacts only to SlideInterval
        // and View.
        host.Vm.PropertyChanged += OnVmChanged;
        StartSlideTimer();
    }

    /// <summary>
    /// The HWND first exists here, and both the DWM corner call and ApplyWindowFrame need it.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var round = 2;                     // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND
        // The final argument is the byte size of the int passed by reference.
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        ThemeManager.ApplyWindowFrame(hwnd);

        // ارتفاع پنجره نباید از فضای کار صفحه بیشتر باشد؛ در صفحه کوچک
        // پنجره به‌جای نوار وظیفه پایین می‌افتد.
        var work = SystemParameters.WorkArea;
        // Keeps an 8-pixel margin. For example, a 1040-pixel work area with a designed height of
        // 1100 gives Height 1032.
        if (Height > work.Height - 8) Height = work.Height - 8;
        if (Width > work.Width - 8) Width = work.Width - 8;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The timer is restarted only when the interval really changed, since StartSlideTimer also
        // resets the count in progress.
        if (e.PropertyName == nameof(MainViewModel.SlideInterval)
            && _slideTimer != null && _slideTimer.Interval != _host.Vm.SlideInterval)
            StartSlideTimer();
        if (e.PropertyName == nameof(MainViewModel.View))
        {
            // The form is reset every time the login view appears, so a code step left over from
            // an earlier attempt is not shown.
            if (_host.Vm.View == AppView.Login) ResetLogin();
            // Any view other than history stops playback and closes a pending delete confirmation.
            if (_host.Vm.View != AppView.History)
            {
                StopAudio();
                History.CancelConfirm();
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => _host.HideMain();

    /// <summary>
    /// Closing the window by other means (system menu, Alt+F4) is turned into hiding unless the
    /// host is quitting, so this same window instance is reused later.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_host.IsQuitting)
        {
            e.Cancel = true;
            _host.HideMain();
        }
        base.OnClosing(e);
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnOpenSettings(object sender, RoutedEventArgs e) => _host.Vm.View = AppView.Settings;

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // If a hotkey capture is in progress, it is cancelled before leaving; that re-registers
        // the saved hotkey, which OnChangeHotkey had unregistered.
        CancelHotkeyCapture();
        _host.Vm.View = AppView.Home;
    }

    private void OnOpenHistory(object sender, RoutedEventArgs e) => _host.ShowHistory();

    // ── ورود ────────────────────────────────────────────────────────────────

    public void ResetLogin()
    {
        // PhoneBox text is kept so the user can correct it; only the code box is cleared.
        PhoneStep.Visibility = Visibility.Visible;
        CodeStep.Visibility = Visibility.Collapsed;
        PhoneError.Visibility = Visibility.Collapsed;
        CodeBox.Text = "";
        // Input priority runs after pending data-binding, render and loaded work, so PhoneBox is
        // already visible when it takes focus.
        Dispatcher.BeginInvoke(() => PhoneBox.Focus(), DispatcherPriority.Input);
    }

    private void OnPhoneKeyDown(object sender, KeyEventArgs e)
    {
        // Enter does not reach a disabled button, so a request already in flight is checked here.
        if (e.Key == Key.Enter && SendCodeButton.IsEnabled) OnSendCode(sender, e);
    }

    /// <summary>
    /// Before the length check, a leading +98 or 98 is replaced by 0, and a bare 9 gets a 0 in
    /// front. For example, +989121234567, 989121234567 and 9121234567 all become 09121234567, which
    /// passes the check for 11 characters starting with 09.
    /// </summary>
    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        var phone = Fa.NormalizeDigits(PhoneBox.Text);
        // شماره به‌شکل‌های ۹XXXXXXXXX (کپی از واتس‌اپ) و ۰۹۳۵…
        if (phone.StartsWith("+98")) phone = "0" + phone[3..];
        else if (phone.StartsWith("98") && phone.Length == 12) phone = "0" + phone[2..];
        else if (phone.StartsWith('9') && phone.Length == 10) phone = "0" + phone;

        if (phone.Length != 11 || !phone.StartsWith("09"))
        {
            ShowError(PhoneError, "شماره موبایل را کامل وارد کن؛ مثل ۰۹۱۲۱۲۳۴۵۶۷");
            return;
        }

        // The button stays disabled while the request runs, and OnPhoneKeyDown checks IsEnabled,
        // so neither a click nor Enter can send a second request.
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = "در حال ارسال…";
        var result = await _host.Api.RequestOtpAsync(phone);
        // The button is restored before the result is read, so both the failure path and the
        // success path leave it usable.
        SendCodeButton.IsEnabled = true;
        SendCodeButton.Content = "دریافت کد ورود";

        if (!result.Ok)
        {
            ShowError(PhoneError, result.Error!.Message);
            return;
        }

        // The number is stored only after the server accepted the request, which is the number
        // resend and verify will use.
        _loginPhone = phone;
        PhoneError.Visibility = Visibility.Collapsed;
        PhoneStep.Visibility = Visibility.Collapsed;
        CodeStep.Visibility = Visibility.Visible;
        CodeError.Visibility = Visibility.Collapsed;
        CodeSentText.Text = $"کد ورود به {Fa.Phone(phone)} پیامک شد.";
        CodeBox.Text = "";
        CodeBox.Focus();
        StartResendCountdown();
    }

    private void StartResendCountdown()
    {
        // TickResend runs right away so the full 60 seconds shows without waiting for the first
        // tick.
        _resendLeft = 60;
        TickResend();
        _resendTimer.Start();
    }

    private void TickResend()
    {
        // Trace: at the start it shows 60 and leaves 59; the 59th tick shows 1 and leaves 0; the
        // 60th tick stops the timer and enables the button, about 60 seconds after the start.
        if (_resendLeft <= 0)
        {
            _resendTimer.Stop();
            ResendButton.IsEnabled = true;
            ResendButton.Content = "ارسال دوباره کد";
        }
        else
        {
            ResendButton.IsEnabled = false;
            ResendButton.Content = $"ارسال دوباره تا {Fa.Clock(TimeSpan.FromSeconds(_resendLeft))}";
            _resendLeft--;
        }
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once to block repeated clicks. On success, the new countdown
        // keeps it disabled; on failure, it is re-enabled below.
        ResendButton.IsEnabled = false;
        var result = await _host.Api.RequestOtpAsync(_loginPhone);
        if (result.Ok)
        {
            CodeError.Visibility = Visibility.Collapsed;
            StartResendCountdown();
        }
        else
        {
            ShowError(CodeError, result.Error!.Message);
            ResendButton.IsEnabled = true;
        }
    }

    private void OnChangePhone(object sender, RoutedEventArgs e)
    {
        // The countdown is stopped so it no longer updates the resend button of a step that is
        // being hidden.
        _resendTimer.Stop();
        ResetLogin();
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnVerify(sender, e);
    }

    /// <summary>
    /// The auto-check fires only at exactly five normalized digits, while OnVerify itself accepts
    /// four or more, so Enter or the button can still submit a four-digit code.
    /// </summary>
    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // وقتی ۵ رقم کد کامل شد، خودش تأیید کن.
        if (Fa.NormalizeDigits(CodeBox.Text).Length == 5) OnVerify(sender, e);
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (_verifying) return;
        var code = Fa.NormalizeDigits(CodeBox.Text);
        if (code.Length < 4)
        {
            ShowError(CodeError, "کد پیامک\u200Cشده را وارد کن.");
            return;
        }

        _verifying = true;
        VerifyButton.IsEnabled = false;
        VerifyButton.Content = "در حال ورود…";
        // The machine name is sent along with the stored phone and the entered code.
        var result = await _host.Api.VerifyAsync(_loginPhone, code, Environment.MachineName);
        VerifyButton.IsEnabled = true;
        VerifyButton.Content = "ورود";
        // Cleared before the result is read, so another attempt is possible after a failure.
        _verifying = false;

        if (!result.Ok)
        {
            ShowError(CodeError, result.Error!.Message);
            // The whole code is selected so typing replaces it; once five digits are typed again,
            // the auto-check sends them.
            CodeBox.SelectAll();
            return;
        }

        // The countdown stops, and the returned value is passed to the host, which completes the
        // sign-in.
        _resendTimer.Stop();
        await _host.SignInAsync(result.Value!);
    }

    private static void ShowError(System.Windows.Controls.TextBlock target, string message)
    {
        target.Text = message;
        target.Visibility = Visibility.Visible;
    }

    // ── تمرین ───────────────────────────────────────────────────────────────

    private void OnKhatamClick(object sender, RoutedEventArgs e)
    {
        // The callback inserts the text at TryBox's caret and adds a space only when the preceding
        // character is not whitespace. Trace: text "hello", caret 5, new text "world" → "hello
        // world", caret 5+1+5 = 11. At caret 0, no space is added.
        _host.Dictation.ToggleManual(text =>
        {
            // متن دیکته به خودِ کادر تمرین می‌آید، نه به همان پنجرهٔ فعال.
            var caret = TryBox.CaretIndex;
            var lead = caret > 0 && !char.IsWhiteSpace(TryBox.Text[caret - 1]) ? " " : "";
            TryBox.Text = TryBox.Text.Insert(caret, lead + text);
            TryBox.CaretIndex = caret + lead.Length + text.Length;
        });
    }

    /// <summary>باز کردن کیف پول اعتبار در مرورگر، با نشست همین کاربر.</summary>
    private void OnOpenWallet(object sender, RoutedEventArgs e) => _host.OpenWallet();

    private void OnModeClick(object sender, RoutedEventArgs e)
    {
        // Only clicks whose element carries a ModeOption as its DataContext do anything; other
        // senders are ignored.
        if (sender is FrameworkElement { DataContext: ModeOption mode }) _host.SetMode(mode.Key);
    }

    private void OnLanguagePicked(string code) => _host.SetLanguage(code);

    private void OnClearTry(object sender, RoutedEventArgs e)
    {
        TryBox.Clear();
        TryBox.Focus();
    }

    private void OnAnnouncementLink(object sender, RoutedEventArgs e) => _host.OpenAnnouncementLink();

    // اسلایدر اطلاعیه: با مکث موس روی آن، یا وقتی پنجره پنهان یا کوچک است، نمی‌چرخد.
    private void StartSlideTimer()
    {
        // The timer is created once at Background priority. The handler is removed before it is
        // added, so repeated calls never attach it twice, and the interval is reread from the view
        // model each time.
        _slideTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
        _slideTimer.Tick -= OnSlideTick;
        _slideTimer.Tick += OnSlideTick;
        _slideTimer.Interval = _host.Vm.SlideInterval;
        _slideTimer.Start();
    }

    private void OnSlideTick(object? sender, EventArgs e)
    {
        // A tick is skipped while the mouse is over the announcement, the window is hidden or
        // minimized, the home view is not shown, or there is only one slide.
        if (_annHover || !IsVisible || WindowState == WindowState.Minimized
            || !_host.Vm.IsHomeView || !_host.Vm.HasManySlides) return;
        ShowSlide(_host.Vm.NextSlide());
    }

    private void OnAnnouncementHover(object sender, MouseEventArgs e)
    {
        // One handler serves both MouseEnter and MouseLeave. On leave, Stop then Start makes a
        // full interval pass before the next slide.
        _annHover = ReferenceEquals(e.RoutedEvent, MouseEnterEvent);
        if (!_annHover) _slideTimer?.Stop();
        if (!_annHover) _slideTimer?.Start();  // موس رفت؛ شمارش از نو شروع شود
    }

    private void OnAnnouncementDot(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AnnouncementSlide slide }) ShowSlide(slide);
    }

    private void ShowSlide(AnnouncementSlide? next)
    {
        // Requests are ignored for null, during an animation, or for the slide already shown.
        if (next == null || _sliding || ReferenceEquals(next, _host.Vm.CurrentSlide)) return;
        // When the system turns client-area animation off, the slide is swapped without any
        // transition.
        if (!SystemParameters.ClientAreaAnimation)
        {
            _host.Vm.CurrentSlide = next;
            return;
        }
        _sliding = true;
        // AnnContent's RenderTransform must be a TranslateTransform; the cast throws otherwise.
        var shift = (TranslateTransform)AnnContent.RenderTransform;
        var close = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var fade = TimeSpan.FromMilliseconds(180);
        // Phase one fades the opacity from its current value to 0 over 180 ms while the content
        // moves up to -6. Phase two, on completion, swaps the slide, fades from 0 to 1 and moves
        // from 8 to 0 over 280 ms. _sliding is cleared only when the fade-in ends.
        var fadeOut = new DoubleAnimation(0, fade) { EasingFunction = close };
        fadeOut.Completed += (_, _) =>
        {
            _host.Vm.CurrentSlide = next;                 // متن عوض می‌شود، پنل توی خودش کوچک/بزرگ می‌شود
            var open = TimeSpan.FromMilliseconds(280);
            var fadeIn = new DoubleAnimation(0, 1, open);
            fadeIn.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            fadeIn.Completed += (_, _) => _sliding = false;
            AnnContent.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, open) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        };
        AnnContent.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, fade) { EasingFunction = close });
        // The rotation count is restarted, so a slide picked with a dot also stays up for a full
        // interval.
        _slideTimer?.Stop();
        _slideTimer?.Start();
    }

    // ── به‌روزرسانی ─────────────────────────────────────────────────────────

    private void OnUpdate(object sender, RoutedEventArgs e) => _ = _host.InstallUpdateAsync();

    // ── انتقال فایل صوتی ────────────────────────────────────────────────────

    private void OnPickFile(object sender, RoutedEventArgs e) => _host.PickFiles(this);

    /// <summary>
    /// Returns an empty array when there is no file-drop data or the data is not a string array.
    /// </summary>
    private static string[] DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files ? files : [];

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // The overlay and the Copy effect appear only if at least one dragged file passes
        // AudioFiles.IsSupported; otherwise Effects is None and the overlay is hidden.
        var supported = DroppedFiles(e).Any(AudioFiles.IsSupported);
        e.Effects = supported ? DragDropEffects.Copy : DragDropEffects.None;
        if (supported) ShowDropOverlay(); else HideDropOverlay();
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // پنجره برای خودش هم رویداد DragLeave می‌سازد؛ فقط وقتی موس واقعاً بیرون می‌رود بردار.
        var p = e.GetPosition(this);
        // A position on or past any edge counts as outside; any other position is one of the
        // window's own DragLeave events.
        if (p.X <= 0 || p.Y <= 0 || p.X >= ActualWidth || p.Y >= ActualHeight) HideDropOverlay();
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        HideDropOverlay();
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Handled is set even when the list is empty, and OpenFiles runs only for a non-empty
        // list.
        var files = DroppedFiles(e);
        e.Handled = true;
        // فایل‌ها بعد از پایان کشیدن و رها کردن باز می‌شوند.
        if (files.Length > 0) Dispatcher.BeginInvoke(() => _host.OpenFiles(files));
    }

    // نقاب «همین‌جا رها کن» فقط تا وقتی رویداد DragOver زنده است نشان داده می‌شود؛
    // DragLeave وقتی موس اصلاً وارد پنجره نمی‌شود راه نمی‌افتد.
    private void ShowDropOverlay()
    {
        // Every DragOver refreshes the timestamp, even when the overlay is already up. The watch
        // timer checks every 250 ms and hides the overlay after more than 600 ms without a
        // DragOver.
        _lastDragOver = DateTime.UtcNow;
        if (DropOverlay.Visibility == Visibility.Visible) return;
        DropOverlay.Visibility = Visibility.Visible;
        _dragWatch ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => { if (DateTime.UtcNow - _lastDragOver > TimeSpan.FromMilliseconds(600)) HideDropOverlay(); }, Dispatcher);
        _dragWatch.Start();
    }

    private void HideDropOverlay()
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // Stopping the watch here means it runs only while the overlay is visible; ShowDropOverlay
        // starts it again.
        _dragWatch?.Stop();
    }

    // ── تاریخچه متن ─────────────────────────────────────────────────────────

    private HistoryViewModel History => _host.Vm.History;

    private async void OnHistoryRefresh(object sender, RoutedEventArgs e) => await History.LoadAsync();

    private async void OnHistoryScroll(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // More items load when the bottom is within 80 pixels and HasMore is true; ExtentHeight >
        // 0 skips an empty list. Example: extent 2000, viewport 500, offset 1420 gives 1920 ≥
        // 1920, which triggers.
        if (e.ExtentHeight > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 80 && History.HasMore)
            await History.LoadMoreAsync();
    }

    private void OnVersionClick(object sender, RoutedEventArgs e)
    {
        // The clicked version becomes the one shown for the selected history item; nothing happens
        // without a selection.
        if (sender is FrameworkElement { DataContext: TextVersion version }
            && History.Selected is { } item)
            item.Version = version;
    }

    private void OnHistoryEdit(object sender, RoutedEventArgs e)
    {
        History.StartEdit();
        // Focus is deferred until StartEdit's binding changes have been processed, then the caret
        // is placed after the last character.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            HistoryEditBox.Focus();
            HistoryEditBox.CaretIndex = HistoryEditBox.Text.Length;
        });
    }

    // ── تنظیمات نوشتار ──────────────────────────────────────────────────────

    private WritingViewModel Writing => _host.Vm.Writing;

    private void OnSettingsTab(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tab }) _host.Vm.SettingsTab = tab;
    }

    /// <summary>
    /// The string overload below shows an error overlay only when the result is non-null.
    /// </summary>
    private async void OnGlossarySave(object sender, RoutedEventArgs e) => ShowError(await Writing.SaveGlossaryAsync());

    // افزودن برنامه: پیشنهاد از برنامه‌های اخیر و پنجره‌های باز.
    private void OnAppModeAdd(object sender, RoutedEventArgs e) =>
        Writing.StartAdd(_host.Foreground.RecentProcesses.Concat(
            Process.GetProcesses().Where(p =>
            {
                // Reading MainWindowHandle can throw for processes that have exited or cannot be
                // accessed, and those are skipped. Recent processes come first, followed by every
                // windowed process; duplicates are not removed here.
                try { return p.MainWindowHandle != 0; } catch { return false; }
            }).Select(p => p.ProcessName)));

    private void OnAppModeCancel(object sender, RoutedEventArgs e) => Writing.CancelAdd();

    private void OnAppModeConfirm(object sender, RoutedEventArgs e) => Writing.ConfirmAdd();

    private void OnAppCandidate(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AppCandidate candidate }) Writing.SelectCandidate(candidate);
    }

    private void OnAppRuleMode(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ModeOption option }) Writing.SelectRuleMode(option);
    }

    private void OnAppModeRemove(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AppModeRow row }) Writing.Remove(row);
    }

    // ── جست‌وجو و ویرایش در تاریخچه ─────────────────────────────────────

    // تایپ جستجو با مکث کوتاه تا میانه کلمه جستجو رها نشود.
    private DispatcherTimer? _searchTimer;

    private void OnHistorySearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Debounce: each keystroke stops and restarts the 350 ms timer, so the search runs once,
        // 350 ms after the last keystroke. The tick stops the timer itself so it does not repeat.
        _searchTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(350), DispatcherPriority.Background,
            async (_, _) => { _searchTimer!.Stop(); await History.ApplySearchAsync(); }, Dispatcher);
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void OnHistorySearchKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The pending debounce is cancelled so the search does not run a second time after
            // Enter.
            _searchTimer?.Stop();
            await History.ApplySearchAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && History.SearchText.Length > 0)
        {
            _searchTimer?.Stop();
            await History.ClearSearchAsync();
            e.Handled = true;
        }
    }

    private async void OnHistorySearchClear(object sender, RoutedEventArgs e)
    {
        _searchTimer?.Stop();
        await History.ClearSearchAsync();
        HistorySearch.Focus();
    }

    private void OnHistoryLanguagePicked(string code) => History.SelectLanguage(code);

    private void OnHistoryEditCancel(object sender, RoutedEventArgs e) => History.CancelEdit();

    private async void OnHistoryEditSave(object sender, RoutedEventArgs e)
        => ShowError(await History.SaveEditAsync(false));

    private async void OnHistoryEditRevert(object sender, RoutedEventArgs e)
        => ShowError(await History.SaveEditAsync(true));

    private void OnHistoryEditKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            History.CancelEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OnHistoryEditSave(sender, e);
            e.Handled = true;
        }
    }

    private async void OnHistoryConvert(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // A Tag string takes precedence over the Key of a TextModeInfo DataContext; if neither is
        // present, nothing happens.
        var key = (element.Tag as string) ?? (element.DataContext as TextModeInfo)?.Key;
        if (key == null) return;
        ShowError(await History.ConvertAsync(key));
    }

    private void ShowError(string? error)
    {
        if (error != null) _host.Overlay.ShowMessage(OverlayTone.Error, "انجام نشد", error);
    }

    private async void OnHistoryCopy(object sender, RoutedEventArgs e)
    {
        var text = History.Selected?.Version.Text;
        // The label changes only when there was text and the clipboard call reported success; it
        // returns after 1.6 seconds.
        if (!string.IsNullOrEmpty(text) && await TextInserter.SetClipboardTextAsync(text))
        {
            HistoryCopyText.Text = "کپی شد";
            await Task.Delay(1600);
            HistoryCopyText.Text = "کپی متن";
        }
    }

    private void OnHistorySave(object sender, RoutedEventArgs e)
    {
        if (History.Selected is not { } item) return;
        var d = new SaveFileDialog
        {
            Title = "ذخیره متن",
            FileName = $"voicetype-{Fa.Tehran(item.Item.CreatedAt):yyyyMMdd-HHmm}.txt",
            Filter = "فایل متنی|*.txt",
        };
        if (d.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(d.FileName, item.Version.Text, new System.Text.UTF8Encoding(true));
            _host.Overlay.ShowDone("ذخیره شد", Path.GetFileName(d.FileName), TimeSpan.FromSeconds(1.6));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.Overlay.ShowMessage(OverlayTone.Error, "فایل ذخیره نشد", ex.Message);
        }
    }

    /// <summary>
    /// One player is reused for all playback, and _playing is the item whose IsPlaying flag is
    /// currently set.
    /// </summary>
    private MediaPlayer? _player;
    private HistoryItemVm? _playing;

    private async void OnHistoryPlay(object sender, RoutedEventArgs e)
    {
        if (History.Selected is not { } item) return;
        // Clicking the item that is already playing acts as a stop toggle.
        if (item.IsPlaying)
        {
            StopAudio();
            return;
        }
        StopAudio();
        // Audio is downloaded only when the cache file is missing; later plays read the cached
        // file.
        var path = AudioCachePath(item.Id);
        if (!File.Exists(path))
        {
            item.IsAudioLoading = true;
            var r = await _host.Api.DownloadAudioAsync(item.Id, path);
            item.IsAudioLoading = false;
            if (!r.Ok)
            {
                // An unauthorized response signs the user out (argument false) before the warning
                // is shown.
                if (r.Error!.Kind == ApiErrorKind.Unauthorized) await _host.SignOutAsync(false);
                _host.Overlay.ShowMessage(OverlayTone.Warning, "صدا پخش نشد", r.Error.Message);
                return;
            }
            // After the await, playback is dropped if the history view was left or other playback
            // began; the downloaded file stays in the cache.
            if (_host.Vm.View != AppView.History || _playing != null) return; // از صفحه رفت یا مورد تغییر کرد
        }

        // The player is created lazily once, and its handlers are attached once; both the end and
        // the failure of playback clear the state through StopAudio.
        if (_player == null)
        {
            _player = new MediaPlayer();
            _player.MediaEnded += (_, _) => StopAudio();
            _player.MediaFailed += (_, _) => { StopAudio(); _host.Overlay.ShowMessage(OverlayTone.Warning, "صدا پخش نشد", "فایل صوتی قابل پخش نبود."); };
        }
        _player.Open(new Uri(path));
        _player.Play();
        _playing = item;
        item.IsPlaying = true;
    }

    /// <summary>
    /// Can be called when nothing is playing; it then only clears _playing.
    /// </summary>
    private void StopAudio()
    {
        if (_player != null)
        {
            _player.Stop();
            _player.Close();
        }
        if (_playing != null) _playing.IsPlaying = false;
        _playing = null;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each item has one fixed file name.
    /// </summary>
    private static string AudioCachePath(Guid id) =>
        Path.Combine(Path.GetTempPath(), "VoiceType", "audio", $"{id:N}.mp3");

    private static void DeleteAudioCache(Guid id)
    {
        // IO and access errors on deletion are ignored; deleting a file that does not exist does
        // not throw.
        try { File.Delete(AudioCachePath(id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void OnHistoryDelete(object sender, RoutedEventArgs e)
    {
        if (History.Selected is not { } item) return;
        History.AskDelete(item);
        FocusConfirm();
    }

    private void OnHistoryDeleteAll(object sender, RoutedEventArgs e)
    {
        History.AskDeleteAll();
        FocusConfirm();
    }

    /// <summary>
    /// Keyboard focus is cleared at Input priority, after the confirmation state set just before
    /// has been processed.
    /// </summary>
    private void FocusConfirm() =>
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => Keyboard.ClearFocus());

    private async void OnConfirmDelete(object sender, RoutedEventArgs e)
    {
        // The ids are captured before ConfirmAsync, so the cache cleanup uses the set the user
        // confirmed regardless of what the call does to ConfirmTarget and Items.
        var target = History.ConfirmTarget;
        var ids = target != null
            ? new List<Guid> { target.Id }
            : History.Items.Select(i => i.Id).ToList();
        // Audio stops for a delete-all, or when the single target is the item playing.
        if (target == null || ReferenceEquals(target, _playing)) StopAudio();
        var error = await History.ConfirmAsync();
        if (error != null)
        {
            _host.Overlay.ShowMessage(OverlayTone.Error, "حذف نشد", error);
            return;
        }
        // Cache files are removed only after the server delete succeeded.
        foreach (var id in ids) DeleteAudioCache(id);
        _host.Overlay.ShowDone(target == null ? "همه متن\u200Cها حذف شد" : "متن حذف شد", null, TimeSpan.FromSeconds(1.6));
    }

    private void OnCancelConfirm(object sender, RoutedEventArgs e) => History.CancelConfirm();

    private void OnConfirmBackdrop(object sender, MouseButtonEventArgs e) => History.CancelConfirm();

    // ── کلید میانبر ─────────────────────────────────────────────────────────

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        // A second click while capturing cancels the capture.
        if (_host.Vm.HotkeyCapturing)
        {
            CancelHotkeyCapture();
            return;
        }
        _host.Hotkeys.Unregister(); // وگرنه ترکیبی که الان دارد فعال است، گیرنده را خودش نمی‌بیند.
        _host.Vm.HotkeyError = null;
        _host.Vm.HotkeyCapturing = true;
        HotkeyButton.Focus();
    }

    private void CancelHotkeyCapture()
    {
        // Does nothing when no capture is active; otherwise it re-registers the saved hotkey from
        // the view model.
        if (!_host.Vm.HotkeyCapturing) return;
        _host.Vm.HotkeyCapturing = false;
        _host.ApplyHotkey(_host.Vm.Hotkey);
    }

    private void OnHotkeyCaptureKey(object sender, KeyEventArgs e)
    {
        if (!_host.Vm.HotkeyCapturing) return;
        e.Handled = true;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            CancelHotkeyCapture();
            return;
        }
        // فقط کلید کنار تعدیل زده شده؛ صبر تا زدن خود کلید.
        if (key is Key.LWin or Key.RWin
            or >= Key.LeftShift and <= Key.RightAlt or Key.ImeProcessed or Key.DeadCharProcessed)
            return;

        // Modifiers are read from the current keyboard state. Ctrl+Alt+K, for example, gives
        // Control|Alt with K's virtual-key code.
        var mods = HotkeyModifiers.None;
        var keys = Keyboard.Modifiers;
        if (keys.HasFlag(ModifierKeys.Control)) mods |= HotkeyModifiers.Control;
        if (keys.HasFlag(ModifierKeys.Alt)) mods |= HotkeyModifiers.Alt;
        if (keys.HasFlag(ModifierKeys.Shift)) mods |= HotkeyModifiers.Shift;
        if (keys.HasFlag(ModifierKeys.Windows)) mods |= HotkeyModifiers.Win;

        var gesture = new HotkeyGesture(mods, KeyInterop.VirtualKeyFromKey(key));
        var problem = gesture.Validate();
        if (problem != null)
        {
            _host.Vm.HotkeyError = problem;
            return; // هنوز در حالت ضبط می‌ماند تا ترکیب درست زده شود.
        }

        // Capture ends before registration. If registration fails, an error is set and the saved
        // hotkey is registered again.
        _host.Vm.HotkeyCapturing = false;
        if (!_host.ApplyHotkey(gesture))
        {
            // این ترکیب قبلاً به هر دلیل گرفته شده است.
            _host.Vm.HotkeyError = $"{gesture.Display} را برنامه دیگری گرفته است؛ ترکیب دیگری انتخاب کن.";
            _host.ApplyHotkey(_host.Vm.Hotkey); // قبلی را دوباره بگیر
        }
    }

    private void OnMicClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MicOption option }) _host.SetMicrophone(option);
    }

    private void OnOpenSite(object sender, RoutedEventArgs e) => _host.OpenSite("app");

    private void OnContact(object sender, RoutedEventArgs e) => _host.ShowContact();

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // The default answer is No, and the text is laid out right-to-left.
        var choice = System.Windows.MessageBox.Show(this,
            "از حساب ویس\u200Cتایپ در این رایانه خارج می\u200Cشوی. ادامه می\u200Cدهی؟",
            "خروج از حساب", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        // Sign-out runs only after Yes, with argument true.
        if (choice == MessageBoxResult.Yes) await _host.SignOutAsync(true);
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateButton.Content = "در حال بررسی…";
        // The button is re-enabled whatever the result; when an update exists, the home view is
        // shown.
        var has = await _host.CheckUpdateAsync();
        CheckUpdateButton.IsEnabled = true;
        CheckUpdateButton.Content = has ? "نسخه تازه آماده است" : "نسخه شما به\u200Cروز است";
        if (has) _host.Vm.View = AppView.Home;
    }
}
