namespace ZalvaRo.Windows.Views;
using Native = ZalvaRo.Windows.Native.Native;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.ViewModels;

/// <summary>
/// Feedback form. The note tells the user that the account number and app version go along with the message;
/// an expired session signs out and returns to the main window.
/// </summary>
public partial class ContactWindow : Window
{
    private const int MaxLength = 4000;
    private readonly AppHost _host;

    /// <summary>Builds the form for the signed-in account.</summary>
    /// <param name="host">The app host that provides the account and the API.</param>
    public ContactWindow(AppHost host)
    {
        _host = host;
        InitializeComponent();
        AccountNote.Text = "شماره حسابت (" + Fa.Phone(host.Vm.Phone) + ") و نسخه برنامه همراه پیام فرستاده می‌شود تا بتوانیم پیگیری کنیم.";
        // Runs once by hand so the counter shows zero before any typing; the null args are never
        // read.
        OnMessageChanged(this, null!);
        Loaded += (_, _) => MessageBox.Focus();
    }

    /// <summary>Rounded corners and the themed titlebar.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        // Value 2 is the rounded corner preference passed to DWM.
        var round = 2;
        Native.DwmSetWindowAttribute(handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        ThemeManager.ApplyWindowFrame(handle);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnMessageChanged(object sender, TextChangedEventArgs e)
        => CounterText.Text = $"{Fa.Digits(MessageBox.Text.Length)} / {Fa.Digits(MaxLength)}";

    private string SelectedKind()
    {
        // Reads the sibling radio buttons in the group; falls back to Other when none is checked.
        var buttons = LogicalTreeHelper.GetChildren(KindProblem.Parent).OfType<RadioButton>();
        return (buttons.FirstOrDefault(r => r.IsChecked == true))?.Tag as string ?? "Other";
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var message = MessageBox.Text.Trim();
        // Checked after trimming, so whitespace-only or very short messages never reach the
        // server.
        if (message.Length < 5)
        {
            ShowError("متن پیام را بنویسید.");
            MessageBox.Focus();
            return;
        }
        SendButton.IsEnabled = false;
        SendButton.Content = "در حال ارسال…";
        ErrorText.Visibility = Visibility.Collapsed;
        var device = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}";
        // Contact is sent as null when blank; otherwise trimmed.
        var result = await _host.Api.SendFeedbackAsync(SelectedKind(), message,
            string.IsNullOrWhiteSpace(ContactBox.Text) ? null : ContactBox.Text.Trim(),
            Installer.Version, device, CancellationToken.None);
        // The button is restored before inspecting the result so every outcome leaves it usable.
        SendButton.IsEnabled = true;
        SendButton.Content = "ارسال پیام";
        if (!result.Ok)
        {
            // Error is assumed non-null whenever Ok is false.
            if (result.Error!.Kind == ApiErrorKind.Unauthorized)
            {
                // The session is already rejected, so the server is not told about the sign-out.
                await _host.SignOutAsync(callServer: false);
                Close();
                _host.ShowMain();
                return;
            }
            ShowError(result.Error.Message);
            return;
        }
        FormPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
