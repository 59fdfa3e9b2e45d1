/*
 * Turns a registered global hotkey into press and release events and can also register Escape;
 * both arrive as WM_HOTKEY at a hidden message-only window. A press starts a 20 ms poll of the
 * key's state, and the poll raises Released once the key is up or the gesture has been removed.
 * Register replaces any earlier gesture, and Unregister raises Released itself if a hold was still
 * being polled, so a hold in progress still ends with a release.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;
using Native = ZalvaRo.Windows.Native.Native;

/// <summary>
/// The global press-and-hold registration, plus Escape while a dictation runs. WM_HOTKEY only
/// reports the press, so the release is found by polling the key state.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// These ids tell the two registrations apart in WM_HOTKEY's wParam.
    /// </summary>
    private const int MainId = 0x5654;
    private const int EscapeId = 0x5655;
    private const int VkEscape = 27;

    private readonly HwndSource _source;
    private readonly DispatcherTimer _releaseTimer;
    private HotkeyGesture? _current;
    private bool _escapeRegistered;

    public event Action? Pressed;
    public event Action? Released;
    public event Action? EscapePressed;

    public HotkeyGesture? Current => _current;

    public HotkeyService()
    {
        // A zero-size message-only window (parent HWND_MESSAGE) is enough to receive WM_HOTKEY.
        var parameters = new HwndSourceParameters("VoiceTypeHotkeys")
        {
            ParentWindow = -3,
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);

        // Polling every 20 ms reports a release within about one interval of the key going up.
        _releaseTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _releaseTimer.Tick += (_, _) =>
        {
            if (_current is null || !Native.IsKeyDown(_current.VirtualKey))
            {
                _releaseTimer.Stop();
                Released?.Invoke();
            }
        };
    }

    public bool Register(HotkeyGesture gesture)
    {
        Unregister();

        const uint MOD_NOREPEAT = 0x4000;
        // MOD_NOREPEAT keeps auto-repeat from sending more WM_HOTKEY messages while the key is
        // held. If registration fails, for example because another app owns the combination,
        // _current stays null and false is returned.
        if (!Native.RegisterHotKey(_source.Handle, MainId, (uint)gesture.Modifiers | MOD_NOREPEAT, (uint)gesture.VirtualKey))
            return false;

        _current = gesture;
        return true;
    }

    public void Unregister()
    {
        if (_current is null) return;
        Native.UnregisterHotKey(_source.Handle, MainId);
        _current = null;
        // A hold in progress ends here, since the stopped poll would never report its release.
        var held = _releaseTimer.IsEnabled;
        _releaseTimer.Stop();
        if (held) Released?.Invoke();
    }

    /// <summary>Escape aborts a recording, but only while one is happening.</summary>
    public void SetEscapeEnabled(bool enabled)
    {
        // Repeated calls with the same value do nothing. A failed registration leaves the flag
        // false, so the next enable tries again.
        if (enabled == _escapeRegistered) return;

        const uint MOD_NOREPEAT = 0x4000;
        if (enabled)
        {
            _escapeRegistered = Native.RegisterHotKey(_source.Handle, EscapeId, MOD_NOREPEAT, VkEscape);
        }
        else
        {
            Native.UnregisterHotKey(_source.Handle, EscapeId);
            _escapeRegistered = false;
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        if (msg != WM_HOTKEY) return 0;
        handled = true;

        switch (wParam.ToInt32())
        {
            case MainId:
                Pressed?.Invoke();
                // The poll starts only after the Pressed handlers have run.
                _releaseTimer.Start();
                break;
            case EscapeId:
                EscapePressed?.Invoke();
                break;
        }
        return 0;
    }

    public void Dispose()
    {
        // Both hotkeys are unregistered while the window still exists, before the hook is removed
        // and the window destroyed.
        SetEscapeEnabled(false);
        Unregister();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
