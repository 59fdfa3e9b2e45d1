/*
 * Code-behind for a custom title bar that controls its hosting Window. On Loaded it finds the
 * window once, subscribes to StateChanged and refreshes the buttons. On Unloaded it unsubscribes
 * and drops the window, so a later Loaded attaches again. Click handlers act only while a window
 * is attached.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VoiceType.Services;

namespace VoiceType.Controls;

public partial class WindowTitleBar : UserControl
{
    private Window? _window;

    public WindowTitleBar()
    {
        InitializeComponent();
    }

    private void TitleBar_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so this guard prevents a second StateChanged
        // subscription.
        if (_window is not null)
        {
            return;
        }

        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }

        _window.StateChanged += WindowStateChanged;
        RefreshButtons();
    }

    private void TitleBar_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_window is null)
        {
            return;
        }

        _window.StateChanged -= WindowStateChanged;
        _window = null;
    }

    private void WindowStateChanged(object? sender, EventArgs e)
    {
        RefreshButtons();
    }

    /// <summary>
    /// Labels are applied on every refresh, so the maximize glyph and its label always match the
    /// current window state.
    /// </summary>
    private void RefreshButtons()
    {
        SetLabel(MinimizeButton, LocalizationService.Get("DialogMinimize"));
        SetLabel(CloseButton, LocalizationService.Get("CloseButton"));

        // When no window is attached, this is false and the maximize form is shown.
        var maximized = _window?.WindowState == WindowState.Maximized;
        MaximizeButton.Content = maximized ? "❐" : "□";
        SetLabel(MaximizeButton, LocalizationService.Get(maximized ? "RestoreWindowButton" : "MaximizeWindowButton"));

        // NoResize hides both minimize and maximize, and CanMinimize hides only maximize. With no
        // window, the comparison is false and both stay visible.
        MinimizeButton.Visibility = _window?.ResizeMode == ResizeMode.NoResize
            ? Visibility.Collapsed
            : Visibility.Visible;
        MaximizeButton.Visibility = _window?.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// The same text serves as tooltip and automation name, so screen readers announce the
    /// glyph-only buttons by name.
    /// </summary>
    private static void SetLabel(Button button, string label)
    {
        button.ToolTip = label;
        AutomationProperties.SetName(button, label);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            SystemCommands.MinimizeWindow(_window);
        }
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window is null)
        {
            return;
        }

        if (_window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(_window);
        }
        else
        {
            SystemCommands.MaximizeWindow(_window);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _window?.Close();
    }
}
