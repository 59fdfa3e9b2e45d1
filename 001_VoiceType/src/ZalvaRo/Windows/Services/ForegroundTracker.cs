/*
 * Follows the system foreground window through a WinEvent hook. It keeps the last window that
 * belongs to another process and is not a shell surface, which the tray menu refocuses before
 * dictating. Each accepted switch also moves that window's process name to the front of a recent
 * list of at most twelve names. The list is read as a copy under the same lock that guards writes.
 * ProcessName is also used by the dictation controller to look up per-app settings.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;
using Native = ZalvaRo.Windows.Native.Native;

/// <summary>
/// Remembers which window the user was last working in, so the tray menu can send its result back
/// there after the menu itself has stolen the foreground — and keeps recent process
/// names for the per-app settings list.
/// </summary>
public sealed class ForegroundTracker : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    // Frames, menus and the tray card are not targets to paste into.
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "Windows.UI.Core.CoreWindow", "Progman", "WorkerW"
    };

    /// <summary>
    /// The delegate is held in a field so the garbage collector cannot free it while the native
    /// hook still calls it.
    /// </summary>
    private readonly WinEventProc _proc;
    private readonly nint _hook;
    private readonly List<string> _recent = [];

    public nint LastExternal { get; private set; }

    public IReadOnlyList<string> RecentProcesses
    {
        get { lock (_recent) return _recent.ToList(); }
    }

    public ForegroundTracker()
    {
        _proc = OnForeground;
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        // Seeding with the current foreground window gives LastExternal a value before the first
        // switch happens.
        OnForeground(0, 0, Native.GetForegroundWindow(), 0, 0, 0, 0);
    }

    /// <summary>Executable name for a window, without ".exe"; empty when unknowable.</summary>
    public static string ProcessName(nint hwnd)
    {
        if (hwnd == 0) return "";
        try
        {
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            using var process = Process.GetProcessById((int)pid);
            return AppModes.Normalize(process.ProcessName);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }

    private void OnForeground(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd == 0) return;

        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // Windows of this process never replace the remembered target.
        if ((int)pid == Environment.ProcessId) return;

        var cls = new StringBuilder(64);
        // Class names that do not fit the 64-character buffer come back truncated, so only names
        // that fit can match ShellClasses.
        GetClassName(hwnd, cls, cls.Capacity);
        if (ShellClasses.Contains(cls.ToString())) return;

        LastExternal = hwnd;

        var process = ProcessName(hwnd);
        // LastExternal updates for every accepted window, but only names that
        // AppModes.IsSuggestable accepts enter the recent list.
        if (!AppModes.IsSuggestable(process)) return;

        lock (_recent)
        {
            // Move-to-front with a cap: with [a, b, c], focusing b gives [b, a, c], and a
            // thirteenth distinct name drops the oldest one.
            _recent.Remove(process);
            _recent.Insert(0, process);
            if (_recent.Count > 12) _recent.RemoveAt(_recent.Count - 1);
        }
    }

    public void Dispose()
    {
        if (_hook != 0) UnhookWinEvent(_hook);
    }

    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint tid, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
}
