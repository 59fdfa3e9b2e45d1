/*
 * Shows a themed replacement for a standard message box. The constructor turns the requested
 * button set into styled buttons, picks which button is the default and which one Escape triggers,
 * and sizes the window to fit the screen. Result starts as the close result for the button set and
 * changes only when a button is clicked. Closing the window any other way therefore reports that
 * close result.
 */
using System.Windows;
using System.Windows.Controls;
using VoiceType.Services;

namespace VoiceType;

public partial class MessageDialogWindow : Window
{
    public MessageBoxResult Result { get; private set; }

    public MessageDialogWindow(
        string message, string caption, MessageBoxButton buttons,
        MessageBoxImage image, MessageBoxResult defaultResult)
    {
        InitializeComponent();
        Title = caption;
        MessageText.Text = message;
        // Clamps the work-area height minus 48 into the range 240 to 680. A 1040-high work area
        // gives 680 and leaves 524 for the text, while a 200-high one gives 240 and the text gets
        // the floor of 100.
        MaxHeight = Math.Min(680, Math.Max(240, SystemParameters.WorkArea.Height - 48));
        MessageText.MaxHeight = Math.Max(100, MaxHeight - 156);

        var choices = ThemedMessageBox.GetResults(buttons);
        Result = ThemedMessageBox.GetCloseResult(buttons);
        // A default that is not among the offered buttons falls back to the first choice.
        if (!choices.Contains(defaultResult)) defaultResult = choices[0];

        foreach (var choice in choices)
        {
            var primary = choice == MessageBoxResult.OK || choice == MessageBoxResult.Yes;
            var button = new Button
            {
                Content = choice switch
                {
                    MessageBoxResult.Yes => LocalizationService.Get("DialogYes"),
                    MessageBoxResult.No => LocalizationService.Get("DialogNo"),
                    MessageBoxResult.Cancel => LocalizationService.Get("Ui0058"),
                    _ => "OK"
                },
                Style = (Style)FindResource(primary ? "PrimaryButtonStyle" : "SecondaryButtonStyle"),
                Height = 40,
                MinWidth = 96,
                Padding = new Thickness(18, 0, 18, 0),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == defaultResult,
                IsCancel = choice == Result,
            };
            // Escape and the title-bar close leave the initial close result in place, while a
            // click records its own choice before closing.
            button.Click += (_, _) => { Result = choice; Close(); };
            ButtonsPanel.Children.Add(button);
            // Focus waits until Loaded and is skipped when the window opens without activation, so
            // the dialog does not take focus away from another window.
            if (choice == defaultResult)
                Loaded += (_, _) => { if (ShowActivated) button.Focus(); };
        }

        if (image == MessageBoxImage.None)
        {
            SymbolBadge.Visibility = Visibility.Collapsed;
            return;
        }
        if (image is MessageBoxImage.Warning or MessageBoxImage.Error)
        {
            SymbolText.Text = "!";
            SymbolText.SetResourceReference(TextBlock.ForegroundProperty,
                image == MessageBoxImage.Error ? "DangerBrush" : "WarningBrush");
            SymbolBadge.SetResourceReference(Border.BackgroundProperty, "WarningSurfaceBrush");
            return;
        }
        SymbolText.Text = image == MessageBoxImage.Question ? "?" : "i";
    }
}
