using System.Text.Json.Serialization;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// One device × model combination to measure. CPU scenarios carry index -1 and an empty name.
/// </summary>
public sealed record BenchmarkScenario(
    ComputeBackend Backend,
    SpeechModelDescriptor Model,
    int GpuDeviceIndex,
    string GpuDeviceName);

/// <summary>
/// One measured pass as written by the worker process.
/// </summary>
public sealed class BenchmarkWorkerIteration
{
    public int Number { get; init; }

    public double RecognitionMilliseconds { get; init; }

    public string Transcript { get; init; } = string.Empty;
}

/// <summary>
/// The JSON file the worker writes to "--result". A failure carries only Success and ErrorMessage;
/// RecognitionMilliseconds is the median of the measured passes.
/// </summary>
public sealed class BenchmarkWorkerResult
{
    public bool Success { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    public string ModelFileName { get; init; } = string.Empty;

    public ComputeBackend Backend { get; init; }

    public string? LoadedRuntime { get; init; }

    public double RuntimeSetupMilliseconds { get; init; }

    public double ModelLoadMilliseconds { get; init; }

    public double WarmupMilliseconds { get; init; }

    public double RecognitionMilliseconds { get; init; }

    public double TotalMilliseconds { get; init; }

    public int RecognitionThreads { get; init; }

    public int GpuDeviceIndex { get; init; }

    public string GpuDeviceName { get; init; } = string.Empty;

    public long ModelFileBytes { get; init; }

    public long PeakWorkingSetBytes { get; init; }

    public long PrivateMemoryBytes { get; init; }

    public IReadOnlyList<BenchmarkWorkerIteration> Iterations { get; init; } = [];

    public string Transcript { get; init; } = string.Empty;
}

/// <summary>
/// One measured pass as kept in the parent's result, in seconds and scored against the reference
/// text.
/// </summary>
public sealed class BenchmarkMeasuredRun
{
    public int Number { get; init; }

    public double RecognitionSeconds { get; init; }

    public double TextMatchPercent { get; init; }

    public string Transcript { get; init; } = string.Empty;
}

/// <summary>
/// One row of the benchmark table; JsonIgnore members are computed for display and never
/// serialized. A failed row shows "—" in every measured column.
/// </summary>
public sealed class BenchmarkResult
{
    private const string Dash = "—";

    public ComputeBackend Backend { get; init; }

    public SpeechModel Model { get; init; }

    public string ModelName { get; init; } = string.Empty;

    public string? LoadedRuntime { get; init; }

    public bool Success { get; init; }

    public double AudioDurationSeconds { get; init; }

    public double RuntimeSetupSeconds { get; init; }

    public double ModelLoadSeconds { get; init; }

    public double WarmupRecognitionSeconds { get; init; }

    /// <summary>
    /// Median of the measured runs.
    /// </summary>
    public double RecognitionSeconds { get; init; }

    public double MinimumRecognitionSeconds { get; init; }

    public double MaximumRecognitionSeconds { get; init; }

    public double TotalSeconds { get; init; }

    public double BenchmarkElapsedSeconds { get; init; }

    public int RecognitionThreads { get; init; }

    public int GpuDeviceIndex { get; init; }

    public string GpuDeviceName { get; init; } = string.Empty;

    public long ModelFileBytes { get; init; }

    public long PeakWorkingSetBytes { get; init; }

    public long PrivateMemoryBytes { get; init; }

    public IReadOnlyList<BenchmarkMeasuredRun> Runs { get; init; } = [];

    public double TextMatchPercent { get; init; }

