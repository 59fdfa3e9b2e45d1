/*
 * Benchmarks speech models on the CPU and on each detected CUDA and Vulkan GPU, then shows the
 * results as a grid, a bar chart and a summary line. The constructor fills model labels, builds
 * one checkbox per device and enables only installed models. Starting a run turns every checked
 * device and checked, enabled model into a scenario and runs the scenarios one at a time through
 * BenchmarkService. Each result goes into the collection bound to the grid, and the chart is
 * redrawn after every result. The shared cancellation source marks a run in progress and is also
 * how the Cancel and Close buttons stop it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType;

public partial class BenchmarkWindow : Window
{
    private readonly BenchmarkService _benchmarkService;
    /// <summary>
    /// Bound to ResultsDataGrid and also the source for the chart, the clipboard report and the
    /// saved JSON report. It is cleared at the start of each run.
    /// </summary>
    private readonly ObservableCollection<BenchmarkResult> _results = new();
    /// <summary>
    /// Holds one entry per device checkbox, in the order shown. BuildScenarios reads it to know
    /// which backend and GPU each checked box stands for.
    /// </summary>
    private readonly List<BenchmarkDeviceChoice> _deviceChoices = [];
    /// <summary>
    /// Non-null only while a run is in progress, so it serves both as the re-entrancy guard and as
    /// the cancel handle. The start handler's finally block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _benchmarkCancellation;

    /// <summary>
    /// The two indices choose which GPU of each backend starts checked. If an index matches no
    /// detected device, the first device of that backend is checked instead.
    /// </summary>
    public BenchmarkWindow(int cudaGpuDeviceIndex, int vulkanGpuDeviceIndex)
    {
        InitializeComponent();
        InitializeModelNames();
        // Device checkboxes are added to BenchmarkDevicesPanel, which exists only after
        // InitializeComponent. That is why this runs after it.
        InitializeBenchmarkDevices(cudaGpuDeviceIndex, vulkanGpuDeviceIndex);
        _benchmarkService = new BenchmarkService();
        // Because the source is an ObservableCollection, the grid picks up each result as soon as
        // the run loop adds it.
        ResultsDataGrid.ItemsSource = _results;

        SampleInfoText.Text = L(LocalizationService.IsEnglish
            ? $"Built-in Russian recording · {_benchmarkService.AudioDurationSeconds:0.0} s · " +
              "16 kHz, mono · 1 warm-up + 5 measurements · median result"
            : $"Встроенная русская запись · {_benchmarkService.AudioDurationSeconds:0.0} с · " +
              "16 кГц, mono · 1 прогрев + 5 замеров · результат — медиана");
        ReportPathText.Text = L(LocalizationService.IsEnglish
            ? "Latest JSON report: " + _benchmarkService.LastReportPath
            : "Последний JSON-отчёт: " + _benchmarkService.LastReportPath);
        // On this first call SetModelAvailability stores the XAML-defined info text in each Tag,
        // before any "not installed" suffix is added.
        UpdateModelAvailability();
    }

    /// <summary>
    /// An async void handler: every exception from the run is caught below, so none escapes to the
    /// dispatcher.
    /// </summary>
    private async void StartBenchmarkButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second start while a run is still in progress.
        if (_benchmarkCancellation is not null)
            return;

        // Scenarios cover checked devices times checked models. For example, CPU and one CUDA GPU
        // with two models gives 4 scenarios: the CPU pair first, then the GPU pair.
        var scenarios = BuildScenarios();
        if (scenarios.Count == 0)
        {
            ThemedMessageBox.Show(
                L("Выберите хотя бы одно устройство и одну установленную модель."),
                L("Бенчмарк VoiceType"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.None);
            return;
        }

        _results.Clear();
        RefreshChart();
        EmptyResultsText.Visibility = Visibility.Visible;
        CopyReportButton.IsEnabled = false;
        // Created before SetRunningState enables the Cancel button, so a cancel click always finds
        // a source to cancel.
        _benchmarkCancellation = new CancellationTokenSource();
        SetRunningState(true);

        BenchmarkProgressBar.Maximum = scenarios.Count;
        BenchmarkProgressBar.Value = 0;
        var completed = 0;
        try
        {
            foreach (var scenario in scenarios)
            {
                var modelName = LocalizationService.Translate(scenario.Model.SettingsName);
                BenchmarkStatusText.Text = L(LocalizationService.IsEnglish
                    ? $"{GetScenarioDeviceName(scenario)} · {modelName}: loading, warm-up, and 5 measurements…"
                    : $"{GetScenarioDeviceName(scenario)} · {modelName}: загрузка, прогрев и 5 замеров…");
                // Shows the 1-based position of the scenario now running, e.g. "3 / 4" while the
                // third runs.
                BenchmarkStepText.Text = $"{completed + 1} / {scenarios.Count}";

                // Scenarios run in sequence, never in parallel. A result with Success false is
                // still added and shown as a failure row, while a thrown exception ends the whole
                // loop.
                var result = await _benchmarkService.RunAsync(scenario, _benchmarkCancellation.Token);
                _results.Add(result);
                completed++;
                BenchmarkProgressBar.Value = completed;
                EmptyResultsText.Visibility = Visibility.Collapsed;
                CopyReportButton.IsEnabled = true;
                RefreshChart();
            }

            // The report is written only after every scenario has run. A cancelled run saves it
            // only if at least one result exists, and any other exception skips saving.
            await _benchmarkService.SaveReportAsync(_results);
            BenchmarkStatusText.Text = _results.Any(result => !result.Success)
                ? L("Тест завершён: часть конфигураций оказалась недоступна.")
                : L("Тест завершён. Результаты сохранены локально.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation lands here when RunAsync throws on the token. Results finished before
            // the cancel are kept in the grid and chart.
            BenchmarkStatusText.Text = L("Бенчмарк остановлен пользователем.");
            if (_results.Count > 0)
                await _benchmarkService.SaveReportAsync(_results);
        }
        catch (Exception exception)
        {
            BenchmarkStatusText.Text = L("Не удалось завершить бенчмарк.");
            ThemedMessageBox.Show(
                exception.Message,
                L("Бенчмарк VoiceType"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
        }
        finally
        {
            // Runs on success, cancel and error alike, so the window always returns to the idle
            // state. The step text then shows finished scenarios, e.g. "2 / 4" after cancelling
            // during the third.
            _benchmarkCancellation.Dispose();
            _benchmarkCancellation = null;
            SetRunningState(false);
            BenchmarkStepText.Text = $"{completed} / {scenarios.Count}";
        }
    }

    private void CancelBenchmarkButton_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the start handler's catch block sets the final status once
        // RunAsync observes the token. The button is disabled so repeated clicks do nothing.
        BenchmarkStatusText.Text = L("Останавливаем текущий прогон…");
        CancelBenchmarkButton.IsEnabled = false;
        _benchmarkCancellation?.Cancel();
    }

    private void CopyReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0)
            return;

        Clipboard.SetText(_benchmarkService.BuildTextReport(_results));
        BenchmarkStatusText.Text = L("Цифровой отчёт скопирован в буфер обмена.");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Any running benchmark is cancelled before closing. When idle the source is null and the
        // call is skipped.
        _benchmarkCancellation?.Cancel();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also covers closing through the title bar or the system menu, which do not go through
        // CloseButton_Click.
        _benchmarkCancellation?.Cancel();
        base.OnClosed(e);
    }

    private IReadOnlyList<BenchmarkScenario> BuildScenarios()
    {
        var selectedModels = new List<SpeechModel>();
        // Both IsChecked and IsEnabled are required, since a box that is checked but disabled must
        // not produce a scenario.
        if (ParakeetModelCheckBox.IsChecked == true && ParakeetModelCheckBox.IsEnabled)
            selectedModels.Add(SpeechModel.ParakeetTdt06BV3);
        if (TurboQ5ModelCheckBox.IsChecked == true && TurboQ5ModelCheckBox.IsEnabled)
            selectedModels.Add(SpeechModel.CompactTurboQ5);
        if (TurboModelCheckBox.IsChecked == true && TurboModelCheckBox.IsEnabled)
            selectedModels.Add(SpeechModel.LargeV3Turbo);
        if (LargeModelCheckBox.IsChecked == true && LargeModelCheckBox.IsEnabled)
            selectedModels.Add(SpeechModel.LargeV3);

        // Devices form the outer loop and models the inner one, which sets the run order and the
        // order of rows in the grid.
        return _deviceChoices
            .Where(choice => choice.Selector.IsChecked == true)
            .SelectMany(choice => selectedModels.Select(model =>
                new BenchmarkScenario(
                    choice.Backend,
                    SpeechModelCatalog.Get(model),
                    choice.GpuDeviceIndex,
                    choice.GpuDeviceName)))
            .ToArray();
    }

    private void InitializeBenchmarkDevices(int selectedCudaGpuDeviceIndex, int selectedVulkanGpuDeviceIndex)
    {
        // The CPU is always offered and checked. Index -1 and an empty device name mark it as not
        // a GPU, and later code tests GpuDeviceIndex >= 0 to tell the two apart.
        AddBenchmarkDeviceChoice(
            ComputeBackend.Cpu, -1, string.Empty, "CPU",
            L("Процессор"), HardwareInfoService.GetProcessorName(), isChecked: true);

        AddGpuDeviceChoices(ComputeBackend.NvidiaGpu, selectedCudaGpuDeviceIndex);
        AddGpuDeviceChoices(ComputeBackend.VulkanGpu, selectedVulkanGpuDeviceIndex);
    }

    private void AddGpuDeviceChoices(ComputeBackend backend, int selectedDeviceIndex)
    {
        var devices = GpuDeviceDetector.GetDevices(backend, false);
        // A backend with no detected devices adds no rows at all.
        if (devices.Count == 0)
            return;

        // Exactly one device per backend starts checked: the one matching the saved index, or else
        // the first in the list.
        var selectedDevice = devices.FirstOrDefault(device => device.Index == selectedDeviceIndex) ?? devices[0];
        var modeName = backend == ComputeBackend.NvidiaGpu ? "CUDA" : "Vulkan";
        foreach (var device in devices)
        {
            AddBenchmarkDeviceChoice(
                backend,
                device.Index,
                device.Name,
                modeName,
                L("Видеокарта"),
                device.Name,
                isChecked: device.Index == selectedDevice.Index);
        }
    }

    private void AddBenchmarkDeviceChoice(
        ComputeBackend backend, int gpuDeviceIndex, string gpuDeviceName, string modeName,
        string deviceType, string deviceName, bool isChecked)
    {
        // Each row is a 430 px grid with a fixed 76 px column for the mode name. The rest holds
        // "type · name", trimmed with an ellipsis when it is too long.
        var content = new Grid
        {
            Width = 430
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(new TextBlock
        {
            Text = modeName,
            Foreground = ThemeService.GetBrush("TextBrush"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        var details = new TextBlock
        {
            Text = deviceType + " · " + deviceName,
            Foreground = ThemeService.GetBrush("MutedTextBrush"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        content.Children.Add(details);

        var checkBox = new CheckBox
        {
            Content = content,
            IsChecked = isChecked,
            Foreground = ThemeService.GetBrush("TextBrush"),
            FontSize = 12,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 7),
            ToolTip = gpuDeviceIndex >= 0
                ? $"{modeName} · {deviceType} · {deviceName} · GPU {gpuDeviceIndex}"
                : deviceType + " · " + deviceName
        };
        BenchmarkDevicesPanel.Children.Add(checkBox);
        // The record keeps the checkbox next to the backend and device data, so BuildScenarios can
        // read the selection without parsing the UI.
        _deviceChoices.Add(new BenchmarkDeviceChoice(backend, gpuDeviceIndex, gpuDeviceName, checkBox));
    }

    private void UpdateModelAvailability()
    {
        // Each model is checked against its installed files again on every call. After a run, this
        // re-enables and re-checks every installed model.
        SetModelAvailability(ParakeetModelCheckBox, ParakeetModelInfoText, SpeechModel.ParakeetTdt06BV3);
        SetModelAvailability(TurboQ5ModelCheckBox, TurboQ5ModelInfoText, SpeechModel.CompactTurboQ5);
        SetModelAvailability(TurboModelCheckBox, TurboModelInfoText, SpeechModel.LargeV3Turbo);
        SetModelAvailability(LargeModelCheckBox, LargeModelInfoText, SpeechModel.LargeV3);
    }

    private void InitializeModelNames()
    {
        ParakeetModelNameText.Text = LocalizationService.Translate(
            SpeechModelCatalog.Get(SpeechModel.ParakeetTdt06BV3).SettingsName);
        TurboQ5ModelNameText.Text = LocalizationService.Translate(
            SpeechModelCatalog.Get(SpeechModel.CompactTurboQ5).SettingsName);
        TurboModelNameText.Text = LocalizationService.Translate(
            SpeechModelCatalog.Get(SpeechModel.LargeV3Turbo).SettingsName);
        LargeModelNameText.Text = LocalizationService.Translate(
            SpeechModelCatalog.Get(SpeechModel.LargeV3).SettingsName);
    }

    private static void SetModelAvailability(
        CheckBox checkBox, TextBlock modelInfoText, SpeechModel model)
    {
        // IsChecked is reset to match readiness, so a model the user unchecked is checked again
        // whenever this method runs, including at the end of every run.
        var isReady = new ModelManager(model).IsModelReady;
        checkBox.IsEnabled = isReady;
        checkBox.IsChecked = isReady;
        // Tag keeps the untranslated base text from the first call. Without it a second call would read
        // Text that already carries the translated "not installed" suffix and append it again.
        modelInfoText.Tag ??= modelInfoText.Text;
        // From the second call on, the base text comes from Tag. This keeps the " · not installed"
        // suffix from being added twice.
        var baseInfo = modelInfoText.Tag as string ?? modelInfoText.Text;
        modelInfoText.Text = isReady
            ? L(baseInfo)
            : L(baseInfo) + " · " + L("файл не установлен");
        modelInfoText.Foreground = ThemeService.GetBrush(isReady ? "MutedTextBrush" : "WarningBrush");
    }

    private void SetRunningState(bool isRunning)
    {
        // During a run every input except Cancel is locked, so the selection cannot change under a
        // run in progress.
        StartBenchmarkButton.IsEnabled = !isRunning;
        CancelBenchmarkButton.IsEnabled = isRunning;
        foreach (var choice in _deviceChoices)
            choice.Selector.IsEnabled = !isRunning;

        if (isRunning)
        {
            ParakeetModelCheckBox.IsEnabled = false;
            LargeModelCheckBox.IsEnabled = false;
            TurboModelCheckBox.IsEnabled = false;
            TurboQ5ModelCheckBox.IsEnabled = false;
        }
        else
        {
            // Model boxes are not simply re-enabled here; UpdateModelAvailability restores them,
            // so models that are not installed stay disabled.
            UpdateModelAvailability();
        }
    }

    private void RefreshChart()
    {
        // The chart is rebuilt from scratch on every call rather than updated in place.
        ChartsPanel.Children.Clear();
        var successfulResults = _results.Where(result => result.Success).ToArray();
        var failedResults = _results.Where(result => !result.Success).ToArray();
        // There are three cases: no results yet, only failures, or at least one success. Only the
        // last draws bars and names a leader.
        if (successfulResults.Length == 0)
        {
            if (_results.Count == 0)
            {
                ChartsPanel.Children.Add(new TextBlock
                {
                    Text = L("График появится после первого результата."),
                    Foreground = ThemeService.GetBrush("SubtleTextBrush"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                });
                BenchmarkSummaryText.Text = L("Пока недостаточно данных для сравнения.");
            }
            else
            {
                AddFailureRows(failedResults);
                BenchmarkSummaryText.Text = L("Все выбранные конфигурации завершились с ошибкой.");
            }

            return;
        }

        // Bars are scaled against the fastest successful result, so the leader always gets the
        // full width.
        var maximumSpeed = successfulResults.Max(result => result.SpeedFactor);
        foreach (var result in successfulResults)
            ChartsPanel.Children.Add(CreateChartRow(result, maximumSpeed));

        AddFailureRows(failedResults);

        // The ! is safe here because successfulResults has at least one item at this point. The
        // leader is the result with the highest median speed factor.
        var leader = successfulResults.MaxBy(result => result.SpeedFactor)!;
        var deviceSuffix = leader.GpuDeviceIndex >= 0 ? " · " + leader.GpuDeviceText : string.Empty;
        BenchmarkSummaryText.Text = L(LocalizationService.IsEnglish
            ? $"Median leader: {leader.BackendName}{deviceSuffix} · {leader.ModelName} — {leader.SpeedText}. " +
              $"One minute of audio ≈ {leader.AudioMinuteText}; spread {leader.SpreadText}." +
              (failedResults.Length > 0 ? $" Configuration errors: {failedResults.Length}." : string.Empty)
            : $"Лидер по медиане: {leader.BackendName}{deviceSuffix} · {leader.ModelName} — {leader.SpeedText}. " +
              $"Минута аудио ≈ {leader.AudioMinuteText}; разброс {leader.SpreadText}." +
              (failedResults.Length > 0 ? $" Ошибок конфигурации: {failedResults.Length}." : string.Empty));
    }

    private void AddFailureRows(IEnumerable<BenchmarkResult> failedResults)
    {
        foreach (var result in failedResults)
        {
            ChartsPanel.Children.Add(new TextBlock
            {
                Text = result.GpuDeviceIndex >= 0
                    ? $"{result.BackendName} · {result.GpuDeviceText} · {result.ModelName}: {L(result.StatusText)}"
                    : $"{result.BackendName} · {result.ModelName}: {L(result.StatusText)}",
                Foreground = ThemeService.GetBrush("WarningBrush"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10)
            });
        }
    }

    private static UIElement CreateChartRow(BenchmarkResult result, double maximumSpeed)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = result.GpuDeviceIndex >= 0
                ? $"{result.BackendName} · {result.GpuDeviceText} · {result.ModelName}"
                : result.BackendName + " · " + result.ModelName,
            Foreground = ThemeService.GetBrush("TextBrush"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var speedText = new TextBlock
        {
            Text = result.SpeedText,
            Foreground = ThemeService.GetBrush("AccentTextBrush"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(speedText, 1);
        header.Children.Add(speedText);
        panel.Children.Add(header);

        var barTrack = new Grid
        {
            Height = 9,
            Margin = new Thickness(0, 7, 0, 0),
            Background = ThemeService.GetBrush("ScrollTrackBrush"),
            ClipToBounds = true
        };
        var fill = new Border
        {
            Width = Math.Max(6, 285 * result.SpeedFactor / maximumSpeed),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = result.Backend switch
            {
                ComputeBackend.Cpu => ThemeService.GetBrush("AccentBrush"),
                ComputeBackend.VulkanGpu => ThemeService.GetBrush("SuccessBrush"),
                _ => ThemeService.GetBrush("AccentBorderBrush")
            },
            CornerRadius = new CornerRadius(5)
        };
        barTrack.Children.Add(fill);
        panel.Children.Add(barTrack);

        return panel;
    }

    /// <summary>
    /// Any backend other than CPU and Vulkan is labelled "NVIDIA CUDA".
    /// </summary>
    private static string GetBackendName(ComputeBackend backend) => backend switch
    {
        ComputeBackend.Cpu => "CPU",
        ComputeBackend.VulkanGpu => "Vulkan GPU",
        _ => "NVIDIA CUDA"
    };

    /// <summary>
    /// Used only for the progress status; GPU scenarios append the device name so two GPUs of the
    /// same backend can be told apart.
    /// </summary>
    private static string GetScenarioDeviceName(BenchmarkScenario scenario) =>
        scenario.Backend == ComputeBackend.Cpu
            ? "CPU"
            : GetBackendName(scenario.Backend) + " · " + scenario.GpuDeviceName;

    /// <summary>
    /// Every user-visible string in this window passes through this method, including composed
    /// strings and the service's StatusText.
    /// </summary>
    private static string L(string text) => LocalizationService.Translate(text);

    private sealed record BenchmarkDeviceChoice(
        ComputeBackend Backend,
        int GpuDeviceIndex,
        string GpuDeviceName,
        CheckBox Selector);
}
