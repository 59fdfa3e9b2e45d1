/*
 * Shows where the app's local components are stored, lets the user pick a destination and move the
 * components there, and can remove the bundled CUDA runtime. The constructor fills the destination
 * box and calls RefreshStorageState, which asks the storage service for the current state and
 * rebuilds the rows bound to the components list. Both long-running button handlers follow one
 * order: confirm with the user, mark the window busy, await the service, show its message, refresh
 * the rows, and finally clear the busy state. While busy, the window refuses to close.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using VoiceType.Services;

namespace VoiceType;

public partial class ModelStorageWindow : Window
{
    private readonly LocalStorageManagementService _storageService;
    /// <summary>
    /// Set only through SetOperationState. It blocks closing and makes a repeated CUDA-removal
    /// click just refresh the rows.
    /// </summary>
    private bool _operationInProgress;

    private static Brush NeutralBrush => ThemeService.GetBrush("SubtleTextBrush");
    private static Brush RelocatedBrush => ThemeService.GetBrush("AccentTextBrush");

    /// <summary>
    /// One row of the components list. The delete-button visibility and tooltip carry values only
    /// for the cuda-runtime row.
    /// </summary>
    private sealed record ComponentStorageDisplayItem(
        string DisplayName,
        string Detail,
        string LocationText,
        string StatusText,
        Brush StatusBrush,
        Visibility DeleteButtonVisibility,
        string DeleteButtonToolTip);

    public ModelStorageWindow(LocalStorageManagementService storageService)
    {
        _storageService = storageService;
        InitializeComponent();
        DestinationTextBox.Text = storageService.GetDefaultStorageDestination();
        RefreshStorageState();
    }

    private void RefreshStorageState()
    {
        LocalComponentsStorageState state = _storageService.GetLocalComponentsStorageState();
        // With no relocated folders the title says everything is in standard places; otherwise it
        // shows a count, for example 2 of 5 components.
        StorageStateTitleText.Text = L(state.RelocatedCount == 0
            ? "Все каталоги находятся в стандартных расположениях"
            : (LocalizationService.IsEnglish
                ? $"Folders moved through symbolic links: {state.RelocatedCount} of {state.Components.Count}"
                : $"Через символические ссылки вынесено каталогов: {state.RelocatedCount} из {state.Components.Count}"));

        // The speech-models and voice-activity components are merged into a single "Models" row
        // instead of each getting its own.
        LocalStorageComponentState[] modelComponents = state.Components
            .Where(component => component.Id is "speech-models" or "voice-activity")
            .ToArray();
        var items = new List<ComponentStorageDisplayItem>();
        if (modelComponents.Length > 0)
        {
            // Sizes are summed, so two models of 0 bytes each produce the "not installed" text
            // instead of a size.
            long modelBytes = modelComponents.Sum(component => component.Bytes);
            // The merged row has empty status text and a hidden delete button; its location lists
            // one line per model, and it turns accent-coloured if any model folder is relocated.
            items.Add(new ComponentStorageDisplayItem(
                L("Модели"),
                modelBytes > 0 ? L(StorageSizeFormatter.Format(modelBytes)) : L("Модели не установлены"),
                string.Join(Environment.NewLine, modelComponents.Select(ModelLocationText)),
                string.Empty,
                modelComponents.Any(component => component.IsRelocated)
                    ? RelocatedBrush
                    : NeutralBrush,
                Visibility.Collapsed,
                string.Empty));
        }

        // Every other component gets its own row. Except also drops duplicate entries, because it
        // returns distinct elements.
        items.AddRange(state.Components
            .Except(modelComponents)
            .Select(component => new ComponentStorageDisplayItem(
                L(component.DisplayName),
                L(component.Detail),
                LocationText(component),
                L(component.IsRelocated
                    ? "ссылка на каталог"
                    : component.IsPresent
                        ? "стандартная папка"
                        : "не установлен"),
                component.IsRelocated
                    ? RelocatedBrush
                    : NeutralBrush,
                component.Id == "cuda-runtime" && _storageService.CanRemoveBundledCuda
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                component.Id == "cuda-runtime"
                    ? L(_storageService.BundledCudaRemovalToolTip)
                    : string.Empty)));
        ComponentsItemsControl.ItemsSource = items;
    }

    /// <summary>
    /// A relocated component shows its physical directory, the link target; a component in its
    /// standard place shows its logical directory.
    /// </summary>
    private static string LocationText(LocalStorageComponentState component)
        => component.IsRelocated
            ? LocalizationService.Get("Ui0332", component.PhysicalDirectory)
            : LocalizationService.Get("Ui0333", component.LogicalDirectory);

    private static string ModelLocationText(LocalStorageComponentState component)
    {
        string text = LocationText(component);
        // A missing model also gets its detail appended, and the voice-activity line is prefixed
        // with the VAD name.
        if (!component.IsPresent)
            text += $" · {L(component.Detail)}";

        return component.Id == "voice-activity"
            ? $"Silero VAD · {text}"
            : text;
    }

    private async void RemoveBundledCudaButton_Click(object sender, RoutedEventArgs e)
    {
        // A click that arrives while busy, or after removal stopped being possible, only refreshes
        // the rows so the button state catches up.
        if (_operationInProgress || !_storageService.CanRemoveBundledCuda)
        {
            RefreshStorageState();
            return;
        }

        string size = StorageSizeFormatter.Format(_storageService.BundledCudaSizeBytes);
        // No is the default answer, so dismissing the dialog does not delete anything.
        MessageBoxResult confirmation = ThemedMessageBox.Show(this,
            LocalizationService.Get("CudaRemoveBundledConfirmation",
                AppPaths.CudaRuntime.ToolkitVersion, L(size)),
            L("Удаление встроенной CUDA"), MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
            return;

        SetOperationState(true, L("Удаляем встроенную копию CUDA с повышением прав…"));
        try
        {
            LocalStorageMaintenanceResult result = await _storageService
                .RemoveBundledCudaAsync();
            OperationStatusText.Text = L(result.Message);
            RefreshStorageState();
            ThemedMessageBox.Show(this, L(result.Message), L("Хранилище компонентов"),
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            // Passing the current status text keeps the result message visible after the busy
            // state ends; the finally block re-enables the controls even if the await throws.
            SetOperationState(false, OperationStatusText.Text);
        }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the nearest folder that already exists on the path typed in the box.
        string? initialDirectory = TryGetExistingParent(DestinationTextBox.Text);
        var dialog = new OpenFolderDialog
        {
            Title = L("Выберите папку для хранилища VoiceType"),
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(initialDirectory))
            dialog.InitialDirectory = initialDirectory;

        if (dialog.ShowDialog(this) == true)
        {
            // A VoiceType subfolder is appended unless the chosen folder already has that name,
            // ignoring case. For example, D:\Models becomes D:\Models\VoiceType, while
            // D:\voicetype stays as it is.
            DestinationTextBox.Text = Path.GetFileName(dialog.FolderName)
                .Equals("VoiceType", StringComparison.OrdinalIgnoreCase)
                ? dialog.FolderName
                : Path.Combine(dialog.FolderName, "VoiceType");
        }
    }

    private async void RelocateButton_Click(object sender, RoutedEventArgs e)
    {
        // Relocation is refused while the bundled CUDA runtime backs the NVIDIA GPU backend,
        // because its DLLs are loaded in memory.
        if (AppPaths.CudaRuntime.Source == CudaRuntimeSource.Bundled &&
            WhisperRuntimeConfigurator.EffectiveBackend == Models.ComputeBackend.NvidiaGpu)
        {
            ThemedMessageBox.Show(L(
                "Сейчас VoiceType использует встроенный CUDA runtime, и его DLL загружены в память. " +
                "Временно выберите процессор или Vulkan, сохраните настройки, перезапустите VoiceType и повторите перенос."),
                L("CUDA runtime используется"), MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }

        string destination = DestinationTextBox.Text.Trim();
        // Relative paths are rejected, including drive-relative ones such as "C:Models", which are
        // not fully qualified.
        if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination))
        {
            ThemedMessageBox.Show(L("Укажите полный путь, например D:\\NeuralModels\\VoiceType."),
                L("Хранилище компонентов"), MessageBoxButton.OK,
                MessageBoxImage.Warning, MessageBoxResult.None);
            return;
        }

        // The state is read again here so the confirmation shows the current total size.
        LocalComponentsStorageState state = _storageService.GetLocalComponentsStorageState();
        MessageBoxResult confirmation = ThemedMessageBox.Show(
            LocalizationService.Get("StorageRelocateConfirmation",
                destination, L(StorageSizeFormatter.Format(state.TotalBytes))),
            L("Перенос локальных компонентов"), MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
            return;

        SetOperationState(true, L("Копируем и проверяем компоненты. Не закрывайте VoiceType…"));
        try
        {
            LocalStorageMaintenanceResult result = await _storageService.RelocateComponentsAsync(destination);
            OperationStatusText.Text = L(result.Message);
            RefreshStorageState();
            ThemedMessageBox.Show(L(result.Message), L("Хранилище компонентов"),
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning,
                MessageBoxResult.None);
        }
        finally
        {
            SetOperationState(false, OperationStatusText.Text);
        }
    }

    /// <summary>
    /// Apart from setting the flag and status text, this enables or disables the input controls and
    /// the components list together, and shows the progress bar only while busy.
    /// </summary>
    private void SetOperationState(bool inProgress, string status)
    {
        _operationInProgress = inProgress;
        OperationStatusText.Text = status;
        OperationProgressBar.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        DestinationTextBox.IsEnabled = !inProgress;
        BrowseButton.IsEnabled = !inProgress;
        RelocateButton.IsEnabled = !inProgress;
        ComponentsItemsControl.IsEnabled = !inProgress;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_operationInProgress)
            Close();
    }

    /// <summary>
    /// Cancels any close while an operation is in progress, including the title-bar close, not just
    /// the Close button.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_operationInProgress)
            e.Cancel = true;

        base.OnClosing(e);
    }

    /// <summary>
    /// Walks up from the typed path until a directory exists. For example, D:\A\B\VoiceType gives
    /// D:\A when only D:\A exists. Returns null when no ancestor exists or when the path cannot be
    /// resolved, such as empty or invalid text that makes GetFullPath throw.
    /// </summary>
    private static string? TryGetExistingParent(string path)
    {
        try
        {
            string current = Path.GetFullPath(path.Trim());
            while (!Directory.Exists(current))
            {
                current = Path.GetDirectoryName(current) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(current))
                    return null;
            }
            return current;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shorthand for translating the Russian source strings used throughout the window.
    /// </summary>
    private static string L(string text) => LocalizationService.Translate(text);
}
