using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace VoiceType.Services;

/// <summary>
/// Works with other programs' windows: remembers the last window the user worked in, types text
/// into it, and reads or changes the keyboard focus and typing layout.
/// </summary>
internal sealed class ExternalDictationService : IDisposable
{
    private const uint EventSystemForeground = 0x0003, WinEventOutOfContext = 0x0000;
    private const uint InputKeyboard = 1, KeyEventKeyUp = 0x0002, KeyEventUnicode = 0x0004;
    private const uint InputLanguageChangeRequest = 0x0050;
    private const ushort ReturnKey = 0x0D;
    private const int RestoreWindow = 9;

    /// <summary>Taskbar and desktop windows come to the front on the way back to VoiceType but are no targets.</summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow", "Progman", "WorkerW"
    };

    /// <summary>Kept in a field so the delegate is not collected while the native hook uses it.</summary>
    private readonly WinEventProc _foregroundChanged;
    private readonly nint _hook;
    private nint _lastExternalWindow;

    internal readonly record struct InsertResult(bool Success, string ErrorMessage);

    public ExternalDictationService()
    {
        _foregroundChanged = OnForegroundChanged;
        // Out-of-context callbacks arrive on this thread, which must pump messages (the UI thread).
        _hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _foregroundChanged, 0, 0,
            WinEventOutOfContext);
        if (_hook == 0)
            throw new Win32Exception();
        OnForegroundChanged(0, 0, GetForegroundWindow(), 0, 0, 0, 0);
    }

    /// <summary>
    /// The foreground window when it belongs to another program, otherwise the last such window,
    /// so a capture made while VoiceType is active still names the window the user came from.
    /// </summary>
    internal ExternalDictationTarget? CaptureTarget()
    {
        var window = GetForegroundWindow();
        if (!IsExternal(window))
            window = _lastExternalWindow;
        if (window == 0 || !IsWindow(window))
            return null;

        GetWindowThreadProcessId(window, out var processId);
        var application = GetProcessName(processId);
        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        return new ExternalDictationTarget(window,
            title.Length > 0 ? title.ToString() : application, application);
    }

    /// <summary>
    /// Brings the target window to the front and types the text into its focused control. Error
    /// messages are Russian source text; the caller translates them.
    /// </summary>
    internal async Task<InsertResult> InsertTextAsync(
        ExternalDictationTarget target,
        string text,
        CancellationToken token)
    {
        if (!IsWindow(target.Window))
            return new InsertResult(false, "Окно для вставки текста уже закрыто");

        if (GetForegroundWindow() != target.Window)
        {
            if (IsIconic(target.Window))
                ShowWindow(target.Window, RestoreWindow);
            SetForegroundWindow(target.Window);
            // Activation is asynchronous; the window gets a moment before it is checked.
            await Task.Delay(100, token);
            if (GetForegroundWindow() != target.Window)
                return new InsertResult(false, "Не удалось переключиться на окно для вставки текста");
        }

        // A modifier still held would turn the typed letters into shortcuts; wait up to 1 s.
        for (var i = 0; i < 50 && ModifiersDown(); i++)
            await Task.Delay(20, token);
        token.ThrowIfCancellationRequested();
        return SendText(text)
            ? new InsertResult(true, string.Empty)
            : new InsertResult(false, "Windows не приняла ввод текста");
    }

    /// <summary>The foreground window, its focused control (from the window's GUI thread) and its process.</summary>
    internal static KeyboardFocus CaptureKeyboardFocus()
    {
        var window = GetForegroundWindow();
        var thread = GetWindowThreadProcessId(window, out var processId);
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        var control = window != 0 && GetGUIThreadInfo(thread, ref info) ? info.Focus : 0;
        return new KeyboardFocus(window, control, processId);
    }

    /// <summary>
    /// Asks the focused window to switch to an installed layout of the given language (English or
    /// Russian); nothing happens when no such layout is installed.
    /// </summary>
    internal static void SwitchTypingLayout(KeyboardFocus focus, TypingLayout layout)
    {
        var language = layout == TypingLayout.English ? 0x09 : 0x19;
        var layouts = new nint[Math.Max(0, GetKeyboardLayoutList(0, null))];
        GetKeyboardLayoutList(layouts.Length, layouts);
        // The low word of a layout handle is its language id; its low ten bits are the primary language.
        var handle = layouts.FirstOrDefault(candidate => (candidate & 0x3FF) == language);
        var window = focus.Control != 0 ? focus.Control : focus.Window;
        if (handle != 0 && window != 0)
            PostMessage(window, InputLanguageChangeRequest, 0, handle);
    }

    internal static string? GetWindowClass(nint window)
    {
        var name = new StringBuilder(256);
        return window != 0 && GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : null;
    }

    /// <summary>
    /// True when the focus is unchanged, the focused field takes typed text (enabled, not a password
    /// or read-only field) and the replacement holds only characters a keyboard can type.
    /// </summary>
    internal static bool CanReplaceSelection(KeyboardFocus focus, string replacement)
    {
        if (replacement.Length == 0 || replacement.Length > KeyboardLayoutCorrection.MaxSelectionLength ||
            replacement.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')) ||
            focus.Control == 0 || CaptureKeyboardFocus() != focus || !IsWindowEnabled(focus.Control))
        {
            return false;
        }

        try
        {
            var element = AutomationElement.FocusedElement;
            return element.Current.ProcessId == focus.ProcessId && !element.Current.IsPassword &&
                !(element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) &&
                  ((ValuePattern)value).Current.IsReadOnly);
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Types the replacement over the focused control's selection. Nothing is typed when a modifier
    /// stays held or isStillCurrent turns false first.
    /// </summary>
    internal static bool ReplaceFocusedSelection(KeyboardFocus focus, string replacement, Func<bool> isStillCurrent)
    {
        for (var i = 0; i < 50 && ModifiersDown(); i++)
            Thread.Sleep(20);
        return !ModifiersDown() && isStillCurrent() && CaptureKeyboardFocus() == focus && SendText(replacement);
    }

    public void Dispose()
    {
        if (_hook != 0)
            UnhookWinEvent(_hook);
    }

    private void OnForegroundChanged(nint hook, uint eventType, nint window, int objectId, int childId, uint thread, uint time)
    {
        if (IsExternal(window))
            _lastExternalWindow = window;
    }

    private static bool IsExternal(nint window)
    {
        if (window == 0)
            return false;
        GetWindowThreadProcessId(window, out var processId);
        return processId != Environment.ProcessId && !ShellClasses.Contains(GetWindowClass(window) ?? string.Empty);
    }

    private static string GetProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The process has already exited.
            return string.Empty;
        }
    }

    private static bool ModifiersDown()
    {
        // Shift, Ctrl, Alt, left and right Windows keys.
        foreach (var key in new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
        {
            if ((GetAsyncKeyState(key) & 0x8000) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sends the text in one SendInput call so user keystrokes cannot interleave: line breaks as
    /// Enter (CR LF counts once), every other character as a Unicode key packet.
    /// </summary>
    private static bool SendText(string text)
    {
        var inputs = new List<Input>(text.Length * 2);
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                continue;
            var (key, character, flags) = text[index] is '\r' or '\n'
                ? (ReturnKey, (ushort)0, 0u)
                : ((ushort)0, (ushort)text[index], KeyEventUnicode);
            inputs.Add(new Input { Type = InputKeyboard, Key = new KeyboardInput { Key = key, Scan = character, Flags = flags } });
            inputs.Add(new Input { Type = InputKeyboard, Key = new KeyboardInput { Key = key, Scan = character, Flags = flags | KeyEventKeyUp } });
        }
        return inputs.Count > 0 &&
            SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>()) == inputs.Count;
    }

    private delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId, int childId, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public int CaretLeft, CaretTop, CaretRight, CaretBottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// The union in INPUT is as large as its mouse member, 8 bytes longer than the keyboard member
    /// on both 32- and 64-bit Windows, so two padding fields follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public KeyboardInput Key;
        public uint Padding1, Padding2;
    }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int capacity);

    [DllImport("user32.dll")]
    private static extern int GetKeyboardLayoutList(int count, nint[]? layouts);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint first, nint second);

    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
