/*
 * Keeps one recognition worker process alive so that several audio files can be transcribed
 * without reloading the model. The constructor creates a current-user named pipe, starts the same
 * executable with worker arguments, and begins ConnectAndPrepareAsync. That task sends the
 * RecognitionWorkerRequest and waits for a ready message. TranscribeAsync sends jobs one at a time
 * under a semaphore and reads status messages until a successful result arrives. Any failure ends
 * the worker, and DisposeAsync cancels the shared lifetime token before releasing the resources.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Удерживает один GPU-runtime процесс для всего простоя. Это устраняет
/// загрузку Whisper/CUDA/DirectCompute DLL на каждую фразу.
/// </summary>
public sealed class ReusableRecognitionWorkerSession : IAsyncDisposable
{
    /// <summary>
    /// Allows a single client instance. Reader and writer share it in both directions, with one
    /// JSON message per protocol exchange.
    /// </summary>
    private readonly NamedPipeServerStream _pipe;
    private readonly Process _process;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    /// <summary>
    /// Serializes use of the pipe. Only one job, or the disposal, can read and write at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync. Every wait links to it, so disposal aborts pending reads and
    /// connects.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Completes when the worker reports ready. It faults on an early exit, an error message, an
    /// unexpected reply or the 5-minute limit.
    /// </summary>
    private readonly Task _ready;
    private readonly RecognitionWorkerRequest _request;
    /// <summary>
    /// Holds 0 while open and 1 once disposal has begun. It is changed only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Holds the last status detail from the worker, quoted in the timeout message so the caller
    /// sees where the worker stalled.
    /// </summary>
    private string _stage = "Запуск процесса";

    internal ReusableRecognitionWorkerSession(RecognitionWorkerRequest request)
    {
        _request = request;
        // A fresh GUID per session keeps concurrent sessions from colliding on one pipe name.
        var pipeName = $"VoiceType.Recognition.{Guid.NewGuid():N}";
        _pipe = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        _reader = new StreamReader(_pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false), 4096, leaveOpen: true);

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath
                    ?? throw new InvalidOperationException("Не найден VoiceType.exe."),
                WorkingDirectory = AppPaths.ApplicationDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // When running under the dotnet host, the process path is dotnet itself, so the app's
            // DLL must be the first argument.
            if (Path.GetFileNameWithoutExtension(startInfo.FileName)
                    .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VoiceType.dll"));
            }
            startInfo.ArgumentList.Add("--recognition-worker");
            startInfo.ArgumentList.Add("--pipe");
            startInfo.ArgumentList.Add(pipeName);
            startInfo.ArgumentList.Add("--parent-process");
            // The parent's id and UTC start ticks go to the worker as arguments.
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            using var current = Process.GetCurrentProcess();
            startInfo.ArgumentList.Add("--parent-start");
            startInfo.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString());
            _process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Не удалось запустить GPU-процесс.");
            _ready = ConnectAndPrepareAsync();
            // Reading Exception marks a faulted _ready as observed, even if no caller ever awaits
            // it.
            _ = _ready.ContinueWith(
                static ready => ready.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
            // The process failed to start, so the pipe objects are released here because no
            // DisposeAsync will follow.
            _reader.Dispose();
            _writer.Dispose();
            _pipe.Dispose();
            _lifetime.Dispose();
            throw;
        }
    }

    public string ModelPath => _request.ModelPath;
    public SpeechRecognitionEngine Engine => _request.Engine;
    public string LanguageCode => _request.LanguageCode;
    public string CustomDictionaryPrompt => _request.CustomDictionaryPrompt;
    public ComputeBackend Backend => _request.Backend;
    public int GpuDeviceIndex => _request.GpuDeviceIndex;
    public bool TranslateToEnglish => _request.TranslateToEnglish;
    /// <summary>
    /// True only when the process is alive and the handshake finished successfully. IsAlive alone
    /// stays true while loading.
    /// </summary>
    public bool IsReady => IsAlive && _ready.IsCompletedSuccessfully;
    public bool IsAlive => Volatile.Read(in _disposed) == 0
        && !_process.HasExited
        && !_lifetime.IsCancellationRequested;

    /// <summary>
    /// Decides whether this session can serve a request. Model paths compare ignoring case, while
    /// the other strings compare exactly. A dead or disposed session never matches.
    /// </summary>
    public bool Matches(
        SpeechRecognitionEngine engine,
        string modelPath,
        string languageCode,
        string customDictionaryPrompt,
        ComputeBackend backend,
        int gpuDeviceIndex,
        bool translateToEnglish = false)
    {
        return IsAlive
            && Engine == engine
            && ModelPath.Equals(modelPath, StringComparison.OrdinalIgnoreCase)
            && LanguageCode == languageCode
            && CustomDictionaryPrompt == customDictionaryPrompt
            && Backend == backend
            && GpuDeviceIndex == gpuDeviceIndex
            && TranslateToEnglish == translateToEnglish;
    }

    /// <summary>
    /// Performs the handshake. It connects, writes the request, then loops over status messages
    /// until ready, and records the reported device if a result is attached.
    /// </summary>
    private async Task ConnectAndPrepareAsync()
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            var connection = _pipe.WaitForConnectionAsync(timeout.Token);
            var exited = _process.WaitForExitAsync(timeout.Token);
            // If the worker dies before connecting, WaitForConnection would otherwise keep waiting
            // until the timeout. A cancelled exit wait is a timeout or disposal, which the
            // connection wait then reports.
            if (await Task.WhenAny(connection, exited) == exited && exited.IsCompletedSuccessfully)
                throw new InvalidOperationException("GPU-процесс завершился до подключения.");
            await connection;
            // Set after connecting so that each protocol write reaches the worker without an
            // explicit flush.
            _writer.AutoFlush = true;
            await RecognitionProtocol.WriteAsync(_writer, _request, timeout.Token);

            while (true)
            {
                var message = await RecognitionProtocol.ReadAsync<RecognitionMessage>(
                    _reader,
                    timeout.Token);
                if (message.Kind == "ready")
                {
                    var result = message.Result;
                    if (result is not null) GpuDeviceDetector.RememberDevice(result);
                    return;
                }
                HandleStatus(message);
            }
        }
        catch
        {
            // A failed handshake leaves no usable worker, so the process is terminated before the
            // fault propagates to _ready.
            RecognitionWorkerClient.TryTerminate(_process);
            throw;
        }
    }

    public async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
    {
        await _ready.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The 30-minute limit covers waiting for the gate, for readiness and for the whole reply. A
    /// result with Success false is not returned; HandleStatus rejects it as an unexpected reply.
    /// </summary>
    public async Task<RecognitionWorkerResult> TranscribeAsync(
        string audioPath,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        // Jobs queue here, because interleaved writes or reads would mix the replies of two jobs.
        await _gate.WaitAsync(timeout.Token);
        try
        {
            await _ready.WaitAsync(timeout.Token);
            await RecognitionProtocol.WriteAsync(
                _writer,
                new RecognitionWorkerJob { AudioPath = audioPath },
                timeout.Token);

            while (true)
            {
                var message = await RecognitionProtocol.ReadAsync<RecognitionMessage>(
                    _reader,
                    timeout.Token);
                if (message.Kind == "result" && message.Result is { Success: true } result)
                    return result;
                HandleStatus(message);
            }
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // Reached only when the internal limit fired, not the caller's token or disposal. That
            // cancellation becomes a TimeoutException naming the last stage.
            RecognitionWorkerClient.TryTerminate(_process);
            throw new TimeoutException("Превышено время ожидания GPU: " + _stage + ".");
        }
        catch
        {
            // After any other failure the pipe state is unknown, so the worker is ended, and
            // IsAlive turns false once it exits.
            RecognitionWorkerClient.TryTerminate(_process);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void HandleStatus(RecognitionMessage message)
    {
        // A Whisper worker on a GPU fails as a WhisperGpuException, so the caller can skip the
        // other Whisper models on that device.
        if (message.Kind == "error")
            throw Engine == SpeechRecognitionEngine.Whisper && Backend != ComputeBackend.Cpu
                ? new WhisperGpuException(message.Detail ?? "Ошибка GPU.")
                : new InvalidOperationException(message.Detail ?? "Ошибка GPU.");
        // Only status messages may appear between a request and its ready or result. Anything else
        // is treated as a protocol error.
        if (message.Kind != "status")
            throw new InvalidDataException("Неожиданный ответ GPU-процесса.");
        // A status without detail keeps the previous stage.
        _stage = message.Detail ?? _stage;
    }

    /// <summary>
    /// Runs once. Cancelling first wakes any job waiting on the pipe, and that job releases the
    /// gate so disposal can take it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _lifetime.Cancel();
        RecognitionWorkerClient.TryTerminate(_process);
        await _gate.WaitAsync();
        try
        {
            // The handshake task's outcome is ignored; awaiting it only ensures it no longer
            // touches the pipe or process.
            try { await _ready; } catch { }
            // Waits at most 3 seconds for the terminated worker to exit before disposing its
            // handle.
            try { await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
            catch { }
            _reader.Dispose();
            // Disposing the writer flushes into a pipe whose other end may be gone, so these
            // errors are ignored.
            try { _writer.Dispose(); } catch (IOException) { } catch (InvalidOperationException) { }
            _pipe.Dispose();
            _process.Dispose();
            _lifetime.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// Sent to the worker as the first pipe message. The defaults are automatic language detection and
/// an empty prompt.
/// </summary>
public sealed class RecognitionWorkerRequest
{
    public SpeechRecognitionEngine Engine { get; init; }
    public string ModelPath { get; init; } = "";
    public string LanguageCode { get; init; } = "auto";
    public string CustomDictionaryPrompt { get; init; } = "";
    public bool TranslateToEnglish { get; init; }
    public ComputeBackend Backend { get; init; }
    public int GpuDeviceIndex { get; init; }
    public string GpuDeviceName { get; init; } = "";
    /// <summary>
    /// The default of -1 means no native device index was supplied.
    /// </summary>
    public int GpuNativeDeviceIndex { get; init; } = -1;
}

public sealed class RecognitionWorkerJob
{
    /// <summary>
    /// Every job the session sends uses the default transcribe command; only the audio path varies.
    /// </summary>
    public string Command { get; init; } = "transcribe";
    public string AudioPath { get; init; } = "";
}

/// <summary>
/// Carries both a finished transcript and the device information returned with the ready message.
/// </summary>
public sealed class RecognitionWorkerResult
{
    public string Transcript { get; init; } = "";
    public bool Success { get; init; }
    public ComputeBackend Backend { get; init; }
    public int GpuDeviceIndex { get; init; }
    public string GpuDeviceName { get; init; } = "";
    public string RuntimeName { get; init; } = "";
    public string? ErrorMessage { get; init; }
}
