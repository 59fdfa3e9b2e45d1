/*
 * Lets the user edit a custom dictionary in a grid, where each row has a preferred text and a
 * semicolon-separated list of recognition variants. The window loads entries from the dictionary
 * service, flattening each variant list into one string, and splits that string back into entries
 * when saving or previewing. Before any action that reads or reshapes the rows, the grid's pending
 * edit is committed. After each change, the window recomputes the entry counts and a summary of
 * how the current speech model will use the dictionary.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType;

/// <summary>
/// A grid row keeps the variants as one string, so blank and whitespace-only pieces only disappear
/// when the string is split on save, preview or count.
/// </summary>
public sealed class CustomDictionaryEditorRow
{
    public string PreferredText { get; set; } = string.Empty;
    public string RecognitionVariants { get; set; } = string.Empty;
}

public partial class CustomDictionaryWindow : Window
{
    private readonly CustomDictionaryService _dictionaryService;

    public ObservableCollection<CustomDictionaryEditorRow> Entries { get; }

    public CustomDictionaryWindow(CustomDictionaryService dictionaryService)
    {
        _dictionaryService = dictionaryService;
        // Entries has no change notification, so it must be filled before DataContext is set
        // further down, or the grid would bind to nothing.
        Entries = new ObservableCollection<CustomDictionaryEditorRow>(
            dictionaryService.GetEntries().Select(entry => new CustomDictionaryEditorRow
            {
                PreferredText = entry.PreferredText,
                RecognitionVariants = string.Join("; ", entry.RecognitionVariants)
            }));
        InitializeComponent();
        DataContext = this;
        DictionaryPathText.Text = LocalizationService.Translate(LocalizationService.IsEnglish
            ? "File: " + dictionaryService.FilePath
            : "Файл: " + dictionaryService.FilePath);
        // An empty dictionary still shows one blank editable row, and Save passes that row on to
        // the service like any other.
        if (Entries.Count == 0)
        {
            Entries.Add(new CustomDictionaryEditorRow());
        }

        UpdateStatistics();
    }

    private void AddEntryButton_Click(object sender, RoutedEventArgs e)
    {
        // The cell is committed first and then the row, so typed text reaches the bound row object
        // before the collection changes.
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var row = new CustomDictionaryEditorRow();
        Entries.Add(row);
        DictionaryGrid.SelectedItem = row;
        DictionaryGrid.ScrollIntoView(row);
        // Setting the current cell to the first column before BeginEdit opens the new row for
        // typing at once.
        DictionaryGrid.CurrentCell = new DataGridCellInfo(row, DictionaryGrid.Columns[0]);
        DictionaryGrid.BeginEdit();
        UpdateStatistics();
    }

    private void DeleteEntryButton_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItems is copied with ToArray because removing rows from Entries changes the
        // selection while it is being walked.
        foreach (var row in DictionaryGrid.SelectedItems.OfType<CustomDictionaryEditorRow>().ToArray())
        {
            Entries.Remove(row);
        }

        // Deleting every row leaves one blank row, keeping the grid editable.
        if (Entries.Count == 0)
        {
            Entries.Add(new CustomDictionaryEditorRow());
        }

        UpdateStatistics();
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedEntry(-1);
    }

    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedEntry(1);
    }

    private void MoveSelectedEntry(int offset)
    {
        if (DictionaryGrid.SelectedItem is not CustomDictionaryEditorRow row)
        {
            return;
        }

        DictionaryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // An index of -1 means the selected item is not in Entries, and that case is rejected
        // below.
        var index = Entries.IndexOf(row);
        var targetIndex = index + offset;
        // Moves past either end do nothing: the top row at index 0 with offset -1 gives target -1,
        // and the bottom row with offset 1 gives Count.
        if (index < 0 || targetIndex < 0 || targetIndex >= Entries.Count)
        {
            return;
        }

        Entries.Move(index, targetIndex);
        UpdateStatistics();
        DictionaryGrid.SelectedItem = row;
        DictionaryGrid.ScrollIntoView(row);
    }

    private void DictionaryGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // The edited value is not yet written to the row when this event fires, so the recount is
        // queued on the dispatcher to run after the commit.
        Dispatcher.BeginInvoke(UpdateStatistics);
    }

    private void DictionaryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateStatistics();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            // Each variant string is split on ';' with trimming, and empty pieces are dropped, so
            // " a; ;b " becomes ["a", "b"].
            var entries = Entries.Select(row => new CustomDictionaryEntry(
                    row.PreferredText,
                    row.RecognitionVariants.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                .ToArray();
            _dictionaryService.SaveEntries(entries);
            // DialogResult is set only after a successful save, so on any exception the window
            // stays open for correction.
            DialogResult = true;
        }
        catch (InvalidDataException ex)
        {
            // An InvalidDataException message is shown on its own, while any other failure in the
            // block below gets a "could not be saved" prefix.
            ThemedMessageBox.Show(LocalizationService.Translate(ex.Message), LocalizationService.Translate("Пользовательский словарь"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(LocalizationService.Translate(LocalizationService.IsEnglish
                    ? "The dictionary could not be saved.\n\n" + ex.Message
                    : "Не удалось сохранить словарь.\n\n" + ex.Message),
                LocalizationService.Translate("Пользовательский словарь"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Uses the same row-to-entry conversion as Save, so previews and prompt budgets reflect
    /// unsaved edits.
    /// </summary>
    private CustomDictionaryEntry[] ReadEditorEntries()
    {
        return Entries.Select(row => new CustomDictionaryEntry(
                row.PreferredText,
                row.RecognitionVariants.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
            .ToArray();
    }

    private void PreviewReplacementButton_Click(object sender, RoutedEventArgs e)
    {
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DictionaryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            // The preview runs against the grid's current rows, not the saved file.
            var result = CustomDictionaryService.PreviewCorrection(ReplacementExampleText.Text, ReadEditorEntries());
            ReplacementResultText.Text = result.Text;
            UpdateStatistics();
        }
        catch (Exception ex)
        {
            ReplacementResultText.Text = LocalizationService.Translate(ex.Message);
        }
    }

    private void UpdateStatistics()
    {
        // Only rows with a preferred text count as entries, while variants are counted on every
        // row, so rows ("", "a;b") and ("X", "") show 1 entry and 2 variants.
        var entries = Entries.Count(row => !string.IsNullOrWhiteSpace(row.PreferredText));
        var variants = Entries.Sum(row => row.RecognitionVariants.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length);
        DictionaryStatisticsText.Text = LocalizationService.Translate(LocalizationService.IsEnglish
            ? $"Entries: {entries} · pronunciation variants: {variants}"
            : $"Записей: {entries} · вариантов произношения: {variants}");
        try
        {
            // If Application.Current is not App, the cast throws, and the catch below shows that
            // message instead.
            var settings = ((App)Application.Current).SettingsService;
            var model = settings.Session.SpeechModel;
            // The Auto model and Parakeet-engine models return early with fixed text, so only the
            // remaining engines compute a prompt budget.
            if (model == SpeechModel.Auto)
            {
                PromptBudgetText.Text = LocalizationService.Get("AutoDictionaryBehavior");
                return;
            }

            if (SpeechModelCatalog.Get(model).Engine == SpeechRecognitionEngine.Parakeet)
            {
                PromptBudgetText.Text = LocalizationService.Translate(LocalizationService.IsEnglish
                    ? "Parakeet applies exact dictionary replacements after recognition; this model does not use a Whisper prompt."
                    : "Parakeet применяет точные замены словаря после распознавания; подсказка Whisper этой моделью не используется.");
                return;
            }

            // This runs on every selection change and after each edit, each time building a
            // ModelManager and a prompt preview from the current rows, recognition language and
            // model path.
            var preview = CustomDictionaryService.BuildPromptPreview(ReadEditorEntries(), settings.Current.RecognitionLanguage, new ModelManager(model).ModelPath);
            PromptBudgetText.Text = preview.Error != null
                ? LocalizationService.Translate(preview.Error)
                : LocalizationService.Translate(LocalizationService.IsEnglish
                    ? $"Model prompt: {preview.IncludedEntries}/{preview.TotalEntries} entries · {preview.Tokens}/{preview.Capacity} tokens, including the base prompt."
                    : $"Подсказка модели: {preview.IncludedEntries} из {preview.TotalEntries} записей · {preview.Tokens} из {preview.Capacity} токенов, включая основной контекст.");
        }
        catch (Exception ex)
        {
            // Exceptions end here as text in the budget label, so the count text set above stays
            // and the event handlers calling this method do not fail.
            PromptBudgetText.Text = LocalizationService.Translate(ex.Message);
        }
    }
}
