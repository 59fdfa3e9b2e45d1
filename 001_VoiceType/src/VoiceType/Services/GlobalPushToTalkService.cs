using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VoiceType.Services;

/// <summary>
/// A low-level keyboard hook for the whole session: holding the dictation chord raises Pressed and
/// letting go raises Released; a double tap of Shift raises LayoutCorrectionRequested.
/// </summary>
internal sealed class GlobalPushToTalkService : IDisposable
{
    private const int KeyboardLowLevel = 13;
    private const uint KeyUp = 0x80, Injected = 0x10;
    private const uint CapsLock = 0x14, RightControl = 0xA3, F1 = 0x70, F2 = 0x71;

    /// <summary>Kept in a field so the delegate is not collected while the native hook uses it.</summary>
    private readonly HookProc _callback;
    private readonly nint _hook;
    private readonly uint[] _chord;
    private readonly HashSet<uint> _held = [];
    private readonly DoubleShiftGesture _doubleShift = new();
    private readonly SynchronizationContext? _context;
    private readonly object _gate = new();
    private volatile bool _layoutCorrectionShortcutEnabled;
    private bool _pressed;
    private int _keyboardActivity;
    private LayoutCorrectionRequest? _latestRequest;

    public event EventHandler? Pressed;
    public event EventHandler? Released;
    public event Action<GlobalPushToTalkService, LayoutCorrectionRequest>? LayoutCorrectionRequested;

    /// <summary>
    /// pushToTalkChord is "CapsLock", "RightCtrl" or "F1+F2", or null for no dictation chord. The
    /// hook is installed on the calling thread, which must pump messages; events are posted back to
    /// it so the hook returns at once.
    /// </summary>
    public GlobalPushToTalkService(string? pushToTalkChord, bool layoutCorrectionShortcutEnabled)
    {
        _chord = pushToTalkChord switch
        {
            null => [],
            "CapsLock" => [CapsLock],
            "RightCtrl" => [RightControl],
            "F1+F2" => [F1, F2],
            _ => throw new ArgumentException($"Unknown push-to-talk chord: {pushToTalkChord}", nameof(pushToTalkChord))
        };
        _layoutCorrectionShortcutEnabled = layoutCorrectionShortcutEnabled;
        _context = SynchronizationContext.Current;
        _callback = OnKeyboard;
        _hook = SetWindowsHookEx(KeyboardLowLevel, _callback, GetModuleHandle(null), 0);
        if (_hook == 0)
            throw new Win32Exception();
    }

    public void SetLayoutCorrectionShortcutEnabled(bool enabled) => _layoutCorrectionShortcutEnabled = enabled;

    /// <summary>True while the request is the newest one and no key has been pressed since it.</summary>
    public bool IsCurrent(LayoutCorrectionRequest request)
    {
        lock (_gate)
            return _latestRequest == request && _keyboardActivity == request.KeyboardActivity;
    }

    public void Dispose()
    {
        if (_hook != 0)
            UnhookWindowsHookEx(_hook);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code < 0)
            return CallNextHookEx(_hook, code, message, data);
        var key = Marshal.PtrToStructure<KeyboardHookData>(data);
        // Keys typed by programs, including this one's own corrections, are not the user's.
        if ((key.Flags & Injected) != 0)
            return CallNextHookEx(_hook, code, message, data);

        var down = (key.Flags & KeyUp) == 0;
        if (down)
        {
            lock (_gate)
                _keyboardActivity++;
        }

        if (_layoutCorrectionShortcutEnabled &&
            _doubleShift.Process(key.Key, down, key.Time, ExternalDictationService.GetForegroundWindow(), OtherModifierDown()))
        {
            var focus = ExternalDictationService.CaptureKeyboardFocus();
            LayoutCorrectionRequest request;
            lock (_gate)
            {
                request = new LayoutCorrectionRequest(focus, _keyboardActivity, Environment.TickCount64);
                _latestRequest = request;
            }
            Raise(() => LayoutCorrectionRequested?.Invoke(this, request));
        }

        if (Array.IndexOf(_chord, key.Key) >= 0)
        {
            if (down)
                _held.Add(key.Key);
            else
                _held.Remove(key.Key);
            // The chord is pressed while all its keys are held and released when any is let go.
            var pressed = _held.Count == _chord.Length;
            if (pressed != _pressed)
            {
                _pressed = pressed;
                Raise(() => (pressed ? Pressed : Released)?.Invoke(this, EventArgs.Empty));
            }
            // Key-downs of the held chord (Caps Lock included, so it does not toggle) stay away
            // from other programs; key-ups pass so no key is left pressed.
            if (down && _pressed)
                return 1;
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>Posting keeps Pressed before Released and frees the hook before any handler runs.</summary>
    private void Raise(Action raise)
    {
        if (_context is null)
            raise();
        else
            _context.Post(_ => raise(), null);
    }

    private static bool OtherModifierDown()
    {
        // Ctrl, Alt, left and right Windows keys; Shift is the gesture itself.
        foreach (var key in new[] { 0x11, 0x12, 0x5B, 0x5C })
        {
            if ((ExternalDictationService.GetAsyncKeyState(key) & 0x8000) != 0)
                return true;
        }
        return false;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint Key;
        public uint Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookType, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
