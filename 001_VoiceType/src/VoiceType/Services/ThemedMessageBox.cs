using System.Windows;

namespace VoiceType.Services;

/// <summary>
/// MessageBox replacement that shows the themed MessageDialogWindow. It also works before the
/// main window exists, because App.xaml merges the default theme with the button styles.
/// </summary>
public static class ThemedMessageBox
{
    public static MessageBoxResult Show(
        string message, string caption, MessageBoxButton buttons, MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, message, caption, buttons, image, defaultResult);

    /// <summary>
    /// Without an owner the dialog goes over the active window, or else over the main window while
    /// it is visible.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var application = Application.Current;
        owner ??= application?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? application?.MainWindow;
        // Before the main window exists this dialog is the only window, and closing it would end
        // the application under OnLastWindowClose; start-up goes on afterwards, so it is held open.
        var holdApplication = application is { Windows.Count: 0, ShutdownMode: ShutdownMode.OnLastWindowClose };
        var dialog = new MessageDialogWindow(message, caption, buttons, image, defaultResult);
        if (owner is not null && owner.IsVisible)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (holdApplication) application!.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            if (holdApplication) application!.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        return dialog.Result;
    }

    /// <summary>
    /// The buttons in display order; the first is the fallback default.
    /// </summary>
    public static IReadOnlyList<MessageBoxResult> GetResults(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
        MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
        MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
        _ => [MessageBoxResult.OK]
    };

    /// <summary>
    /// What closing with the title bar or Escape means: the cancelling choice of the set.
    /// </summary>
    public static MessageBoxResult GetCloseResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.OK
    };
}
