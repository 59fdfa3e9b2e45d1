/*
 * Provides a searchable popup list for choosing an output language. When the popup opens, the
 * search box is cleared, the list is refilled, the entry matching the bound view model's current
 * code is selected, and focus moves to the search box. Typing refilters the list, arrow keys move
 * the selection with wraparound, and Enter or a click closes the popup and raises Picked with the
 * chosen code.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.ViewModels;

namespace ZalvaRo.Windows.Views;

public partial class LanguagePicker : System.Windows.Controls.UserControl
{
    public event Action<string>? Picked;

    public LanguagePicker() => InitializeComponent();

    /// <summary>
    /// Reads the current code from whichever supported view model is bound; any other data context
    /// yields an empty string.
    /// </summary>
    private string CurrentCode
    {
        get
        {
            MainViewModel? main = DataContext as MainViewModel;
            if (main is not null)
            {
                return main.Language ?? "";
            }

            HistoryViewModel? history = DataContext as HistoryViewModel;
            if (history is not null)
            {
                return history.LanguageCode;
            }

            return "";
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        Search.Text = "";
        Refresh();
        // Runs after Refresh so it replaces the default first-item selection; if no code matches,
        // nothing stays selected.
        List.SelectedItem = List.Items.Cast<OutputLanguage>().FirstOrDefault(l => l.Code == CurrentCode);
        if (List.SelectedItem is not null)
        {
            List.ScrollIntoView(List.SelectedItem);
        }
        // Focus is queued at Input priority rather than set immediately, so it runs after the
        // popup finishes opening.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Func<System.Windows.IInputElement?>(() => System.Windows.Input.Keyboard.Focus(Search)));
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var matches = OutputLanguages.Search(Search.Text, false);
        List.ItemsSource = matches;
        // Preselecting the first match lets Enter pick it at once; -1 clears the selection when
        // nothing matches.
        List.SelectedIndex = matches.Count > 0 ? 0 : -1;
        Empty.Visibility = matches.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void OnSearchKey(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        int count = List.Items.Count;
        switch (e.Key)
        {
            case Key.Enter:
                if (List.SelectedItem is OutputLanguage target)
                {
                    Pick(target);
                }
                e.Handled = true;
                break;
            case Key.Down:
                if (count > 0)
                {
                    // Wraps forward: with 3 items, index 2 becomes 0.
                    List.SelectedIndex = (List.SelectedIndex + 1) % count;
                    List.ScrollIntoView(List.SelectedItem);
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (count > 0)
                {
                    // Adding count before the modulo keeps the result non-negative: with 3 items,
                    // (0 - 1 + 3) % 3 = 2, the last item.
                    List.SelectedIndex = (List.SelectedIndex - 1 + count) % count;
                    List.ScrollIntoView(List.SelectedItem);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                Pop.IsOpen = false;
                Toggle.Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnListClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its item container, so clicks on empty list space pick
        // nothing.
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(
                List, e.OriginalSource as System.Windows.DependencyObject) is ListBoxItem { DataContext: OutputLanguage language })
        {
            Pick(language);
        }
    }

    private void Pick(OutputLanguage language)
    {
        Pop.IsOpen = false;
        Picked?.Invoke(language.Code);
    }
}
