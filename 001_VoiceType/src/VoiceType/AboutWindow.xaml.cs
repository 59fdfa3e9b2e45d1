using System.Windows;
using VoiceType.Services;

namespace VoiceType;

/// <summary>
/// Name, version and notices. Escape closes it through the App's class handler; the Loaded class
/// handler applies the theme and the interface language.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = LocalizationService.Get("Ui0360", AppVersion.Current);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
