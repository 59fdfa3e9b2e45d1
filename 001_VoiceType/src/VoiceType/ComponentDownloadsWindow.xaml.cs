/*
 * Lists the speech models and GPU backend packages, shows their install state and remaining
 * download size, and downloads what the user picks. The constructor builds both lists, and
 * RefreshActions recomputes byte totals and button states whenever a checkbox changes. The
 * download buttons gather rows into DownloadAsync, which runs inside RunAsync. RunAsync keeps one
 * cancellable operation in _operation. The Close button and window closing cancel that operation.
 * If the operation reports that a restart was accepted, the application shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using VoiceType.Models;
using VoiceType.Services;
using MessageBox = VoiceType.Services.ThemedMessageBox;

namespace VoiceType;

public partial class ComponentDownloadsWindow : Window
{
    /// <summary>
    /// Device flags from construction. They decide which backend rows are marked unavailable and
    /// which are checked by default.
    /// </summary>
    private readonly bool _hasCuda;
    private readonly bool _hasVulkan;
    /// <summary>
    /// Non-null exactly while RunAsync is running. It acts as the single-operation guard, and
    /// progress callbacks and closing logic test it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set when the user closes the window mid-download, so RunAsync closes the window once
    /// cancellation has unwound.
    /// </summary>
    private bool _closingAfterDownload;

    /// <summary>
    /// Reuses an already open instance instead of creating a second one.
    /// </summary>
    internal static void Open(System.Windows.Window owner)
    {
        var existing = Application.Current.Windows.OfType<ComponentDownloadsWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        var window = new ComponentDownloadsWindow { Owner = owner };
        WindowPositioningService.CenterOnOwnerMonitor(window, owner);
        window.Show();
    }

    internal static string InstalledModelSummary()
    {
        // Builds a fresh ModelManager for each catalog entry just to read whether it is ready.
        var installed = SpeechModelCatalog.All.Count(model => new ModelManager(model.Value).IsModelReady);
        return LocalizationService.Get("ComponentModelsInstalled", installed, SpeechModelCatalog.All.Count);
    }

    /// <summary>
    /// Bytes is what still has to be downloaded, and 0 means installed or not downloadable.
    /// IsSelected is the only mutable property, and a null selection starts unchecked.
    /// </summary>
    public sealed class DownloadRow<T>(T item, string name, string status, long bytes, bool? selected,
        string? help = null, bool canSelect = true)
    {
        public T Item { get; } = item;
        public string Name { get; } = name;
        public string Status { get; } = status;
        public long Bytes { get; } = bytes;
        public string? Help { get; } = help;
        public bool CanSelect { get; } = canSelect;
        public bool IsSelected { get; set; } = selected ?? false;
    }

    /// <summary>
    /// Falls back to an empty array before ItemsSource is assigned, so RefreshActions works during
    /// construction.
    /// </summary>
    private DownloadRow<ModelManager>[] ModelRows => ModelList.ItemsSource as DownloadRow<ModelManager>[] ?? [];
    private DownloadRow<IReadOnlyList<GpuDownloadPackage>>[] BackendRows =>
        BackendList.ItemsSource as DownloadRow<IReadOnlyList<GpuDownloadPackage>>[] ?? [];

    /// <summary>
    /// Detects devices for the real window. The two-flag constructor lets callers supply the flags
    /// directly.
    /// </summary>
    internal ComponentDownloadsWindow()
        : this(GpuDeviceDetector.GetDevices(ComputeBackend.NvidiaGpu).Count > 0,
            GpuDeviceDetector.GetDevices(ComputeBackend.VulkanGpu).Count > 0)
    {
    }

    private readonly ModelManager[] _models =
        SpeechModelCatalog.All.Select(model => new ModelManager(model.Value)).ToArray();

    internal ComponentDownloadsWindow(bool hasCuda, bool hasVulkan)
    {
        _hasCuda = hasCuda;
        _hasVulkan = hasVulkan;
        // Must run before the Refresh calls, which touch named controls.
        InitializeComponent();
        LocalizationService.Apply(this);
        Title = LocalizationService.Get("ComponentDownloadsTitle");
        BackendTitle.Text = LocalizationService.Get("ComponentGpuBackendTitle");
        RefreshModels();
        RefreshBackends();
        RefreshActions();
    }

    private void RefreshModels()
    {
        // Null on the first build, so defaults apply. On later rebuilds it carries the user's
        // checkmarks over, keyed by the descriptor's Value.
        var previous = ModelList.ItemsSource is null ? null :
            ModelRows.Where(row => row.IsSelected).Select(row => row.Item.Descriptor.Value).ToHashSet();
        var installed = 0;
        string? unavailableStorage = null;
        ModelList.ItemsSource = _models.Select(manager =>
        {
            var model = manager.Descriptor;
            var ready = manager.IsModelReady;
            var unavailable = ready ? null : manager.UnavailableRelocatedStorage;
            if (ready) installed++;
            // Keeps only the first unavailable storage location found, for the status line.
            unavailableStorage ??= unavailable;
            var name = model.Engine == SpeechRecognitionEngine.Whisper
                ? $"Whisper {model.DisplayName}"
                : model.DisplayName;
            // A model that is ready or stored in an unavailable location gets 0 bytes. On first
            // build a model is checked only if not installed. Later a just-downloaded model may
            // stay checked but adds nothing, since its Bytes is 0.
            return new DownloadRow<ModelManager>(manager, name, ready ? LocalizationService.Get("ComponentInstalled") :
                unavailable is null ? FormatSize(model.DownloadSizeBytes) : LocalizationService.Get("Ui0114"),
                ready || unavailable is not null ? 0 : model.DownloadSizeBytes,
                previous?.Contains(model.Value) ?? !ready,
                canSelect: unavailable is null);
        }).ToArray();
        ModelStatus.Text = LocalizationService.Get("ComponentModelsInstalled", installed, _models.Length);
        if (unavailableStorage is not null)
            ModelStatus.Text += " · " + LocalizationService.Get("ComponentDownloadStorageUnavailable", unavailableStorage);
    }

    private void RefreshBackends()
    {
        // Selection is remembered by row Name with ordinal comparison, because the package lists
        // are rebuilt each time.
        var selected = BackendList.ItemsSource is null ? null :
            BackendRows.Where(row => row.IsSelected).Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        BackendList.ItemsSource = CreateBackendRows(_hasCuda, _hasVulkan, AppPaths.ApplicationDirectory,
            AppPaths.BundledCudaLocation, selected);
    }

    /// <summary>
    /// Static and parameterised by flags and paths, so rows can be built without a window. Produces
    /// four engine/backend rows followed by one CUDA library row.
    /// </summary>
    internal static DownloadRow<IReadOnlyList<GpuDownloadPackage>>[] CreateBackendRows(bool hasCuda,
        bool hasVulkan, string applicationDirectory, StorageDirectoryResolution cudaStorage,
        HashSet<string>? selected = null, IEnumerable<string>? toolkitRoots = null)
    {
        var rows = new List<DownloadRow<IReadOnlyList<GpuDownloadPackage>>>();
        var installed = LocalizationService.Get("ComponentInstalled");
        var unavailable = LocalizationService.Get("ComponentGpuBackendUnavailable");
        // A row's size is the sum of its package sizes. A previous selection set wins over the
        // recommended default.
        void AddBackend(string name, string status, IReadOnlyList<GpuDownloadPackage> packages,
            bool recommended, string? help = null, bool canSelect = true) =>
            rows.Add(new DownloadRow<IReadOnlyList<GpuDownloadPackage>>(
                packages, name, status, packages.Sum(package => package.Source.Bytes), selected?.Contains(name) ?? recommended, help, canSelect));

        // Row order is Parakeet CUDA, Whisper CUDA, Parakeet Vulkan, Whisper Vulkan.
        foreach (var compute in new[] { ComputeBackend.NvidiaGpu, ComputeBackend.VulkanGpu })
        {
            var backendAvailable = compute == ComputeBackend.NvidiaGpu ? hasCuda : hasVulkan;
            foreach (var speechEngine in new[] { SpeechRecognitionEngine.Parakeet, SpeechRecognitionEngine.Whisper })
            {
                var name = (speechEngine == SpeechRecognitionEngine.Parakeet ? "Parakeet" : "Whisper") +
                    (compute == ComputeBackend.NvidiaGpu ? " · CUDA" : " · Vulkan");
                var missing = GpuComponentDownloads.GetMissingBackend(
                    applicationDirectory, speechEngine, compute);
                var status = missing is null ? installed : FormatSize(missing.Source.Bytes);
                // A missing backend on a machine without that device gets the unavailable prefix
                // but stays selectable. It is recommended only when the device exists and
                // something is missing.
                if (missing is not null && !backendAvailable) status = unavailable + " · " + status;
                AddBackend(name, status, missing is null ? [] : [missing],
                    backendAvailable && missing is not null);
            }
        }

        var cudaName = LocalizationService.Get("ComponentCudaTitle");
        var cudaTooltip = LocalizationService.Get("ComponentCudaTooltip");
        var missingCuda = GpuComponentDownloads.CheckCudaLibraries(
            applicationDirectory, cudaStorage.EffectiveDirectory, toolkitRoots);
        // CUDA libraries have three cases: already present, storage target unavailable (not
        // selectable, no packages), or downloadable.
        if (missingCuda.FilesReady)
        {
            AddBackend(cudaName, installed, [], false, cudaTooltip);
        }
        else if (cudaStorage.UnavailableTarget is not null)
        {
            AddBackend(cudaName, LocalizationService.Get("Ui0114"), [],
                false, cudaTooltip, canSelect: false);
        }
        else
        {
            var cudaStatus = $"{GpuComponentDownloads.CudaToolkitVersion} · " +
                FormatSize(missingCuda.Packages.Sum(package => package.Source.Bytes));
            // With no CUDA device the row gets the unavailable prefix. If a system toolkit is
            // ready it is labelled as such and not recommended. Otherwise only the version and
            // size are shown.
            var cudaRowStatus = !hasCuda ? unavailable + " · " + cudaStatus :
                missingCuda.ToolkitReady ? LocalizationService.Get("ComponentCudaSystem") + " · " + cudaStatus :
                cudaStatus;
            AddBackend(cudaName, cudaRowStatus, missingCuda.Packages,
                hasCuda && !missingCuda.ToolkitReady, cudaTooltip);
        }
        return rows.ToArray();
    }

    private void RefreshActions()
    {
        // True when no operation is running, so buttons and lists are enabled only while idle.
        var idle = _operation is null;
        // Only models count toward the All total, matching AllButton_Click, which passes no
        // backend packages.
        var allBytes = ModelRows.Sum(row => row.Bytes);
        var selectedBytes = ModelRows.Where(row => row.IsSelected).Sum(row => row.Bytes) +
            BackendRows.Where(row => row.IsSelected).Sum(row => row.Bytes);
        // Buttons need the window to be idle and a non-zero amount to download.
        SelectedButton.IsEnabled = idle && selectedBytes > 0;
        AllButton.IsEnabled = idle && allBytes > 0;
        ModelList.IsEnabled = idle;
        BackendList.IsEnabled = idle;
        SetLabel(SelectedButton, "ComponentDownloadSelected", selectedBytes);
        SetLabel(AllButton, "ComponentDownloadAll", allBytes);
    }

    private static void SetLabel(Button button, string key, long bytes)
        => button.Content = LocalizationService.Get(key) + (bytes > 0 ? " · " + FormatSize(bytes) : "");

    private static string FormatSize(long bytes)
    {
        // Uses decimal units. For example, 1_500_000_000 gives "1.50" GB and 250_000_000 gives
        // "250" MB, while 400_000 rounds to "0" MB. The decimal separator follows the current
        // culture.
        var gb = bytes >= 1_000_000_000;
        var value = bytes / (gb ? 1_000_000_000d : 1_000_000d);
        return value.ToString(gb ? "0.00" : "0") + " " + LocalizationService.Get(gb ? "ComponentUnitsGb" : "ComponentUnitsMb");
    }

    private void DownloadCheck_Changed(object sender, RoutedEventArgs e) => RefreshActions();

    private async void AllButton_Click(object sender, RoutedEventArgs e)
    {
        await DownloadAsync(ModelRows.Where(row => row.Bytes > 0).ToArray(), []);
    }

    private async void SelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Unselectable backend rows are excluded. Rows with empty package lists contribute nothing
        // to the flattened list.
        await DownloadAsync(ModelRows.Where(row => row.Bytes > 0 && row.IsSelected).ToArray(),
            BackendRows.Where(row => row.CanSelect && row.IsSelected).SelectMany(row => row.Item).ToArray());
    }

    /// <summary>
    /// When nothing is queued, it returns without entering RunAsync, so no progress UI flashes.
    /// </summary>
    private Task DownloadAsync(DownloadRow<ModelManager>[] models, IReadOnlyList<GpuDownloadPackage> packages)
        => models.Length == 0 && packages.Count == 0 ? Task.CompletedTask :
            RunAsync(async token =>
            {
                var failures = new List<string>();
                foreach (var row in models)
                {
                    // Cancellation is checked between models as well as inside each download.
                    token.ThrowIfCancellationRequested();
                    ProgressText.Text = row.Name;
                    try
                    {
                        // After each successful model, the main window's model list is refreshed
                        // if it is the app's MainWindow.
                        await row.Item.DownloadAsync(MakeProgress(row.Name), token);
                        if (Application.Current.MainWindow is MainWindow main)
                            main.RefreshDownloadedModels();
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        // A failed model is recorded and the loop moves on. Cancellation is not
                        // caught here, so it reaches RunAsync.
                        failures.Add($"{row.Name} · {error.Message}");
                    }
                    // Rebuilding after each model updates its status while preserving the other
                    // checkmarks.
                    RefreshModels();
                    RefreshActions();
                }
                var restart = false;
                if (packages.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // The callback asks the user about restarting, and that answer becomes the
                    // operation's result.
                    restart = await GpuComponentDownloads.InstallAsync(packages,
                        MakeProgress(BackendTitle.Text), () =>
                            MessageBox.Show(this, LocalizationService.Get("ComponentDownloadRestart"), Title,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
                        token);
                    // Skipped on restart because the application is about to shut down.
                    if (!restart) RefreshBackends();
                }
                // Failures take priority. A backend-only run ends with empty text, since there is
                // no model summary.
                ProgressText.Text = failures.Count > 0 ? string.Join(Environment.NewLine, failures) :
                    models.Length == 0 ? "" : LocalizationService.Get("ComponentDownloadCompleted");
                return restart;
            });

    private IProgress<ModelDownloadProgress> MakeProgress(string name)
        => new Progress<ModelDownloadProgress>(value =>
        {
            // Progress posts to the UI context asynchronously, so a late report could arrive after
            // the run ends. This check keeps such a report from overwriting the final message.
            if (_operation is null) return;
            ProgressBar.Value = Math.Clamp(value.Percentage, 0, 100);
            // An unknown total size is shown as 0.
            ProgressText.Text = $"{name} · {FormatSize(value.DownloadedBytes)} / {FormatSize(value.TotalBytes ?? 0)}";
        });

    private async Task RunAsync(Func<CancellationToken, Task<bool>> operation)
    {
        // Ignores a second start while one is running.
        if (_operation is not null) return;
        // Disposed on exit, after the finally block has already cleared _operation.
        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        // While running, the Close button acts as pause by cancelling the token.
        CloseButton.Content = LocalizationService.Get("ComponentDownloadPause");
        ProgressBar.Value = 0;
        ProgressBar.Visibility = System.Windows.Visibility.Visible;
        RefreshActions();
        var restart = false;
        try { restart = await operation(cancellation.Token); }
        catch (OperationCanceledException) { ProgressText.Text = LocalizationService.Get("ComponentDownloadPaused"); }
        catch (Exception error) { ProgressText.Text = LocalizationService.Get("ComponentDownloadError", error.Message); }
        finally
        {
            _operation = null;
            // Restores the idle label through the translation lookup.
            CloseButton.Content = LocalizationService.Translate("Закрыть");
            ProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            RefreshActions();
        }
        // Shutdown or close happens only after cleanup. Close now passes OnClosing because
        // _operation is null.
        if (restart)
            Application.Current.Shutdown(0);
        else if (_closingAfterDownload)
            Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operation is not null) _operation.Cancel();
        else Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing during an operation is deferred. The window cancels the operation and closes
        // itself from RunAsync afterwards.
        if (_operation is not null)
        {
            _closingAfterDownload = true;
            _operation.Cancel();
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

}