    public string Transcript { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;

    [JsonIgnore]
    public string BackendName => Backend switch
    {
        ComputeBackend.Cpu => "CPU",
        ComputeBackend.VulkanGpu => "Vulkan GPU",
        _ => "NVIDIA CUDA"
    };

    [JsonIgnore]
    public string GpuDeviceText => GpuDeviceIndex >= 0 ? GpuDeviceName : Dash;

    [JsonIgnore]
    public string StatusText => Success ? (LocalizationService.IsEnglish ? "Done" : "Готово") : ErrorMessage;

    /// <summary>
    /// How many times faster than real time the median run was; 0 for a failed row, so it stays a
    /// finite bar width.
    /// </summary>
    [JsonIgnore]
    public double SpeedFactor
    {
        get
        {
            var factor = Success && RecognitionSeconds > 0 ? AudioDurationSeconds / RecognitionSeconds : 0;
            return double.IsFinite(factor) ? factor : 0;
        }
    }

    [JsonIgnore]
    public string SpeedText => SpeedFactor > 0
        ? $"×{SpeedFactor:0.0} " + (LocalizationService.IsEnglish ? "realtime" : "реального времени")
        : Dash;

    /// <summary>
    /// Time needed to recognize one minute of audio at the median speed.
    /// </summary>
    [JsonIgnore]
    public string AudioMinuteText => SpeedFactor > 0 ? FormatSeconds(60 / SpeedFactor) : Dash;

    /// <summary>
    /// The range of the measured runs relative to the median, e.g. 2.0–2.4 s around 2.1 s gives
    /// 19.0 %.
    /// </summary>
    [JsonIgnore]
    public string SpreadText => Success && RecognitionSeconds > 0
        ? $"{(MaximumRecognitionSeconds - MinimumRecognitionSeconds) / RecognitionSeconds * 100:0.0} %"
        : Dash;

    [JsonIgnore]
    public string RuntimeText => string.IsNullOrWhiteSpace(LoadedRuntime) ? Dash : LoadedRuntime;

    [JsonIgnore]
    public string LoadTimeText => Success ? FormatSeconds(RuntimeSetupSeconds + ModelLoadSeconds) : Dash;

    [JsonIgnore]
    public string ColdRunTimeText => Success ? FormatSeconds(WarmupRecognitionSeconds) : Dash;

    [JsonIgnore]
    public string RecognitionTimeText => Success ? FormatSeconds(RecognitionSeconds) : Dash;

    [JsonIgnore]
    public string RecognitionRangeText => Success
        ? $"{MinimumRecognitionSeconds:0.00}–{FormatSeconds(MaximumRecognitionSeconds)}"
        : Dash;

    [JsonIgnore]
    public string TextMatchText => Success ? $"{TextMatchPercent:0.0} %" : Dash;

    [JsonIgnore]
    public string PeakMemoryText
    {
        get
        {
            if (PeakWorkingSetBytes <= 0)
            {
                return Dash;
            }

            var megabytes = PeakWorkingSetBytes / (1024.0 * 1024.0);
            return megabytes >= 1024
                ? $"{megabytes / 1024:0.00} " + (LocalizationService.IsEnglish ? "GB" : "ГБ")
                : $"{megabytes:0} " + (LocalizationService.IsEnglish ? "MB" : "МБ");
        }
    }

    private static string FormatSeconds(double seconds) =>
        $"{seconds:0.00} " + (LocalizationService.IsEnglish ? "s" : "с");
}

/// <summary>
/// What the saved report records about the program and machine the benchmark ran on.
/// </summary>
public sealed class BenchmarkEnvironmentInfo
{
    public string ApplicationVersion { get; init; } = string.Empty;

    public string ApplicationBinary { get; init; } = string.Empty;

    public string ApplicationSha256 { get; init; } = string.Empty;

    public DateTimeOffset? ApplicationBinaryLastWriteUtc { get; init; }

    public string WhisperNetVersion { get; init; } = string.Empty;

    public string DotNetRuntime { get; init; } = string.Empty;

    public string OperatingSystem { get; init; } = string.Empty;

    public string ProcessArchitecture { get; init; } = string.Empty;

    public int LogicalProcessorCount { get; init; }

    public int RecognitionThreads { get; init; }

    public int WarmupIterations { get; init; }

    public int MeasuredIterations { get; init; }
}

/// <summary>
/// The last-benchmark.json file. Nothing reads it back; it is kept for the user.
/// </summary>
public sealed class BenchmarkSavedReport
{
    public DateTimeOffset CreatedAt { get; init; }

    public double AudioDurationSeconds { get; init; }

    public string ReferenceText { get; init; } = string.Empty;

    public BenchmarkEnvironmentInfo Environment { get; init; } = new();

    public IReadOnlyList<BenchmarkResult> Results { get; init; } = [];
}
