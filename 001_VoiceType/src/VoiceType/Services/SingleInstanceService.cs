using System.Diagnostics;

namespace VoiceType.Services;

/// <summary>
/// One primary instance per user session: a named mutex marks it, and a named manual-reset event
/// carries activation requests from later launches. Both names are built from the same id.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private readonly Mutex _instanceMutex;
    private readonly EventWaitHandle _activationRequested;
    private readonly ManualResetEvent _stopListening = new(false);
    private Thread? _listener;
    private bool _disposed;

    public SingleInstanceService(string id)
    {
        _instanceMutex = new Mutex(true, id + ".Instance", out var createdNew);
        IsPrimaryInstance = createdNew;
        _activationRequested = new EventWaitHandle(false, EventResetMode.ManualReset, id + ".Activate");
    }

    public bool IsPrimaryInstance { get; }

    /// <summary>
    /// Sets the event and waits until the primary has taken it (reset it) or the timeout passes.
    /// A primary that is still starting picks the request up once it listens.
    /// </summary>
    public void SignalPrimaryInstance(TimeSpan timeout)
    {
        _activationRequested.Set();
        var elapsed = Stopwatch.StartNew();
        while (_activationRequested.WaitOne(0) && elapsed.Elapsed < timeout)
            Thread.Sleep(50);
    }

    /// <summary>
    /// The callback runs on a background thread, once per request.
    /// </summary>
    public void StartListening(Action onActivationRequested)
    {
        _listener = new Thread(() =>
        {
            WaitHandle[] handles = [_activationRequested, _stopListening];
            while (WaitHandle.WaitAny(handles) == 0)
            {
                _activationRequested.Reset();
                onActivationRequested();
            }
        })
        {
            IsBackground = true,
            Name = "VoiceType single instance"
        };
        _listener.Start();
    }

    /// <summary>
    /// Releases ownership so a restarted process can become the primary instance. It must run on
    /// the thread that created the service, which owns the mutex.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stopListening.Set();
        // The listener must leave its wait before the handles it waits on are closed.
        _listener?.Join(TimeSpan.FromSeconds(1));
        if (IsPrimaryInstance) _instanceMutex.ReleaseMutex();
        _instanceMutex.Dispose();
        _activationRequested.Dispose();
    }
}
