/*
 * A topmost pill window that never takes focus and shows one of four states: recording with live
 * level bars and a timer, a busy spinner, done with a check badge, or a message with an optional
 * action button. Each Show method first resets the shared widgets through SetIcon, SetText,
 * SetMode and SetAction, then calls ShowOverlay. ShowOverlay plays the entrance only on the first
 * show and otherwise just re-centres the window. Done and message states hide themselves through
 * the shared _hideTimer, and every Show method stops that timer so an earlier countdown cannot
 * hide a newer state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;

namespace ZalvaRo.Windows.Views;
using Native = ZalvaRo.Windows.Native.Native;

/// <summary>
/// The recording pill overlay: a borderless, topmost window with no activate
/// style, centred above the task bar of the monitor under the cursor.
/// Live level bars, timer, a last-10-seconds warning, then done / error / info
/// states that auto-dismiss.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Number of bars, and also the length of the level history, with one sample per bar.
    /// </summary>
    private const int BarCount = 18;
    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    /// <summary>
    /// Rolling level history, oldest at index 0 and newest at BarCount - 1; PushLevel shifts it one
    /// slot left per sample.
    /// </summary>
    private readonly double[] _levels = new double[BarCount];
    private readonly Storyboard _pulse;
    private readonly Storyboard _spin;
    /// <summary>
    /// One auto-dismiss timer shared by all states; its tick calls HideOverlay, which stops it, so
    /// each HideAfter leads to at most one hide.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new();
    /// <summary>
    /// Callback stored by SetAction and run by OnAction.
    /// </summary>
    private Action? _action;
    /// <summary>
    /// Logical visibility, which can differ from the real window: it is set before Show() and
    /// cleared before the fade-out, so it is false while the pill is still fading.
    /// </summary>
    private bool _visible;

    public OverlayWindow()
    {
        InitializeComponent();

        var barBrush = new SolidColorBrush(Color.FromRgb(0xE9, 0xB0, 0x4A));
        // Frozen so all 18 bars can share this one brush.
        barBrush.Freeze();
        for (var i = 0; i < BarCount; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                Fill = barBrush,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Children are added in index order, so _levels[i] drives the i-th child of Bars.
            Bars.Children.Add(_bars[i]);
        }

        // Breathing pulse on the recording icon.
        _pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        // One animation per axis, so the icon shrinks evenly to 86% and back, a full cycle every
        // 1.3 s (650 ms each way with AutoReverse).
        foreach (var axis in new[] { "ScaleX", "ScaleY" })
        {
            var anim = new DoubleAnimation(1, 0.86, TimeSpan.FromMilliseconds(650))
            {
                EasingFunction = new SineEase(),
            };
            Storyboard.SetTarget(anim, RecIcon);
            // The path only resolves if RecIcon's RenderTransform in the XAML has ScaleX and
            // ScaleY properties.
            Storyboard.SetTargetProperty(anim, new PropertyPath($"RenderTransform.{axis}"));
            _pulse.Children.Add(anim);
        }

        // 0.9s spinner for the "working" state.
        _spin = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        var spinAnim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900));
        // Rotates the second child of BusyIcon, whose RenderTransform must expose an Angle
        // property.
        Storyboard.SetTarget(spinAnim, BusyIcon.Children[1]);
        Storyboard.SetTargetProperty(spinAnim, new PropertyPath("RenderTransform.Angle"));
        _spin.Children.Add(spinAnim);

        _hideTimer.Tick += (_, _) => HideOverlay();
        // The size changes when text or icons change, so a visible pill is re-centred. A hidden
        // pill is placed on its next ShowOverlay instead.
        SizeChanged += (_, _) =>
        {
            if (_visible) PlaceOnScreen();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // No-activate, tool-window (no taskbar / alt-tab entry) and topmost.
        const int WsExNoActivate = 0x08000000;
        const int WsExToolWindow = 0x00000080;
        const int WsExTopmost = 0x00000008;
        // ORs the three flags into the existing extended style, so bits already set by WPF are
        // kept.
        var exStyle = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        exStyle |= WsExNoActivate | WsExToolWindow | WsExTopmost;
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(exStyle));
    }

    /// <summary>Recording state: red pulsing dot, live bars, timer, esc hint.</summary>
    public void ShowRecording(string hint, string modeTitle)
    {
        // Cancels a pending done or message dismissal, so it cannot hide the new recording.
        _hideTimer.Stop();
        SetIcon(RecIcon);
        RecPanel.Visibility = Visibility.Visible;
        // Clears the old levels, so the bars start flat at their 3 px minimum.
        Array.Clear(_levels);
        foreach (var bar in _bars) bar.Height = 3;
        Timer.Text = Fa.Clock(TimeSpan.Zero);
        // Undoes the warning colour that UpdateTimer may have left from an earlier recording.
        Timer.Foreground = Brushes.White;
        // With an empty title, SetText uses the brighter 13.5 hint style.
        SetText("", hint);
        TitleText.Visibility = Visibility.Collapsed;
        SetMode(modeTitle);
        // Hides the action button and drops any callback left over from a previous message.
        SetAction(null, null);
        EscHint.Visibility = Visibility.Visible;
        DismissButton.Visibility = Visibility.Collapsed;

        // No hide timer is set, so recording stays up until another state or HideNow replaces it.
        _pulse.Begin();
        ShowOverlay();
    }

    public void SetHint(string hint) => SetText("", hint);

    /// <summary>
    /// Heights are 3 + level × 24 × weight. The weight follows a sine arch, about 0.59 at the end
    /// bars and about 1.0 at the middle bars. So a level of 1.0 gives about 27 px in the middle and
    /// about 17 px at the ends. Levels are not clamped here.
    /// </summary>
    public void PushLevel(double level)
    {
        Array.Copy(_levels, 1, _levels, 0, BarCount - 1);
        _levels[BarCount - 1] = level;
        for (var i = 0; i < BarCount; i++)
        {
            var weight = 0.55 + 0.45 * Math.Sin(Math.PI * (i + 0.5) / BarCount);
            _bars[i].Height = 3 + _levels[i] * 24 * weight;
        }
    }

    public void UpdateTimer(TimeSpan elapsed, TimeSpan max)
    {
        Timer.Text = Fa.Clock(elapsed);
        var left = max - elapsed;
        // Example: elapsed 0:52 with max 1:00 leaves 8 s, which sets the warning colour and a
        // countdown subtitle. Ceiling turns 7.2 s into 8, so the count reaches 0 only at the
        // limit.
        if (left <= TimeSpan.FromSeconds(10))
        {
            // "last 10 seconds" warning colour.
            Timer.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x80));
            SetText("", $"{Fa.Digits((long)Math.Ceiling(left.TotalSeconds))} ثانیه مانده؛ بعد خودکار نوشته می‌شود");
        }
    }

    /// <summary>
    /// The spinner state has no auto-dismiss and keeps the Esc hint visible. It lasts until
    /// ShowDone, ShowMessage or HideNow.
    /// </summary>
    public void ShowBusy(string? modeTitle)
    {
        _hideTimer.Stop();
        _pulse.Stop();
        SetIcon(BusyIcon);
        RecPanel.Visibility = Visibility.Collapsed;
        SetText("در حال نوشتن…", null);
        SetMode(modeTitle);
        SetAction(null, null);
        EscHint.Visibility = Visibility.Visible;
        DismissButton.Visibility = Visibility.Collapsed;
        _spin.Begin();
        ShowOverlay();
    }

    public void ShowDone(string title, string? subtitle, TimeSpan duration)
    {
        StopAnimations();
        SetIcon(DoneIcon);
        RecPanel.Visibility = Visibility.Collapsed;
        SetText(title, subtitle);
        SetMode(null);
        SetAction(null, null);
        EscHint.Visibility = Visibility.Collapsed;
        DismissButton.Visibility = Visibility.Collapsed;

        // Scale-pop on the check badge.
        var pop = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new BackEase { Amplitude = 0.5 },
        };
        // The same animation drives both axes so they stay in step, and each call replaces any
        // earlier pop on the badge.
        DoneScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        DoneScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

        ShowOverlay();
        HideAfter(duration);
    }

    public void ShowMessage(OverlayTone tone, string title, string? subtitle = null,
        string? actionText = null, Action? action = null, TimeSpan? duration = null)
    {
        StopAnimations();
        SetIcon(WarnIcon);
        // Error tone uses its own tint; every other tone reuses the amber of the level bars.
        WarnCircle.Fill = new SolidColorBrush(tone == OverlayTone.Error
            ? Color.FromRgb(0xF0, 0x7B, 0x72)
            : Color.FromRgb(0xE9, 0xB0, 0x4A));
        RecPanel.Visibility = Visibility.Collapsed;
        SetText(title, subtitle);
        SetMode(null);
        SetAction(actionText, action);
        EscHint.Visibility = Visibility.Collapsed;
        DismissButton.Visibility = Visibility.Visible;
        ShowOverlay();
        // Default lifetime is 4 s, or 8 s when an action button is shown; an explicit duration
        // overrides both.
        HideAfter(duration ?? TimeSpan.FromSeconds(action is null ? 4 : 8));
    }

    public void HideNow() => HideOverlay();

    /// <summary>
    /// Stops the auto-dismiss timer and both looping storyboards, so a new state or the final hide
    /// starts from rest.
    /// </summary>
    private void StopAnimations()
    {
        _hideTimer.Stop();
        _pulse.Stop();
        _spin.Stop();
    }

    private void SetIcon(FrameworkElement icon)
    {
        // Exactly one of the four icons is left visible; an element that is not among them
        // collapses all four.
        foreach (var element in new FrameworkElement[] { RecIcon, BusyIcon, DoneIcon, WarnIcon })
            element.Visibility = ReferenceEquals(element, icon) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetText(string title, string? subtitle)
    {
        TitleText.Text = title;
        TitleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
        // A null subtitle becomes empty text and collapses. Only whether the title is empty
        // decides the subtitle's colour and size.
        SubtitleText.Text = subtitle ?? "";
        SubtitleText.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
        // Recording hint is the brighter 13.5; state detail is the dimmer 12.5.
        SubtitleText.Foreground = string.IsNullOrEmpty(title)
            ? new SolidColorBrush(Color.FromRgb(0xDD, 0xE3, 0xEA))
            : new SolidColorBrush(Color.FromRgb(0xAE, 0xB8, 0xC6));
        SubtitleText.FontSize = string.IsNullOrEmpty(title) ? 13.5 : 12.5;
    }

    private void SetMode(string? modeTitle)
    {
        ModeText.Text = modeTitle ?? "";
        ModeChip.Visibility = string.IsNullOrEmpty(modeTitle) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetAction(string? text, Action? action)
    {
        _action = action;
        ActionButton.Content = text;
        // Visibility follows the action, not the text, so a label without a callback stays hidden.
        ActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Setting Interval and then calling Start begins a fresh countdown of the given length.
    /// </summary>
    private void HideAfter(TimeSpan duration)
    {
        _hideTimer.Interval = duration;
        _hideTimer.Start();
    }

    private void ShowOverlay()
    {
        if (!_visible)
        {
            _visible = true;
            Show();
            // UpdateLayout runs before PlaceOnScreen, so GetWindowRect reads the measured size
            // rather than a stale one.
            UpdateLayout();
            PlaceOnScreen();
            // Shell entrance: slide up 14px + fade in.
            Pill.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)));
            Slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }
        else
        {
            // When already shown, a state switch only re-centres the pill and does not replay the
            // slide-in.
            PlaceOnScreen();
        }
    }

    private void HideOverlay()
    {
        _hideTimer.Stop();
        // Clearing _visible at once means a ShowOverlay during the 160 ms fade runs the full
        // entrance again.
        if (!_visible) return;
        _visible = false;
        // These animations have no From value, so they start from the current opacity and offset,
        // then fade to 0 and drop 8 px.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (_, _) =>
        {
            // Skips the hide if the pill was shown again while it was fading.
            if (_visible) return;
            StopAnimations();
            Hide();
        };
        Pill.BeginAnimation(OpacityProperty, fade);
        Slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, TimeSpan.FromMilliseconds(160)));
    }

    /// <summary>Bottom-centre of the monitor containing the cursor, just above
    /// its task bar.</summary>
    private void PlaceOnScreen()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before the first Show there is no handle, so placement is skipped; ShowOverlay places
        // the pill after showing it.
        if (hwnd == IntPtr.Zero) return;
        Native.GetCursorPos(out var cursor);
        var monitor = Native.MonitorFromPoint(cursor, Native.MONITOR_DEFAULTTONEAREST);
        var info = new Native.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
        if (!Native.GetMonitorInfo(monitor, ref info)) return;

        Native.GetWindowRect(hwnd, out var r);
        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        var work = info.rcWork;
        // Example: a work area 1920 wide with its bottom at 1040 and a 300×56 pill gives x = 810
        // and y = 1040 - 56 - 12 = 972.
        var x = work.Left + (work.Right - work.Left - width) / 2;
        var y = work.Bottom - height - 12;
        // SWP_NOSIZE ignores the 0,0 size, and SWP_NOACTIVATE leaves focus where it was.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    private void OnAction(object sender, RoutedEventArgs e)
    {
        // The callback is read first and runs after the hide has begun. So if it shows a new
        // state, the entrance plays again.
        var action = _action;
        HideOverlay();
        action?.Invoke();
    }

    private void OnDismiss(object sender, RoutedEventArgs e) => HideOverlay();
}
