/*
 * Follows the Windows apps light/dark setting by replacing the first merged resource dictionary
 * and recolouring window title bars through DWM. Initialize must run after the application
 * resources exist, since Apply assigns index 0 of the merged list.
 */
using System.Windows;
using System.Windows.Interop;
using ZalvaRo.Windows.Native;
using Microsoft.Win32;

namespace ZalvaRo.Windows.Services;

/// <summary>Follow the Windows light / dark switch.</summary>
public static class ThemeManager
{
    public static bool IsDark { get; private set; }

    public static void Initialize()
    {
        Apply(ReadSystemDark());

        // General preference changes fire for many settings, so the registry is read again and
        // Apply runs only on an actual change, on the UI thread.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category != UserPreferenceCategory.General) return;
            var dark = ReadSystemDark();
            if (dark != IsDark) Application.Current.Dispatcher.Invoke(() => Apply(dark));
        };
    }

    private static bool ReadSystemDark()
    {
        // A missing key, a missing value or a non-integer value all read as light; only
        // AppsUseLightTheme equal to 0 means dark.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing value means "light".
        return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
    }

    private static void Apply(bool dark)
    {
        IsDark = dark;

        var merged = Application.Current.Resources.MergedDictionaries;
        merged[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{(dark ? "Dark" : "Light")}.xaml"),
        };

        // Recolour the title bar of every open window.
        foreach (Window window in Application.Current.Windows)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Windows without a handle yet are skipped here; ApplyWindowFrame is public so they
            // can apply it once the handle exists.
            if (hwnd != nint.Zero) ApplyWindowFrame(hwnd);
        }
    }

    public static void ApplyWindowFrame(nint hwnd)
    {
        var value = IsDark ? 1 : 0;
        Native.Native.DwmSetWindowAttribute(hwnd, Native.Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }
}
