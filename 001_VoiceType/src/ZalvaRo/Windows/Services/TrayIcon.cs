/*
 * Wraps a Windows Forms NotifyIcon for a WPF app. Three icons are loaded once from pack resources
 * and swapped by SetState. Mouse-up buttons and balloon clicks are raised as LeftClick or
 * RightClick. Dispose hides the icon before releasing it and every loaded image.
 */
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ZalvaRo.Windows.Services;

/// <summary>The notification-area icon and its quick actions.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly Dictionary<TrayState, Icon> _icons = [];
    private string _tooltip = "ویس\u200Cتایپ";

    public event Action? LeftClick;
    public event Action? RightClick;

    public TrayIcon()
    {
        // Pre-rendered, anti-aliased icons.
        _icons[TrayState.Ready] = Load("tray.ico");
        _icons[TrayState.Recording] = Load("tray-rec.ico");
        _icons[TrayState.SignedOut] = Load("tray-off.ico");

        _icon = new WinForms.NotifyIcon
        {
            Icon = _icons[TrayState.Ready],
            Text = _tooltip,
            Visible = true,
        };
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) LeftClick?.Invoke();
            else if (e.Button == WinForms.MouseButtons.Right) RightClick?.Invoke();
        };
        _icon.BalloonTipClicked += (_, _) => LeftClick?.Invoke();
    }

    private static Icon Load(string name)
    {
        var info = Application.GetResourceStream(
            new Uri($"pack://application:,,,/Assets/{name}"));
        // Takes the frame sized for the system small icon; a missing asset leaves info null, so
        // the constructor throws.
        return new Icon(info!.Stream, WinForms.SystemInformation.SmallIconSize);
    }

    public void SetState(TrayState state, string tooltip)
    {
        // A state with no loaded icon throws KeyNotFoundException.
        _icon.Icon = _icons[state];
        // NotifyIcon rejects long tooltip text, so a 150-character tooltip is cut to its first 120
        // characters.
        _tooltip = tooltip.Length > 120 ? tooltip[..120] : tooltip;
        _icon.Text = _tooltip;
    }

    public void Notify(string title, string text)
        => _icon.ShowBalloonTip(4000, title, text, WinForms.ToolTipIcon.None);

    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
        foreach (var icon in _icons.Values) icon.Dispose();
    }
}
