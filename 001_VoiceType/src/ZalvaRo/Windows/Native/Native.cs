using System.Runtime.InteropServices;

namespace ZalvaRo.Windows.Native;

/// <summary>The Win32 calls and constants the services and windows use.</summary>
public static class Native
{
    /// <summary>
    /// Virtual-key codes passed to IsKeyDown; VK_MENU is the Alt key.
    /// </summary>
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>Takes DWMWCP_ROUND = 2 for rounded corners.</summary>
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    public const int GWL_EXSTYLE = -20;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public static readonly nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOACTIVATE = 0x0010;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 2;
    private const ushort VK_V = 0x56;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo fails unless this is set to the marshalled size of MONITORINFO before the
        /// call.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hWnd, out RECT r);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down now; the low "pressed since last
    /// call" bit is ignored.
    /// </summary>
    public static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    // 32-bit Windows has no ...LongPtr exports; there the plain Long calls do the same.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr64(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong32(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr64(nint hWnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong32(nint hWnd, int index, int value);

    public static nint GetWindowLongPtr(nint hWnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index);

    public static nint SetWindowLongPtr(nint hWnd, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : SetWindowLong32(hWnd, index, (int)value);

    // INPUT carries a union whose largest member is MOUSEINPUT; SendInput checks the full size
    // (40 bytes on x64), so the mouse layout is declared even though only keys are sent.
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] inputs, int cbSize);

    /// <summary>
    /// time 0 lets the system stamp the event; wScan stays 0 because the key is given by wVk.
    /// </summary>
    private static INPUT Key(ushort vk, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0 } },
    };

    /// <summary>Ctrl down, V down, V up, Ctrl up; true only when all four were injected.</summary>
    public static bool SendCtrlV()
    {
        // Ctrl goes down before V and comes up after it; in any other order the target sees a
        // plain V.
        var inputs = new[] { Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true) };
        // cbSize must equal the marshalled INPUT size or SendInput injects nothing; the return
        // value counts the events actually injected.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;
    private const int TokenElevation = 20;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);

    /// <summary>
    /// Whether the process runs elevated; false when that cannot be read, so a paste is still
    /// tried. Never throws: the first caller is a static initializer.
    /// </summary>
    public static bool IsProcessElevated(uint pid)
    {
        try
        {
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // OpenProcess returns 0 when the process is gone or its handle is refused.
            if (process == 0) return false;
            try
            {
                if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return false;
                // TokenElevation fills a single DWORD, so an int of sizeof(int) holds it; nonzero
                // means elevated.
                try { return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _) && elevated != 0; }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(process); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
