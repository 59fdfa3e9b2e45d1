/*
 * Runs the worker side of a named-pipe exchange. It validates the pipe name, ties its own lifetime
 * to a parent process identified by id and start time, connects, and reads a single request. It
 * then loads a Parakeet or Whisper model and serves transcribe jobs until a stop command, a
 * disconnect or a failure. Setup sends status lines, then one ready message, then each job gets a
 * status followed by a result or an error. A setup failure is sent as an error prefixed with the
 * current phase. Exit codes are 0 for a normal stop, 1 for a failure and 2 for bad arguments.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VoiceType.Models;

namespace VoiceType.Services;

public static class RecognitionWorker
{
    public const string WorkerSwitch = "--recognition-worker";

    /// <summary>
    /// Only the first argument is checked, ignoring case; the switch anywhere else in the list does
    /// not count.
    /// </summary>
    public static bool IsWorkerInvocation(IReadOnlyList<string> arguments) =>
        arguments.Count > 0 &&
        arguments[0].Equals(WorkerSwitch, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(IReadOnlyList<string> arguments)
    {
        // A missing pipe name becomes empty and fails the check below; only names with the fixed
        // prefix are accepted.
        string pipeName = Argument(arguments, "--pipe") ?? "";
        if (string.IsNullOrWhiteSpace(pipeName) ||
            !pipeName.StartsWith("VoiceType.Recognition.", StringComparison.Ordinal))
            return 2;

        using CancellationTokenSource cancellation = new();
        using Process? parent = OpenParent(arguments);
        // Exit code 2 is returned when the parent id or start time is missing, cannot be parsed,
        // or does not match a running process.
        if (parent is null)
            return 2;
        // This watcher is not awaited. If the parent exits first, it ends the whole worker process
        // with code 0. The Cancel in the outer finally stops it when RunAsync returns normally.
        _ = MonitorParentAsync(parent, cancellation.Token);
        await using NamedPipeClientStream pipe = new(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            Exception? failure = null;
            // The phase names the step in progress and prefixes any error reported from the catch
            // below, so it is updated before each step that can fail.
            string? phase = "Подключение";
            int exitCode = 0;
            try
            {
            // Waits up to 30 seconds for the server; a timeout throws and is reported under the
            // connecting phase.
            await pipe.ConnectAsync(30_000, cancellation.Token);
            using StreamReader reader = new(
                pipe,
                Encoding.UTF8,
                false,
                4096,
                leaveOpen: true);
            using StreamWriter writer = new(
                pipe,
                new UTF8Encoding(false),
                4096,
                leaveOpen: true)
            { AutoFlush = true };

            // Exactly one request comes first, and it fixes the engine, model, language, backend
            // and device for every later job on this connection.
            RecognitionWorkerRequest request =
                await RecognitionProtocol.ReadAsync<RecognitionWorkerRequest>(
                    reader,
                    cancellation.Token);
            // Translation is accepted only with Whisper; CreateProcessor repeats this check.
            if (request.TranslateToEnglish &&
                request.Engine != SpeechRecognitionEngine.Whisper)
                throw new InvalidOperationException(
                    "Для перевода требуется модель Whisper.");
            phase = "Инициализация runtime распознавания";
            await RecognitionProtocol.WriteAsync(
                writer,
                new RecognitionMessage(
                    "status",
                    phase),
                cancellation.Token);
            // The device selection is prepared once, and its requested index and device name are
            // echoed in the ready and result messages.
            GpuWorkerDeviceSelection deviceSelection =
                GpuWorkerDeviceSelector.Prepare(
                    request.Backend,
                    request.GpuDeviceIndex,
                    request.GpuDeviceName,
                    request.GpuNativeDeviceIndex);
            // The Parakeet path returns inside this block, so the Whisper runtime configuration
            // below runs only for other engines.
            if (request.Engine == SpeechRecognitionEngine.Parakeet)
            {
                phase = "Загрузка модели Parakeet";
                await RecognitionProtocol.WriteAsync(
                    writer,
                    new RecognitionMessage(
                        "status",
                        phase),
                    cancellation.Token);
                using NemoSpeechRecognizer recognizer = new(
                    request.ModelPath,
                    request.Backend,
                    deviceSelection.NativeDeviceIndex);
                // The lambda uses the recognizer, which the using declaration keeps alive until
                // RunJobsAsync has returned.
                exitCode = await RunJobsAsync(
                    pipe,
                    reader,
                    writer,
                    request,
                    deviceSelection,
                    recognizer.RuntimeName,
                    (audioPath, token) => recognizer.RecognizeAsync(
                        audioPath,
                        request.LanguageCode,
                        token),
                    cancellation.Token);
                return exitCode;
            }

            // The native Whisper runtime is configured for the backend before the factory loads
            // the model.
            await WhisperRuntimeConfigurator.ConfigureForRecognitionWorkerAsync(
                request.Backend,
                cancellation.Token);
            phase = "Загрузка модели Whisper";
            await RecognitionProtocol.WriteAsync(
                    writer,
                    new RecognitionMessage(
                        "status",
                        phase),
                    cancellation.Token);
            using Whisper.net.WhisperFactory factory =
                Whisper.net.WhisperFactory.FromPath(
                    request.ModelPath,
                    new Whisper.net.WhisperFactoryOptions
                    {
                        UseGpu = request.Backend != ComputeBackend.Cpu,
                        GpuDevice = deviceSelection.WhisperDeviceIndex
                    });
            using Whisper.net.WhisperProcessor processor = CreateProcessor(factory, request);
            // The factory enables GPU use for every backend except Cpu, and the processor built
            // from it is reused for every job.
            exitCode = await RunJobsAsync(
                pipe,
                reader,
                writer,
                request,
                deviceSelection,
                WhisperRuntimeConfigurator.GetActiveDisplayName(),
                async (audioPath, token) =>
                {
                    // Each job opens its own audio file, and the file is closed when that
                    // transcription finishes.
                    await using FileStream audio =
                        File.OpenRead(audioPath);
                    StringBuilder transcript = new();
                    await foreach (Whisper.net.SegmentData segment in
                        processor.ProcessAsync(audio, token))
                    {
                        // Segments that format to empty text are skipped, and the rest are joined
                        // with single spaces. For example, the segments "Hello" and "world" become
                        // "Hello world".
                        string text = WhisperTranscriber.FormatSegment(segment.Text);
                        if (text.Length == 0)
                            continue;
                        if (transcript.Length > 0)
                            transcript.Append(' ');
                        transcript.Append(text);
                    }
                    return transcript.ToString().Trim();
                },
                cancellation.Token);
            return exitCode;
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Execution reaches here only after a caught exception, because every successful path
            // returns inside the try.
            if (failure is not null)
            {
                // A new writer is created because the one in the try block has been disposed by
                // now. The error is sent only while the pipe is still connected, and any failure
                // to write it is ignored so the exit code is still returned.
                if (pipe.IsConnected)
                {
                    try
                    {
                        using StreamWriter failureWriter =
                            new(
                                pipe,
                                new UTF8Encoding(false),
                                leaveOpen: true)
                            { AutoFlush = true };
                        await RecognitionProtocol.WriteAsync(
                            failureWriter,
                            new RecognitionMessage("error", phase + ": " + failure.Message),
                            CancellationToken.None);
                    }
                    catch
                    {
                    }
                }
                exitCode = 1;
            }
            return exitCode;
        }
        finally
        {
            // Cancels the parent watcher so it stops waiting once the worker is returning on its
            // own.
            cancellation.Cancel();
        }
    }

    /// <summary>
    /// Sends one ready message, then handles one job at a time. It returns 0 on a stop command or
    /// once the pipe reports it is disconnected, and 1 after the first failed transcription. An
    /// unknown command, or a read past the end of the stream, throws out to RunAsync's catch
    /// instead.
    /// </summary>
    private static async Task<int> RunJobsAsync(
        NamedPipeClientStream pipe,
        StreamReader reader,
        StreamWriter writer,
        RecognitionWorkerRequest request,
        GpuWorkerDeviceSelection deviceSelection,
        string runtimeName,
        Func<string, CancellationToken, Task<string>> transcribe,
        CancellationToken token)
    {
        await RecognitionProtocol.WriteAsync(
            writer,
            new RecognitionMessage(
                "ready",
                Result: new()
                {
                    Success = true,
                    Backend = request.Backend,
                    GpuDeviceIndex = deviceSelection.RequestedDeviceIndex,
                    GpuDeviceName = deviceSelection.DeviceName,
                    RuntimeName = runtimeName
                }),
            token);

        // Connection state is checked only between jobs; if the server closes the pipe, the
        // following read throws EndOfStreamException.
        while (pipe.IsConnected)
        {
            RecognitionWorkerJob job =
                await RecognitionProtocol.ReadAsync<RecognitionWorkerJob>(
                    reader,
                    token);
            if (job.Command == "stop")
                break;
            if (job.Command != "transcribe")
                throw new InvalidDataException("Неизвестная команда распознавания.");
            await RecognitionProtocol.WriteAsync(
                writer,
                new RecognitionMessage("status", "Распознавание аудио"),
                token);
            // Only failures of transcription or of sending its result are caught here. Each is
            // reported with a fixed prefix and ends the session.
            try
            {
                string transcript = await transcribe(job.AudioPath, token);
                await RecognitionProtocol.WriteAsync(
                    writer,
                    new RecognitionMessage(
                        "result",
                        Result: new()
                        {
                            Success = true,
                            Transcript = transcript,
                            Backend = request.Backend,
                            GpuDeviceIndex = deviceSelection.RequestedDeviceIndex,
                            GpuDeviceName = deviceSelection.DeviceName,
                            RuntimeName = runtimeName
                        }),
                    token);
            }
            catch (Exception ex)
            {
                await RecognitionProtocol.WriteAsync(
                    writer,
                    new RecognitionMessage(
                        "error",
                        "Распознавание аудио: " + ex.Message),
                    token);
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Uses half the logical processors as threads, clamped to between 1 and 16. For example, 12
    /// processors give 6 threads and 40 give 16. Beam search runs at temperature 0.
    /// </summary>
    private static Whisper.net.WhisperProcessor CreateProcessor(
        Whisper.net.WhisperFactory factory,
        RecognitionWorkerRequest request)
    {
        Whisper.net.WhisperProcessorBuilder builder = factory.CreateBuilder()
            .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 16))
            .WithBeamSearchSamplingStrategy()
            .WithTemperature(0f)
            .WithNoSpeechThreshold(0.60f);
        // The translation branch returns early, so no prompt is added and the language code is
        // passed exactly as given.
        if (request.TranslateToEnglish)
        {
            if (request.Engine != SpeechRecognitionEngine.Whisper)
                throw new InvalidOperationException(
                    "Для перевода требуется модель Whisper.");
            builder.WithLanguage(request.LanguageCode).WithTranslate();
            return builder.Build();
        }
        else if (request.LanguageCode == "auto")
            builder.WithLanguageDetection();
        else
            builder.WithLanguage(request.LanguageCode);
        // The prompt is composed from the language and the custom dictionary text, and an empty
        // result adds no prompt.
        string prompt = RecognitionPrompt.Compose(
            request.LanguageCode,
            request.CustomDictionaryPrompt);
        if (prompt.Length > 0)
            builder.WithPrompt(prompt);
        return builder.Build();
    }

    private static string? Argument(IReadOnlyList<string> args, string name)
    {
        // The loop stops before the last element so that index + 1 stays in range. It returns the
        // value after the first match, or null when the name is absent or comes last. For example,
        // ["--pipe", "x"] gives "x".
        for (int index = 0; index < args.Count - 1; index++)
            if (args[index] == name)
                return args[index + 1];
        return null;
    }

    private static Process? OpenParent(IReadOnlyList<string> args)
    {
        try
        {
            // Missing arguments default to "0". Parse errors, an absent process or an unreadable
            // start time are all caught and give null.
            Process process = Process.GetProcessById(
                int.Parse(Argument(args, "--parent-process") ?? "0"));
            // Matching the start time in UTC ticks rejects a different process that now holds the
            // same id.
            if (process.StartTime.ToUniversalTime().Ticks ==
                long.Parse(Argument(args, "--parent-start") ?? "0"))
                return process;
            process.Dispose();
        }
        catch
        {
        }
        return null;
    }

    private static async Task MonitorParentAsync(
        Process parent,
        CancellationToken token)
    {
        try
        {
            // Exits the worker when the parent ends; the cancellation raised when RunAsync
            // finishes is swallowed.
            await parent.WaitForExitAsync(token);
            Environment.Exit(0);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
