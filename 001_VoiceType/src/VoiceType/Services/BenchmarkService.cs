/*
 * Measures how fast local speech recognition runs by re-launching the application as a separate
 * worker process for each scenario, then turns the worker's JSON output into result rows. RunAsync
 * builds the worker command line, waits for the worker to exit and reads its temporary result
 * file. CreateResult reduces the measured runs to a median and scores each transcript against the
 * fixed reference text using a word-level edit distance. The constructor reads the reference
 * recording's duration and collects environment details once. Those values are reused by every
 * result, by the saved JSON report and by the tab-separated text report.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NAudio.Wave;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed partial class BenchmarkService
{
    /// <summary>
    /// The expected transcript of the bundled reference recording, which CalculateTextMatch scores
    /// each worker transcript against.
    /// </summary>
    public const string ReferenceText = "Здравствуйте. Это короткая контрольная запись для проверки скорости локального распознавания речи. Программа сравнивает работу процессора и видеокарты на нескольких моделях.";

    /// <summary>
    /// Shared by CreateResult when reading worker output and by SaveReportAsync when writing the
    /// report; case-insensitive matching lets property names differ in case from the model types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly BenchmarkEnvironmentInfo _environmentInfo;

    /// <summary>
    /// Throws if the reference recording is missing, so no service instance exists without an audio
    /// file to benchmark against.
    /// </summary>
    public BenchmarkService()
    {
        if (!File.Exists(AppPaths.BenchmarkAudioPath))
        {
            throw new FileNotFoundException(
                "Встроенная контрольная запись бенчмарка не найдена.",
                AppPaths.BenchmarkAudioPath);
        }

        // The reader is disposed right after reading the duration, so the service keeps no open
        // handle on the recording.
        using var reader = new WaveFileReader(AppPaths.BenchmarkAudioPath);
        AudioDurationSeconds = reader.TotalTime.TotalSeconds;
        // Environment details, including a hash of the application binary, are computed once here
        // and shared by every report.
        _environmentInfo = CreateEnvironmentInfo();
    }

    public double AudioDurationSeconds { get; }

    public string LastReportPath => AppPaths.LastBenchmarkReportPath;

    public BenchmarkEnvironmentInfo EnvironmentInfo => _environmentInfo;

    /// <summary>
    /// Runs one scenario out of process and always returns a row, either a failure or a success,
    /// except when cancelled, which propagates as OperationCanceledException.
    /// </summary>
    public async Task<BenchmarkResult> RunAsync(BenchmarkScenario scenario, CancellationToken cancellationToken)
    {
        var modelManager = new ModelManager(scenario.Model.Value);
        // A missing or partly downloaded model becomes a failure row before any worker process is
        // started.
        if (!modelManager.IsModelReady)
        {
            return CreateFailure(
                scenario,
                $"Модель {LocalizationService.Translate(scenario.Model.SettingsName)} отсутствует или загружена не полностью.");
        }

        Directory.CreateDirectory(AppPaths.BenchmarkWorkDirectory);
        // A fresh GUID per run gives each worker its own result file, so concurrent or repeated
        // runs cannot read each other's output.
        var resultPath = Path.Combine(AppPaths.BenchmarkWorkDirectory, $"run-{Guid.NewGuid():N}.json");
        try
        {
            var startInfo = CreateWorkerStartInfo(scenario, modelManager.ModelPath, resultPath);
            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                return CreateFailure(scenario, "Не удалось запустить процесс бенчмарка.");
            }

            try
            {
                // Cancellation only stops this wait; the worker keeps running unless it is killed
                // explicitly in the catch below.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Kills the worker and its children before rethrowing, so a cancelled benchmark
                // leaves no process behind.
                TryTerminate(process);
                throw;
            }

            // A worker that exits without writing the file, for example after a crash, is reported
            // using its exit code.
            if (!File.Exists(resultPath))
            {
                return CreateFailure(scenario, $"Процесс теста завершился с кодом {process.ExitCode}, но не создал результат.");
            }

            var json = await File.ReadAllTextAsync(resultPath, cancellationToken);
            return CreateResult(scenario, json);
        }
        catch (OperationCanceledException)
        {
            // Listed before the general catch so that cancellation is rethrown rather than turned
            // into a failure row.
            throw;
        }
        catch (Exception ex)
        {
            return CreateFailure(scenario, ex.Message);
        }
        finally
        {
            // Runs on every path, including cancellation, so temporary result files do not pile up
            // in the work directory.
            TryDelete(resultPath);
        }
    }

    /// <summary>
    /// Turns the JSON the worker wrote into a table row: a failure row when the worker reported one,
    /// otherwise the measured runs in seconds, scored against ReferenceText.
    /// </summary>
    internal BenchmarkResult CreateResult(BenchmarkScenario scenario, string json)
    {
        var workerResult = JsonSerializer.Deserialize<BenchmarkWorkerResult>(json, JsonOptions);
        if (workerResult is null)
        {
            return CreateFailure(scenario, "Не удалось прочитать результат бенчмарка.");
        }

        if (!workerResult.Success)
        {
            return CreateFailure(
                scenario,
                GetFriendlyWorkerError(scenario.Backend, workerResult.ErrorMessage));
        }

        // Falls back to a single run built from the top-level timing and transcript when the
        // worker reports no per-iteration list, so measuredRuns is never empty and the Min, Max,
        // Average and MinBy calls below always have input.
        var iterations = workerResult.Iterations.Count > 0
            ? workerResult.Iterations
            : [new BenchmarkWorkerIteration
            {
                Number = 1,
                RecognitionMilliseconds = workerResult.RecognitionMilliseconds,
                Transcript = workerResult.Transcript
            }];
        // Worker milliseconds become seconds, and every run gets its own match percentage; sorting
        // by Number keeps the runs in execution order.
        var measuredRuns = iterations
            .Select(iteration => new BenchmarkMeasuredRun
            {
                Number = iteration.Number,
                RecognitionSeconds = iteration.RecognitionMilliseconds / 1000.0,
                TextMatchPercent = CalculateTextMatch(ReferenceText, iteration.Transcript),
                Transcript = iteration.Transcript
            })
            .OrderBy(static run => run.Number)
            .ToArray();
        // Median example: runs of 1.0, 1.4 and 1.2 s sort to 1.0, 1.2, 1.4, giving 1.2; with four
        // runs of 1.0, 1.2, 1.4 and 1.6 the two middle values average to 1.3.
        var recognitionSeconds = CalculateMedian(measuredRuns.Select(static run => run.RecognitionSeconds));
        // Picks the run closest to the median so the shown transcript matches the headline time;
        // MinBy returns the first of equal candidates, so a tie goes to the lower run number.
        var representativeRun = measuredRuns.MinBy(run => Math.Abs(run.RecognitionSeconds - recognitionSeconds))!;
        // TotalSeconds adds runtime setup, model load and the median recognition time but leaves
        // out warm-up. BenchmarkElapsedSeconds is the worker's own total instead.
        return new BenchmarkResult
        {
            Backend = scenario.Backend,
            Model = scenario.Model.Value,
            ModelName = LocalizationService.Translate(scenario.Model.SettingsName),
            LoadedRuntime = workerResult.LoadedRuntime,
            Success = true,
            AudioDurationSeconds = AudioDurationSeconds,
            RuntimeSetupSeconds = workerResult.RuntimeSetupMilliseconds / 1000.0,
            ModelLoadSeconds = workerResult.ModelLoadMilliseconds / 1000.0,
            WarmupRecognitionSeconds = workerResult.WarmupMilliseconds / 1000.0,
            RecognitionSeconds = recognitionSeconds,
            MinimumRecognitionSeconds = measuredRuns.Min(static run => run.RecognitionSeconds),
            MaximumRecognitionSeconds = measuredRuns.Max(static run => run.RecognitionSeconds),
            TotalSeconds = workerResult.RuntimeSetupMilliseconds / 1000.0
                + workerResult.ModelLoadMilliseconds / 1000.0
                + recognitionSeconds,
            BenchmarkElapsedSeconds = workerResult.TotalMilliseconds / 1000.0,
            RecognitionThreads = workerResult.RecognitionThreads,
            GpuDeviceIndex = workerResult.GpuDeviceIndex,
            GpuDeviceName = workerResult.GpuDeviceName,
            ModelFileBytes = workerResult.ModelFileBytes,
            PeakWorkingSetBytes = workerResult.PeakWorkingSetBytes,
            PrivateMemoryBytes = workerResult.PrivateMemoryBytes,
            Runs = measuredRuns,
            TextMatchPercent = measuredRuns.Average(static run => run.TextMatchPercent),
            Transcript = representativeRun.Transcript
        };
    }

    /// <summary>
    /// Overwrites the single last-report file on each call, so only the most recent set of results
    /// is kept.
    /// </summary>
    public async Task SaveReportAsync(
        IReadOnlyList<BenchmarkResult> results,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppPaths.BenchmarkWorkDirectory);
        var report = new BenchmarkSavedReport
        {
            CreatedAt = DateTimeOffset.Now,
            AudioDurationSeconds = AudioDurationSeconds,
            ReferenceText = ReferenceText,
            Environment = _environmentInfo,
            Results = results
        };
        var json = JsonSerializer.Serialize(report, JsonOptions);
        await File.WriteAllTextAsync(
            AppPaths.LastBenchmarkReportPath,
            json,
            System.Text.Encoding.UTF8,
            cancellationToken);
    }

    /// <summary>
    /// Builds a tab-separated table, so it can be pasted into a spreadsheet, with a header block in
    /// the current UI language followed by one line per result.
    /// </summary>
    public string BuildTextReport(IEnumerable<BenchmarkResult> results)
    {
        var rows = results.ToArray();
        var builder = new StringBuilder();
        if (LocalizationService.IsEnglish)
        {
            builder.AppendLine("VoiceType — local recognition benchmark");
            builder.AppendLine($"Reference recording: {AudioDurationSeconds:0.00} s");
            builder.AppendLine($"Method: {_environmentInfo.WarmupIterations} warm-up + {_environmentInfo.MeasuredIterations} measurements; median is the primary result");
        }
        else
        {
            builder.AppendLine("VoiceType — локальный бенчмарк распознавания");
            builder.AppendLine($"Контрольная запись: {AudioDurationSeconds:0.00} с");
            builder.AppendLine($"Методика: {_environmentInfo.WarmupIterations} прогрев + {_environmentInfo.MeasuredIterations} замеров; основной результат — медиана");
        }
        builder.AppendLine($"VoiceType: {_environmentInfo.ApplicationVersion}; "
            + $"Whisper.net: {_environmentInfo.WhisperNetVersion}; "
            + $".NET: {_environmentInfo.DotNetRuntime}");
        builder.AppendLine($"{(LocalizationService.IsEnglish ? "Build" : "Сборка")}: {_environmentInfo.ApplicationBinary}; "
            + $"SHA-256: {ShortenHash(_environmentInfo.ApplicationSha256)}");
        builder.AppendLine();
        // The header has thirteen tab-separated columns, in the same order as the values appended
        // for each row below.
        builder.AppendLine(LocalizationService.IsEnglish
            ? "Backend\tGraphics adapter\tModel\tRuntime\tLoad\tFirst run\tMedian\tMin–max\tSpread\tSpeed\t1 minute audio\tMatch\tPeak memory"
            : "Backend\tВидеокарта\tМодель\tRuntime\tЗагрузка\tПервый запуск\tМедиана\tМин.–макс.\tРазброс\tСкорость\t1 минута аудио\tСовпадение\tПиковая память");

        foreach (var row in rows)
        {
            // The Match column shows the status text for failed rows, so the error message
            // replaces a meaningless percentage.
            builder.Append(row.BackendName).Append('\t')
                .Append(row.GpuDeviceText).Append('\t')
                .Append(row.ModelName).Append('\t')
                .Append(row.RuntimeText).Append('\t')
                .Append(row.LoadTimeText).Append('\t')
                .Append(row.ColdRunTimeText).Append('\t')
                .Append(row.RecognitionTimeText).Append('\t')
                .Append(row.RecognitionRangeText).Append('\t')
                .Append(row.SpreadText).Append('\t')
                .Append(row.SpeedText).Append('\t')
                .Append(row.AudioMinuteText).Append('\t')
                .Append(row.Success ? row.TextMatchText : row.StatusText).Append('\t')
                .AppendLine(row.PeakMemoryText);
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The version comes from the informational version attribute, then the assembly version, then
    /// a localized "unknown".
    /// </summary>
    private static BenchmarkEnvironmentInfo CreateEnvironmentInfo()
    {
        var applicationAssembly = typeof(BenchmarkService).Assembly;
        var applicationPath = ResolveApplicationBinary(applicationAssembly);
        var version = applicationAssembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? applicationAssembly.GetName().Version?.ToString()
            ?? (LocalizationService.IsEnglish ? "unknown" : "неизвестно");

        return new BenchmarkEnvironmentInfo
        {
            ApplicationVersion = version,
            ApplicationBinary = string.IsNullOrWhiteSpace(applicationPath)
                ? LocalizationService.IsEnglish ? "unknown" : "неизвестно"
                : Path.GetFileName(applicationPath),
            ApplicationSha256 = CalculateFileSha256(applicationPath),
            ApplicationBinaryLastWriteUtc = File.Exists(applicationPath)
                ? new DateTimeOffset(File.GetLastWriteTimeUtc(applicationPath))
                : null,
            WhisperNetVersion = typeof(Whisper.net.WhisperFactory).Assembly.GetName().Version?.ToString()
                ?? (LocalizationService.IsEnglish ? "unknown" : "неизвестно"),
            DotNetRuntime = RuntimeInformation.FrameworkDescription,
            OperatingSystem = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            LogicalProcessorCount = Environment.ProcessorCount,
            RecognitionThreads = Math.Clamp(Environment.ProcessorCount / 2, min: 1, max: 16),
            WarmupIterations = BenchmarkWorker.WarmupIterationCount,
            MeasuredIterations = BenchmarkWorker.MeasuredIterationCount
        };
    }

    /// <summary>
    /// When the app runs through the dotnet host, the process path points at the host, so the
    /// application's own dll in the base directory is used instead; if neither exists, the result
    /// is an empty string.
    /// </summary>
    private static string ResolveApplicationBinary(Assembly applicationAssembly)
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath)
            && !string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase)
            && File.Exists(processPath))
        {
            return processPath;
        }

        var assemblyPath = Path.Combine(AppContext.BaseDirectory, applicationAssembly.GetName().Name + ".dll");
        return File.Exists(assemblyPath) ? assemblyPath : string.Empty;
    }

    /// <summary>
    /// Returns an empty string for a missing or unreadable file instead of throwing, so building
    /// the environment info cannot fail here; ShortenHash then shows it as unknown.
    /// </summary>
    private static string CalculateFileSha256(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A 64-character hex SHA-256 is cut to its first 12 characters; a hash of 12 characters or
    /// fewer is returned whole, and an empty one becomes a localized "unknown".
    /// </summary>
    private static string ShortenHash(string hash)
    {
        if (hash.Length <= 12)
        {
            if (!string.IsNullOrWhiteSpace(hash))
            {
                return hash;
            }

            return LocalizationService.IsEnglish ? "unknown" : "неизвестно";
        }

        return hash[..12];
    }

    /// <summary>
    /// An empty input returns 0; an odd count takes the middle element, and an even count averages
    /// the two middle elements.
    /// </summary>
    private static double CalculateMedian(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(static value => value).ToArray();
        if (sorted.Length == 0)
        {
            return 0;
        }

        var middle = sorted.Length / 2;
        return sorted.Length % 2 != 0
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }

    /// <summary>
    /// Starts the current executable again in worker mode; ArgumentList passes each argument
    /// separately, so paths and device names containing spaces reach the worker intact.
    /// </summary>
    private static ProcessStartInfo CreateWorkerStartInfo(
        BenchmarkScenario scenario,
        string modelPath,
        string resultPath)
    {
        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Не удалось определить путь VoiceType.exe.");
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = AppPaths.ApplicationDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Under the dotnet host the worker would otherwise start without an application; the dll
        // is taken from this process's command line and passed as the first argument.
        if (string.Equals(
                Path.GetFileNameWithoutExtension(executablePath),
                "dotnet",
                StringComparison.OrdinalIgnoreCase))
        {
            var assemblyPath = Environment.GetCommandLineArgs()
                .FirstOrDefault(argument =>
                    string.Equals(Path.GetExtension(argument), ".dll", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(argument));
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                throw new InvalidOperationException("Не удалось определить сборку VoiceType для теста.");
            }

            startInfo.ArgumentList.Add(assemblyPath);
        }

        startInfo.ArgumentList.Add("--benchmark-worker");
        startInfo.ArgumentList.Add("--model");
        startInfo.ArgumentList.Add(modelPath);
        startInfo.ArgumentList.Add("--audio");
        startInfo.ArgumentList.Add(AppPaths.BenchmarkAudioPath);
        startInfo.ArgumentList.Add("--backend");
        startInfo.ArgumentList.Add(scenario.Backend.ToString());
        startInfo.ArgumentList.Add("--engine");
        startInfo.ArgumentList.Add(scenario.Model.Engine.ToString());
        // GPU options are passed only for GPU backends; the CPU worker gets no device arguments.
        if (scenario.Backend != ComputeBackend.Cpu)
        {
            startInfo.ArgumentList.Add("--gpu-device");
            startInfo.ArgumentList.Add(scenario.GpuDeviceIndex.ToString());
            startInfo.ArgumentList.Add("--gpu-name");
            startInfo.ArgumentList.Add(scenario.GpuDeviceName);
            // For Vulkan, the index sent to the native runtime is resolved separately from the
            // listed device index using the engine and device name; other GPU backends reuse the
            // listed index.
            var nativeDeviceIndex = scenario.Backend == ComputeBackend.VulkanGpu
                ? VulkanRuntimeDeviceProbe.ResolveNativeDeviceIndex(
                    scenario.Model.Engine,
                    scenario.GpuDeviceName,
                    scenario.GpuDeviceIndex)
                : scenario.GpuDeviceIndex;
            startInfo.ArgumentList.Add("--gpu-native-device");
            startInfo.ArgumentList.Add(nativeDeviceIndex.ToString());
        }
        startInfo.ArgumentList.Add("--result");
        startInfo.ArgumentList.Add(resultPath);
        return startInfo;
    }

    /// <summary>
    /// Failure rows keep the scenario identity and device so they still appear in the table.
    /// AudioDurationSeconds is left at 0 and no timings are set.
    /// </summary>
    private static BenchmarkResult CreateFailure(BenchmarkScenario scenario, string message)
        => new()
        {
            Backend = scenario.Backend,
            Model = scenario.Model.Value,
            ModelName = LocalizationService.Translate(scenario.Model.SettingsName),
            GpuDeviceIndex = scenario.GpuDeviceIndex,
            GpuDeviceName = scenario.GpuDeviceName,
            Success = false,
            AudioDurationSeconds = 0,
            ErrorMessage = message
        };

    /// <summary>
    /// CUDA and Vulkan failures get a backend prefix and a default reason when the worker gave
    /// none; CPU failures pass the worker message through or fall back to a generic text.
    /// </summary>
    private static string GetFriendlyWorkerError(ComputeBackend backend, string error)
    {
        if (backend == ComputeBackend.NvidiaGpu)
        {
            return "CUDA-тест недоступен: " + (string.IsNullOrWhiteSpace(error)
                ? "видеокарта или совместимый драйвер не найдены."
                : error);
        }
        if (backend == ComputeBackend.VulkanGpu)
        {
            return "Vulkan-тест недоступен: " + (string.IsNullOrWhiteSpace(error)
                ? "совместимая видеокарта или Vulkan-драйвер не найдены."
                : error);
        }
        return !string.IsNullOrWhiteSpace(error) ? error : "CPU-тест завершился с ошибкой.";
    }

    /// <summary>
    /// Scores the recognized text by word error against the reference text. Example: 20 reference
    /// words with 3 word edits give (1 − 3/20) × 100 = 85%.
    /// </summary>
    private static double CalculateTextMatch(string reference, string recognized)
    {
        var referenceWords = ExtractWords(reference);
        var recognizedWords = ExtractWords(recognized);
        if (referenceWords.Length == 0)
        {
            return 0;
        }

        var distance = CalculateEditDistance(referenceWords, recognizedWords);
        // The clamp matters because extra recognized words can push the distance above the
        // reference length; 25 edits against 20 words would give −25%, which is shown as 0.
        return Math.Clamp((1.0 - (double)distance / referenceWords.Length) * 100.0, 0, 100);
    }

    /// <summary>
    /// Lowercases the text, treats ё and е as the same letter, and keeps only runs of letters and
    /// decimal digits, so punctuation and spacing never count as errors.
    /// </summary>
    private static string[] ExtractWords(string text)
        => WordRegex()
            .Matches(text.ToLowerInvariant().Replace('ё', 'е'))
            .Select(static match => match.Value)
            .ToArray();

    /// <summary>
    /// Word-level Levenshtein distance that keeps only two rows of the table. previous[j] holds the
    /// cost of turning the first i−1 source words into the first j target words.
    /// </summary>
    private static int CalculateEditDistance(
        IReadOnlyList<string> source,
        IReadOnlyList<string> target)
    {
        // The first row is 0..n: turning zero source words into j target words takes j insertions.
        var previous = Enumerable.Range(0, target.Count + 1).ToArray();
        var current = new int[target.Count + 1];
        // After each source word the rows are swapped, so the finished row is always in previous,
        // which is why the result is read from previous and not from current.
        for (var i = 1; i <= source.Count; i++)
        {
            current[0] = i;
            for (var j = 1; j <= target.Count; j++)
            {
                // Words match only when they are exactly equal; ExtractWords has already
                // lowercased them and folded ё into е.
                var substitutionCost = string.Equals(source[i - 1], target[j - 1], StringComparison.Ordinal) ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitutionCost);
            }

            (previous, current) = (current, previous);
        }

        return previous[target.Count];
    }

    /// <summary>
    /// Exceptions are swallowed because the worker can exit between the HasExited check and Kill,
    /// and cleanup during cancellation must not hide the cancellation itself.
    /// </summary>
    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // The wait of up to five seconds gives the kill time to finish before the process
                // object is disposed.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletion failures are ignored so that cleanup in RunAsync's finally block cannot replace the
    /// run's result or its exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// \p{L} matches letters in any script and \p{Nd} matches decimal digits, so Cyrillic words and
    /// numbers both count as words.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)]
    private static partial Regex WordRegex();
}
