/*
 * Pops up a menu window next to the cursor when the tray icon is right-clicked, bound to the
 * host's view model, and hides it on deactivation or Esc. Each menu handler hides the menu first,
 * then hands the work to AppHost. The window is hidden rather than closed, so ShowAtCursor can
 * show the same instance again.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.ViewModels;

namespace ZalvaRo.Windows.Views;
using Native = ZalvaRo.Windows.Native.Native;

/// <summary>
/// Borderless popup menu that appears at the mouse position on tray
/// right-click. Closes on focus loss / Esc.
/// </summary>
public partial class TrayMenu : Window
{
    private readonly AppHost _host;

    public TrayMenu(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host.Vm;
    }

    /// <summary>Position near the cursor (clamped to the monitor under it) and show.</summary>
    public void ShowAtCursor()
    {
        // Render fully transparent first so we can measure before revealing — no flicker.
        Opacity = 0;
        Show();
        // Showing at zero opacity and forcing layout lets GetWindowRect return the real size
        // before placement.
        UpdateLayout();

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.GetCursorPos(out var cursor);
        var monitor = Native.MonitorFromPoint(cursor, Native.MONITOR_DEFAULTTONEAREST);
        var info = new Native.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(monitor, ref info);

        Native.GetWindowRect(hwnd, out var r);
        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        var work = info.rcWork;
        // The right and bottom edges go 14 px past the cursor, clamped to the work area. Example:
        // cursor (1900, 1070), a 220×300 menu and a 1920×1040 work area give x = 1694 and y = 740.
        var x = Math.Clamp(cursor.X - width + 14, work.Left, work.Right - width);
        var y = Math.Clamp(cursor.Y - height + 14, work.Top, work.Bottom - height);
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE);

        Opacity = 1;
        // The menu is brought to the foreground and activated, so clicking elsewhere deactivates
        // it and OnDeactivated hides it.
        Native.SetForegroundWindow(hwnd);
        Activate();
    }

    private void OnDeactivated(object? sender, EventArgs e) => Hide();

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape) Hide();
    }

    private void OnDictate(object sender, RoutedEventArgs e)
    {
        Hide();
        // Queued at Background priority, so the toggle runs after the hide has been processed
        // rather than inside the click handler.
        Dispatcher.BeginInvoke(() => _host.Dictation.ToggleFromMenu(), DispatcherPriority.Background);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        Hide();
        _host.ShowMain(AppView.Home);
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        Hide();
        _host.ShowMain(AppView.Settings);
    }

    private void OnHistory(object sender, RoutedEventArgs e)
    {
        Hide();
        // Signed-in users go to history; everyone else gets the main window.
        if (_host.IsSignedIn) _host.ShowHistory();
        else _host.ShowMain();
    }

    private void OnContact(object sender, RoutedEventArgs e)
    {
        Hide();
        _host.ShowContact();
    }

    private void OnWallet(object sender, RoutedEventArgs e)
    {
        Hide();
        _host.OpenWallet();
    }

    private void OnQuit(object sender, RoutedEventArgs e)
    {
        Hide();
        _host.Quit();
    }
}
