using System.Drawing;
using WinForms = System.Windows.Forms;

namespace VoiceType.Services;

/// <summary>The notification-area icon shown while the main window is minimized, with its menu.</summary>
internal sealed class TrayIconService : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _layoutCorrectionItem;

    /// <summary>
    /// restore opens the window (menu item or a click on the icon), exit closes the program, and the
    /// layout-correction item shows isLayoutCorrectionEnabled as its check and calls
    /// toggleLayoutCorrection when clicked.
    /// </summary>
    public TrayIconService(
        Action restore,
        Action exit,
        Func<bool> isLayoutCorrectionEnabled,
        Action toggleLayoutCorrection)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(LocalizationService.Get("TrayOpen"), null, (_, _) => restore());
        _layoutCorrectionItem = new WinForms.ToolStripMenuItem(
            LocalizationService.Get("LayoutCorrectionToggle"), null, (_, _) => toggleLayoutCorrection());
        menu.Items.Add(_layoutCorrectionItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(LocalizationService.Get("TrayExit"), null, (_, _) => exit());
        // The check is read each time the menu opens, so it follows changes made in the settings.
        menu.Opening += (_, _) => _layoutCorrectionItem.Checked = isLayoutCorrectionEnabled();

        _icon = new WinForms.NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "VoiceType",
            ContextMenuStrip = menu
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                restore();
        };
    }

    /// <summary>The tooltip tells whether the microphone is recording.</summary>
    public void SetRecordingState(bool isRecording)
    {
        _icon.Text = isRecording ? LocalizationService.Get("TrayRecording") : "VoiceType";
    }

    public void Show() => _icon.Visible = true;

    public void Hide() => _icon.Visible = false;

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
