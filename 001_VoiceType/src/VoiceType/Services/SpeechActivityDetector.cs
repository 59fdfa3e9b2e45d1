using VoiceType.Models;
using Whisper.net;

namespace VoiceType.Services;

public sealed record SpeechActivityResult(bool ContainsSpeech, TimeSpan TotalSpeechDuration);

/// <summary>
/// Silero VAD through Whisper.net. The model loads on first use and stays loaded; calls are
/// serialized, so the warm-up monitor and the final check can share one instance.
/// </summary>
public sealed class SpeechActivityDetector : IDisposable
{
    private readonly string? _modelPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WhisperVadFactory? _factory;
    private WhisperVadProcessor? _processor;
    private bool _disposed;

    /// <summary>
    /// A null path means the VAD model in its usual data location.
    /// </summary>
    public SpeechActivityDetector(string? modelPath = null)
    {
        _modelPath = modelPath;
    }

    /// <summary>
    /// The file must be a 16 kHz mono PCM WAV, as written by the recorder and the audio importer.
    /// </summary>
    public async Task<SpeechActivityResult> AnalyzeAsync(string wavPath, CancellationToken token)
    {
        await using var audio = File.OpenRead(wavPath);
        return await DetectAsync(processor => processor.DetectSpeechAsync(audio, token), token);
    }

    public Task<SpeechActivityResult> AnalyzeSamplesAsync(float[] samples, CancellationToken token) =>
        DetectAsync(processor => processor.DetectSpeechAsync(samples, token), token);

    private async Task<SpeechActivityResult> DetectAsync(
        Func<WhisperVadProcessor, Task<IReadOnlyList<VadSegmentData>>> detect,
        CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var segments = await detect(_processor ??= CreateProcessor());
            var total = TimeSpan.FromTicks(segments.Sum(segment => (segment.End - segment.Start).Ticks));
            return new SpeechActivityResult(segments.Count > 0, total);
        }
        finally
        {
            _gate.Release();
        }
    }

    private WhisperVadProcessor CreateProcessor()
    {
        var path = _modelPath ?? AppPaths.VadModelPath;
        if (!File.Exists(path))
            throw new FileNotFoundException("Модель Silero VAD не найдена.", path);

        // Nothing else loads the Whisper runtime in the UI process, and recognition itself runs
        // in worker processes, so the CPU runtime is prepared here.
        WhisperRuntimeConfigurator.PrepareForRecognition(ComputeBackend.Cpu);
        try
        {
            _factory = WhisperVadFactory.FromPath(path);
            return _factory.CreateBuilder().WithUseGpu(false).Build();
        }
        catch (Exception exception)
        {
            _factory?.Dispose();
            _factory = null;
            throw new InvalidDataException("Не удалось загрузить модель Silero VAD: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Waits for an analysis in flight to finish before the native model is released.
    /// </summary>
    public void Dispose()
    {
        _gate.Wait();
        try
        {
            if (_disposed)
                return;
            _disposed = true;
            _processor?.Dispose();
            _factory?.Dispose();
            _processor = null;
            _factory = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
