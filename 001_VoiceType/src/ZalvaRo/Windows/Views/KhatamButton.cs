using System.Windows;
using System.Windows.Controls.Primitives;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace ZalvaRo.Windows.Views;

/// <summary>
/// The round in-app microphone button: the ring follows the live level, the face turns red while
/// recording and dims while the text is being written. Its default style is in Themes/Generic.xaml.
/// </summary>
public sealed class KhatamButton : ButtonBase
{
    static KhatamButton() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(KhatamButton), new FrameworkPropertyMetadata(typeof(KhatamButton)));

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(KhatamButton), new PropertyMetadata(0.0));

    public static readonly DependencyProperty IsRecordingProperty =
        DependencyProperty.Register(nameof(IsRecording), typeof(bool), typeof(KhatamButton), new PropertyMetadata(false));

    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(KhatamButton), new PropertyMetadata(false));

    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(KhatamButton), new PropertyMetadata(""));

    /// <summary>Microphone level, 0..1.</summary>
    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public bool IsRecording { get => (bool)GetValue(IsRecordingProperty); set => SetValue(IsRecordingProperty, value); }
    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    public string StatusText { get => (string)GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }
}
