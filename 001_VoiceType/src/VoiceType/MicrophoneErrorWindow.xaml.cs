/*
 * Explains a microphone problem and lets the user open the microphone privacy settings, retry, or
 * close. Every visible label comes from a localization key, and the title, summary and
 * recommendation keys are built from the problem's Kind. The technical details are shown as given.
 * The settings button appears only when the problem says the settings can be opened. When the
 * window is shown with ShowDialog, Retry ends it with true and sets RetryRequested, while Close
 * ends it with false.
 */
using System.Diagnostics;
using System.Windows;
using VoiceType.Services;

namespace VoiceType;

public partial class MicrophoneErrorWindow : Window
{
    private readonly MicrophoneProblem _problem;

    public MicrophoneErrorWindow(MicrophoneProblem problem)
    {
        _problem = problem;
        InitializeComponent();

        Title = LocalizationService.Get("MicrophoneDialogTitle");
        // Each Kind needs matching Title, Summary and Recommendation entries in the localization
        // data.
        ProblemTitleText.Text = LocalizationService.Get($"MicrophoneProblem{problem.Kind}Title");
        ProblemSummaryText.Text = LocalizationService.Get($"MicrophoneProblem{problem.Kind}Summary");
        RecommendationTitleText.Text = LocalizationService.Get("MicrophoneRecommendationTitle");
        RecommendationText.Text = LocalizationService.Get($"MicrophoneProblem{problem.Kind}Recommendation");
        TechnicalDetailsExpander.Header = LocalizationService.Get("MicrophoneTechnicalDetails");
        TechnicalDetailsTextBox.Text = problem.TechnicalDetails;
        OpenSettingsButton.Content = LocalizationService.Get("MicrophoneOpenSettings");
        CloseButton.Content = LocalizationService.Get("Ui0224");
        RetryButton.Content = LocalizationService.Get("Retry");
        OpenSettingsButton.Visibility = problem.CanOpenPrivacySettings ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>True when the user asks to run the diagnostic again.</summary>
    public bool RetryRequested { get; private set; }

    private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute passes the ms-settings URI to the shell, which opens the Settings
            // page, because the URI is not an executable that Process.Start could launch directly.
            Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
        }
        catch
        {
            // An LTSC or locked-down desktop can reject the settings URI. The
            // explicit retry button remains so the guidance is not a dead end.
            OpenSettingsButton.IsEnabled = false;
            RecommendationText.Text += Environment.NewLine + Environment.NewLine +
                LocalizationService.Get("MicrophoneSettingsOpenFailed");
        }
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        RetryRequested = true;
        // Setting DialogResult closes a window that was shown modally.
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
