using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Swaps the theme dictionary that App.xaml merges as MergedDictionaries[0] (Themes/Dark.xaml or
/// Themes/Light.xaml) and keeps the DWM title bars of open windows in step.
/// </summary>
public static class ThemeService
{
    private const int DwmUseImmersiveDarkMode = 20;

    public static ThemePreference Current { get; private set; }

    public static event EventHandler? Changed;

    public static void Apply(ThemePreference theme)
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var dictionary = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/VoiceType;component/Themes/{theme}.xaml", UriKind.Absolute)
        };
        if (dictionaries.Count > 0) dictionaries[0] = dictionary;
        else dictionaries.Add(dictionary);
        Current = theme;
        foreach (Window window in Application.Current.Windows)
            SetTitleBarTheme(window);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The choice is saved before it is shown, so a failed save leaves both the file and the
    /// window as they were.
    /// </summary>
    public static void Toggle()
    {
        var theme = Current == ThemePreference.Dark ? ThemePreference.Light : ThemePreference.Dark;
        var settingsService = ((App)Application.Current).SettingsService;
        settingsService.Save(settingsService.Current with { Theme = theme });
        Apply(theme);
    }

    /// <summary>
    /// The brush as the current theme defines it now; a key the theme lacks gives gray instead of
    /// an exception.
    /// </summary>
    public static Brush GetBrush(string key)
        => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Implicit Window styles do not reach subclasses such as MainWindow, so each window takes its
    /// surface and text brushes by resource reference here and follows later theme changes.
    /// </summary>
    public static void ApplyWindowChrome(Window window)
    {
        window.SetResourceReference(Window.BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(Window.ForegroundProperty, "TextBrush");
        SetTitleBarTheme(window);
    }

    private static void SetTitleBarTheme(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;
        var dark = Current == ThemePreference.Dark ? 1 : 0;
        // Windows builds without the attribute reject it; the title bar then keeps the system look.
        _ = DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
