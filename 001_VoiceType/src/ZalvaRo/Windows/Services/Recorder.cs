using NAudio;
using NAudio.Wave;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;

/// <summary>One finished capture: a complete WAV file, its length and its loudest sample in dBFS.</summary>
public sealed record Recording(byte[] Wav, TimeSpan Duration, double PeakDb);

/// <summary>The microphone could not be opened; the message is shown to the user as is.</summary>
public sealed class RecorderException(string message) : Exception(message);

/// <summary>
/// Microphone capture at 16 kHz mono PCM16 through WinMM. NAudio 3's WaveIn (the former
/// WaveInEvent) runs on event callbacks and needs no message loop, so it also records while the UI
/// thread sleeps (--mic-test).
/// </summary>
public sealed class Recorder : IDisposable
{
    private const int SampleRate = 16000;

    private readonly object _gate = new();
    private readonly MemoryStream _pcm = new();
    private readonly ManualResetEventSlim _stopped = new(true);
    private WaveIn? _wave;
    private int _peak;

    /// <summary>Level of each captured buffer, 0..1 (LevelMeter's window); raised on the capture thread.</summary>
    public event Action<double>? Level;

    public bool IsRecording { get; private set; }

    /// <summary>Length of the audio captured so far, by the recorder's own clock.</summary>
    public TimeSpan Elapsed
    {
        get { lock (_gate) return TimeSpan.FromSeconds(WavEncoder.DurationSeconds((int)_pcm.Length, SampleRate)); }
    }

    /// <summary>Input device names; an index here is the index Start takes.</summary>
    public static IReadOnlyList<string> Devices()
    {
        var names = new List<string>();
        for (var i = 0; i < WaveIn.DeviceCount; i++) names.Add(WaveIn.GetCapabilities(i).ProductName);
        return names;
    }

    /// <summary>Starts capturing; -1 is the Windows default device.</summary>
    public void Start(int deviceIndex)
    {
        if (IsRecording) return;
        if (WaveIn.DeviceCount == 0) throw new RecorderException("میکروفونی پیدا نشد؛ یک میکروفون وصل کن.");
        lock (_gate)
        {
            _pcm.SetLength(0);
            _peak = 0;
        }

        // Built and started with no synchronization context, so RecordingStopped is raised on the
        // capture thread and Stop can wait for the last buffer even when called from the UI thread.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _wave = new WaveIn
            {
                DeviceNumber = deviceIndex < WaveIn.DeviceCount ? deviceIndex : -1,
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = 50,
            };
            _wave.DataAvailable += OnData;
            _wave.RecordingStopped += (_, _) => _stopped.Set();
            _stopped.Reset();
            _wave.StartRecording();
        }
        catch (MmException)
        {
            Close();
            _stopped.Set();
            throw new RecorderException("میکروفون باز نشد؛ دسترسی برنامه‌ها به میکروفون را بررسی کن.");
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        IsRecording = true;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var buffer = e.Buffer.AsSpan(0, e.BytesRecorded);
        lock (_gate)
        {
            _pcm.Write(buffer);
            for (var i = 0; i + 1 < buffer.Length; i += 2)
                _peak = Math.Max(_peak, Math.Abs((int)BitConverter.ToInt16(buffer[i..])));
        }
        Level?.Invoke(LevelMeter.Normalize(LevelMeter.RmsDb(buffer)));
    }

    /// <summary>Ends the capture and returns it; an empty recording when nothing was running.</summary>
    public Recording Stop()
    {
        Halt();
        lock (_gate)
        {
            var pcm = _pcm.ToArray();
            var peakDb = _peak == 0 ? double.NegativeInfinity : 20 * Math.Log10(_peak / 32768.0);
            return new Recording(WavEncoder.Encode(pcm, SampleRate),
                TimeSpan.FromSeconds(WavEncoder.DurationSeconds(pcm.Length, SampleRate)), peakDb);
        }
    }

    /// <summary>Ends the capture and throws the audio away.</summary>
    public void Cancel()
    {
        Halt();
        lock (_gate) _pcm.SetLength(0);
    }

    private void Halt()
    {
        if (_wave is null) return;
        IsRecording = false;
        _wave.StopRecording();
        // The buffers still queued arrive before RecordingStopped.
        _stopped.Wait(TimeSpan.FromSeconds(1));
        Close();
    }

    private void Close()
    {
        if (_wave is null) return;
        _wave.DataAvailable -= OnData;
        _wave.Dispose();
        _wave = null;
    }

    public void Dispose()
    {
        Halt();
        _stopped.Dispose();
    }
}
