/*
 * Captures microphone audio as 16 kHz, 16-bit mono PCM, writes it to a timestamped WAV file and
 * hands each buffer to SamplesAvailable subscribers as floats. Start opens the device and the file
 * and wires two NAudio handlers. DataAvailable appends to the file and counts samples.
 * RecordingStopped releases the writer and device and completes a task that StopAsync waits on.
 * The fields holding the device, writer and completion are read and changed under _syncRoot,
 * because NAudio raises its events from its own callbacks.
 */
using NAudio.Wave;

namespace VoiceType.Services;

public sealed class AudioRecorder : IDisposable
{
    private readonly object _syncRoot = new();
    private WaveIn? _waveIn;
    private WaveFileWriter? _writer;
    /// <summary>
    /// Created by each Start and completed by the RecordingStopped handler, or faulted if NAudio
    /// reports an error.
    /// </summary>
    private TaskCompletionSource? _stopCompletion;
    private bool _disposed;

    public string? RecordingPath { get; private set; }

    public event Action<float[]>? SamplesAvailable;

    /// <summary>
    /// Counts 16-bit samples, which is bytes divided by two; with one channel this equals frames.
    /// </summary>
    public long RecordedSamples { get; private set; }

    public string Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_syncRoot)
        {
            // A second Start while a device is open throws rather than replacing the open device.
            if (_waveIn is not null)
            {
                throw new InvalidOperationException("Запись уже запущена.");
            }

            var location = AppPaths.RecordingsDirectory;
            Directory.CreateDirectory(location);
            RecordingPath = Path.Combine(location, $"recording-{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
            RecordedSamples = 0;

            // At 16 000 samples per second, each 50 ms buffer holds 800 samples, which is 1 600
            // bytes.
            var waveIn = new WaveIn
            {
                DeviceNumber = 0,
                BufferMilliseconds = 50,
                NumberOfBuffers = 3,
                WaveFormat = new WaveFormat(16_000, 16, 1)
            };
            var pcm16Writer = new WaveFileWriter(RecordingPath, waveIn.WaveFormat);
            // Asynchronous continuations keep code that awaits StopAsync from running inline
            // inside the RecordingStopped handler.
            var stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            waveIn.DataAvailable += (_, args) =>
            {
                lock (_syncRoot)
                {
                    _writer?.Write(args.Buffer, 0, args.BytesRecorded);
                    RecordedSamples += args.BytesRecorded / 2;
                }

                // The delegate is copied once so that a subscriber removed after the null check
                // cannot make the call fail; the conversion and the callbacks run outside the
                // lock.
                var subscribers = SamplesAvailable;
                if (subscribers is not null)
                {
                    var samples = new float[args.BytesRecorded / 2];
                    for (var index = 0; index < samples.Length; index++)
                    {
                        // Dividing by 32768 puts samples in [-1, 1): -32768 becomes -1.0 and 16384
                        // becomes 0.5.
                        samples[index] = BitConverter.ToInt16(args.Buffer, index * 2) / 32768f;
                    }

                    subscribers(samples);
                }
            };

            waveIn.RecordingStopped += (_, args) =>
            {
                lock (_syncRoot)
                {
                    _writer?.Dispose();
                    _writer = null;
                    _waveIn?.Dispose();
                    _waveIn = null;
                }

                if (args.Exception is not null)
                {
                    stopCompletion.TrySetException(args.Exception);
                }
                else
                {
                    stopCompletion.TrySetResult();
                }
            };

            _waveIn = waveIn;
            _writer = pcm16Writer;
            _stopCompletion = stopCompletion;

            try
            {
                waveIn.StartRecording();
                return RecordingPath;
            }
            catch
            {
                pcm16Writer.Dispose();
                waveIn.Dispose();
                _writer = null;
                _waveIn = null;
                _stopCompletion = null;
                throw;
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task completion;
        WaveIn? waveIn;

        lock (_syncRoot)
        {
            if (_waveIn is null || _stopCompletion is null)
            {
                return;
            }

            completion = _stopCompletion.Task;
            waveIn = _waveIn;
        }

        // Called outside the lock because the RecordingStopped handler itself takes _syncRoot.
        waveIn.StopRecording();
        // Throws TimeoutException after five seconds, OperationCanceledException on cancellation,
        // or the device error passed to RecordingStopped.
        await completion.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        WaveIn? waveIn;
        WaveFileWriter? writer;

        lock (_syncRoot)
        {
            // The fields are cleared first, so the RecordingStopped handler finds nothing to
            // dispose and the writer and device are released only here.
            waveIn = _waveIn;
            writer = _writer;
            _writer = null;
            _waveIn = null;
        }

        try
        {
            waveIn?.StopRecording();
        }
        catch
        {
            // The device may already be stopped if Windows removed it.
        }

        writer?.Dispose();
        waveIn?.Dispose();
    }
}
