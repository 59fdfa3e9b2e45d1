namespace VoiceType.Services;

/// <summary>
/// Watches the microphone samples during recording and reports the first detected speech once,
/// so the recognition worker can warm up while the user is still talking.
/// </summary>
public sealed class SpeechWarmupMonitor : IAsyncDisposable
{
    /// <summary>
    /// One second at 16 kHz is analysed at a time; the recorder delivers about 800 samples every
    /// 50 ms.
    /// </summary>
    private const int WindowSamples = 16_000;
    private readonly SpeechActivityDetector _detector;
    private readonly Action _onSpeechDetected;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly object _syncRoot = new();
    private readonly float[] _window = new float[WindowSamples];
    private int _count;
    private Task _analysis = Task.CompletedTask;
    private bool _detected;
    private bool _disposed;

    public SpeechWarmupMonitor(SpeechActivityDetector detector, Action onSpeechDetected)
    {
        _detector = detector;
        _onSpeechDetected = onSpeechDetected;
    }

    /// <summary>
    /// Called on the recorder's thread; it only copies samples and never waits for an analysis.
    /// While one is running, the window keeps the most recent second.
    /// </summary>
    public void AddSamples(float[] samples)
    {
        lock (_syncRoot)
        {
            if (_detected || _disposed)
                return;

            var take = Math.Min(samples.Length, WindowSamples);
            var overflow = Math.Max(0, _count + take - WindowSamples);
            if (overflow > 0)
            {
                Array.Copy(_window, overflow, _window, 0, _count - overflow);
                _count -= overflow;
            }
            Array.Copy(samples, samples.Length - take, _window, _count, take);
            _count += take;
            if (_count < WindowSamples || !_analysis.IsCompleted)
                return;

            var window = _window.ToArray();
            _count = 0;
            _analysis = Task.Run(() => AnalyzeAsync(window));
        }
    }

    private async Task AnalyzeAsync(float[] window)
    {
        try
        {
            var result = await _detector.AnalyzeSamplesAsync(window, _cancellation.Token);
            if (!result.ContainsSpeech)
                return;
            lock (_syncRoot)
            {
                if (_detected || _disposed)
                    return;
                _detected = true;
            }
            _onSpeechDetected();
        }
        catch
        {
            // Warming up is only a head start: a cancelled or failed check is dropped here, and
            // the check after recording reports any real failure.
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task analysis;
        lock (_syncRoot)
        {
            if (_disposed)
                return;
            _disposed = true;
            _cancellation.Cancel();
            analysis = _analysis;
        }
        await analysis;
        _cancellation.Dispose();
    }
}
