/*
 * Runs a speech recognition benchmark in a separate process and reports timings, memory use and
 * transcripts through a JSON file and the exit code. RunAsync finds the result path and delegates
 * to ExecuteAsync. Any exception becomes a failed result, and the result is then serialized to
 * disk. ExecuteAsync parses and checks the arguments and prepares the GPU device selection. It
 * then sends Parakeet to ExecuteParakeetAsync and every other engine through a Whisper.net
 * processor that is built once and reused. Both paths time setup, model load, one warm-up pass and
 * the measured passes separately, and report the median of the measured passes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using VoiceType.Models;
using Whisper.net;

namespace VoiceType.Services;

/// <summary>
/// Child-process entry point for benchmarking a speech recognition model. Reads the model,
/// audio, backend and engine from the command line. It runs one warm-up pass and then the
/// measured passes. It writes a JSON <see cref="BenchmarkWorkerResult"/> to the path given
/// by "--result".
/// </summary>
public static class BenchmarkWorker
{
    public const int WarmupIterationCount = 1;
    /// <summary>
    /// Sets both the measured loop length and the list capacity. With 5 passes the median index is
    /// 5 / 2 = 2, which is the exact middle of the sorted durations.
    /// </summary>
    public const int MeasuredIterationCount = 5;
    /// <summary>
    /// Fallback used by ParseGpuDeviceIndex when the device argument is missing, unparsable or
    /// negative.
    /// </summary>
    public const int DefaultGpuDeviceIndex = 0;

    // Invoked as: VoiceType --benchmark-worker --model <model> --audio <audio> --backend <backend> --engine <engine> --result <result.json>
    public const string WorkerSwitch = "--benchmark-worker";

    /// <summary>
    /// Shared by every serialization of the result, so the JSON file is always written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Only the first argument is checked, and case is ignored, so "--Benchmark-Worker" also
    /// matches.
    /// </summary>
    public static bool IsWorkerInvocation(IReadOnlyList<string> arguments) =>
        arguments.Count > 0 && string.Equals(arguments[0], WorkerSwitch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exit codes are 2 when "--result" is missing or blank (nothing is written), 3 when writing
    /// the file fails, 1 for a failed result that was written, and 0 for success.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> arguments)
    {
        var resultPath = GetArgument(arguments, "--result");
        if (string.IsNullOrWhiteSpace(resultPath))
            return 2;

        BenchmarkWorkerResult result;
        // Catching everything here means missing arguments, bad enum names, missing files and
        // recognition errors all still reach the parent as a JSON error message instead of an
        // unhandled crash.
        try
        {
            result = await ExecuteAsync(arguments);
        }
        catch (Exception ex)
        {
            result = new BenchmarkWorkerResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }

        try
        {
            // A bare file name gives an empty directory, so no directory is created and the file
            // goes to the current directory.
            var directory = Path.GetDirectoryName(resultPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(
                resultPath,
                JsonSerializer.Serialize(result, JsonOptions),
                Encoding.UTF8);
        }
        catch
        {
            return 3;
        }

        return result.Success ? 0 : 1;
    }

    private static async Task<BenchmarkWorkerResult> ExecuteAsync(IReadOnlyList<string> arguments)
    {
        var modelPath = GetRequiredArgument(arguments, "--model");
        var audioPath = GetRequiredArgument(arguments, "--audio");
        var backendName = GetRequiredArgument(arguments, "--backend");
        // Enum.Parse throws on an unknown name; RunAsync turns that exception into the failed
        // result's message.
        var backend = Enum.Parse<ComputeBackend>(backendName, ignoreCase: true);
        var engineName = GetRequiredArgument(arguments, "--engine");
        var engine = Enum.Parse<SpeechRecognitionEngine>(engineName, ignoreCase: true);
        // The CPU backend gets -1 and ignores "--gpu-device". Any other backend falls back to
        // index 0 when the value is absent or invalid.
        var requestedGpu = backend == ComputeBackend.Cpu
            ? -1
            : ParseGpuDeviceIndex(GetArgument(arguments, "--gpu-device"));
        var requestedGpuName = GetArgument(arguments, "--gpu-name");
        var requestedGpuNativeDevice = backend == ComputeBackend.Cpu
            ? -1
            : ParseGpuDeviceIndex(GetArgument(arguments, "--gpu-native-device"));

        // Both files are checked before any stopwatch starts, so a missing file fails before
        // timing begins.
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("Файл модели для бенчмарка не найден.", modelPath);
        if (!File.Exists(audioPath))
            throw new FileNotFoundException("Контрольная аудиозапись не найдена.", audioPath);

        // The total stopwatch runs from device preparation to the end of the last measured pass.
        // On the Parakeet path it is passed along and stopped there.
        var totalStopwatch = Stopwatch.StartNew();
        var runtimeSetupStopwatch = Stopwatch.StartNew();
        var deviceSelection = GpuWorkerDeviceSelector.Prepare(
            backend,
            requestedGpu,
            requestedGpuName,
            requestedGpuNativeDevice);
        // Half the logical processors, limited to 1..16. For example 12 cores give 6, 1 core gives
        // 0 and is raised to 1, and 40 cores give 20 and are capped at 16.
        var recognitionThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 16);

        if (engine == SpeechRecognitionEngine.Parakeet)
        {
            // For Parakeet, runtime setup covers only device preparation and the thread count. No
            // Whisper configuration is done and no audio is read ahead.
            runtimeSetupStopwatch.Stop();
            return await ExecuteParakeetAsync(
                modelPath,
                audioPath,
                backend,
                deviceSelection,
                recognitionThreads,
                totalStopwatch,
                runtimeSetupStopwatch.Elapsed.TotalMilliseconds);
        }

        // Whisper runtime configuration happens before the factory is created. It is counted in
        // runtime setup together with reading the audio.
        WhisperRuntimeConfigurator.ConfigureForBenchmark(backend);

        // The audio is read into memory once, so disk reads stay out of the warm-up and measured
        // timings.
        var audioBytes = await File.ReadAllBytesAsync(audioPath);
        runtimeSetupStopwatch.Stop();

        // Load time covers both the factory creation and the processor build.
        var loadStopwatch = Stopwatch.StartNew();
        using var factory = WhisperFactory.FromPath(
            modelPath,
            new WhisperFactoryOptions
            {
                UseGpu = backend != ComputeBackend.Cpu,
                GpuDevice = deviceSelection.WhisperDeviceIndex
            });
        // Temperature 0, a fixed language and a fixed prompt keep the decoding settings the same
        // for every pass. The one processor serves the warm-up and all measured passes.
        using var processor = factory.CreateBuilder()
            .WithThreads(recognitionThreads)
            .WithBeamSearchSamplingStrategy()
            .WithTemperature(0f)
            .WithNoSpeechThreshold(0.6f)
            .WithLanguage("ru")
            .WithPrompt("Это точная расшифровка русской речи с правильной пунктуацией.")
            .Build();
        loadStopwatch.Stop();

        var warmupStopwatch = Stopwatch.StartNew();
        // The warm-up is timed on its own and never enters the median. Its transcript is used only
        // as a fallback.
        var warmupTranscript = await RecognizeAsync(processor, audioBytes);
        warmupStopwatch.Stop();

        var iterations = new List<BenchmarkWorkerIteration>(MeasuredIterationCount);
        for (var iteration = 1; iteration <= MeasuredIterationCount; iteration++)
        {
            var recognitionStopwatch = Stopwatch.StartNew();
            var transcript = await RecognizeAsync(processor, audioBytes);
            recognitionStopwatch.Stop();
            iterations.Add(new BenchmarkWorkerIteration
            {
                Number = iteration,
                RecognitionMilliseconds = recognitionStopwatch.Elapsed.TotalMilliseconds,
                Transcript = transcript
            });
        }
        totalStopwatch.Stop();

        var sortedDurations = iterations
            .Select(iteration => iteration.RecognitionMilliseconds)
            .OrderBy(duration => duration)
            .ToArray();
        // Example: durations 900, 850, 1000, 870 and 910 sort to 850, 870, 900, 910 and 1000, and
        // index 2 gives 900. With an even count this would pick the upper of the two middle
        // values.
        var medianRecognitionMilliseconds = sortedDurations[sortedDurations.Length / 2];
        // MinBy returns the first pass whose time is closest to the median, and its transcript is
        // reported. The warm-up transcript is used only if the list were empty.
        var representative = iterations.MinBy(
            iteration => Math.Abs(iteration.RecognitionMilliseconds - medianRecognitionMilliseconds));

        using var currentProcess = Process.GetCurrentProcess();
        // Refresh updates the cached memory counters before they are read. The peak working set
        // spans the whole process, so it includes model loading.
        currentProcess.Refresh();

        return new BenchmarkWorkerResult
        {
            Success = true,
            ModelFileName = Path.GetFileName(modelPath),
            Backend = backend,
            LoadedRuntime = WhisperRuntimeConfigurator.GetActiveRuntimeIdentifier(),
            RuntimeSetupMilliseconds = runtimeSetupStopwatch.Elapsed.TotalMilliseconds,
            ModelLoadMilliseconds = loadStopwatch.Elapsed.TotalMilliseconds,
            WarmupMilliseconds = warmupStopwatch.Elapsed.TotalMilliseconds,
            RecognitionMilliseconds = medianRecognitionMilliseconds,
            TotalMilliseconds = totalStopwatch.Elapsed.TotalMilliseconds,
            RecognitionThreads = recognitionThreads,
            GpuDeviceIndex = deviceSelection.RequestedDeviceIndex,
            GpuDeviceName = deviceSelection.DeviceName,
            ModelFileBytes = new FileInfo(modelPath).Length,
            PeakWorkingSetBytes = currentProcess.PeakWorkingSet64,
            PrivateMemoryBytes = currentProcess.PrivateMemorySize64,
            Iterations = iterations,
            Transcript = representative?.Transcript ?? warmupTranscript
        };
    }

    private static async Task<BenchmarkWorkerResult> ExecuteParakeetAsync(
        string modelPath,
        string audioPath,
        ComputeBackend backend,
        GpuWorkerDeviceSelection deviceSelection,
        int recognitionThreads,
        Stopwatch totalStopwatch,
        double runtimeSetupMilliseconds)
    {
        var loadStopwatch = Stopwatch.StartNew();
        // Parakeet receives the native device index rather than the Whisper index. It gets the
        // audio path on every pass, unlike the Whisper path, which reuses bytes already in memory.
        using var recognizer = new NemoSpeechRecognizer(
            modelPath,
            backend,
            deviceSelection.NativeDeviceIndex);
        loadStopwatch.Stop();

        var warmupStopwatch = Stopwatch.StartNew();
        var warmupTranscript = await recognizer.RecognizeAsync(audioPath, "ru", CancellationToken.None);
        warmupStopwatch.Stop();

        var iterations = new List<BenchmarkWorkerIteration>(MeasuredIterationCount);
        for (var iteration = 1; iteration <= MeasuredIterationCount; iteration++)
        {
            var recognitionStopwatch = Stopwatch.StartNew();
            var transcript = await recognizer.RecognizeAsync(audioPath, "ru", CancellationToken.None);
            recognitionStopwatch.Stop();
            iterations.Add(new BenchmarkWorkerIteration
            {
                Number = iteration,
                RecognitionMilliseconds = recognitionStopwatch.Elapsed.TotalMilliseconds,
                Transcript = transcript
            });
        }

        // The total is stopped before the median is computed, so computing the result is not
        // counted.
        totalStopwatch.Stop();
        var sortedDurations = iterations
            .Select(iteration => iteration.RecognitionMilliseconds)
            .OrderBy(duration => duration)
            .ToArray();
        var medianRecognitionMilliseconds = sortedDurations[sortedDurations.Length / 2];
        var representative = iterations.MinBy(
            iteration => Math.Abs(iteration.RecognitionMilliseconds - medianRecognitionMilliseconds));
        using var currentProcess = Process.GetCurrentProcess();
        currentProcess.Refresh();

        return new BenchmarkWorkerResult
        {
            Success = true,
            ModelFileName = Path.GetFileName(modelPath),
            Backend = backend,
            LoadedRuntime = recognizer.RuntimeName,
            RuntimeSetupMilliseconds = runtimeSetupMilliseconds,
            ModelLoadMilliseconds = loadStopwatch.Elapsed.TotalMilliseconds,
            WarmupMilliseconds = warmupStopwatch.Elapsed.TotalMilliseconds,
            RecognitionMilliseconds = medianRecognitionMilliseconds,
            TotalMilliseconds = totalStopwatch.Elapsed.TotalMilliseconds,
            RecognitionThreads = recognitionThreads,
            GpuDeviceIndex = deviceSelection.RequestedDeviceIndex,
            GpuDeviceName = deviceSelection.DeviceName,
            ModelFileBytes = new FileInfo(modelPath).Length,
            PeakWorkingSetBytes = currentProcess.PeakWorkingSet64,
            PrivateMemoryBytes = currentProcess.PrivateMemorySize64,
            Iterations = iterations,
            Transcript = representative?.Transcript ?? warmupTranscript
        };
    }

    /// <summary>
    /// Joins the trimmed, non-empty segment texts with single spaces. For example, segments " hello
    /// ", "" and "world." give "hello world."
    /// </summary>
    private static async Task<string> RecognizeAsync(
        WhisperProcessor processor,
        byte[] audioBytes)
    {
        // Each pass gets a new read-only stream at position 0 over the same array, so no pass can
        // change the bytes the next one reads.
        await using var audioStream = new MemoryStream(audioBytes, writable: false);
        var transcript = new StringBuilder();
        await foreach (var segment in processor.ProcessAsync(audioStream))
        {
            var text = segment.Text.Trim();
            if (text.Length == 0)
                continue;
            if (transcript.Length > 0)
                transcript.Append(' ');
            transcript.Append(text);
        }

        return transcript.ToString().Trim();
    }

    /// <summary>
    /// A missing name or a name with no following value becomes an ArgumentException, which
    /// RunAsync reports as the error message.
    /// </summary>
    private static string GetRequiredArgument(
        IReadOnlyList<string> arguments,
        string name) =>
        GetArgument(arguments, name)
        ?? throw new ArgumentException($"Не указан обязательный аргумент {name}.");

    /// <summary>
    /// The scan stops before the last element, so index + 1 always exists. The first match wins,
    /// and a flag given as the final argument yields null.
    /// </summary>
    private static string? GetArgument(IReadOnlyList<string> arguments, string name)
    {
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                return arguments[index + 1];
        }

        return null;
    }

    private static int ParseGpuDeviceIndex(string? value)
    {
        // Null, non-numeric and negative values all fall back to the default. For example "2"
        // gives 2, while "-3" and "abc" give 0.
        return int.TryParse(value, out var parsed) && parsed >= 0
            ? parsed
            : DefaultGpuDeviceIndex;
    }
}
