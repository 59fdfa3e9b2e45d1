using System.Windows.Threading;

namespace ZalvaRo.Windows.Services;

/// <summary>
/// One running copy per user: a named mutex owns the instance and three named events carry show,
/// open and quit. Files to open wait in an inbox file under the data folder, since an event
/// carries nothing. Every name ends with the instance suffix, so dev and normal copies coexist.
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = $"VoiceType.{Environment.UserName}{AppPaths.InstanceSuffix}";
    private static readonly string InboxFile = Path.Combine(AppPaths.DataDir, "inbox.txt");

    private static Mutex? _mutex;
    private static bool _owned;

    public static bool TryAcquire()
    {
        _mutex ??= new Mutex(false, Name);
        try { _owned = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { _owned = true; } // the previous owner died; it is ours now
        return _owned;
    }

    /// <summary>Safe to call when TryAcquire never ran or failed.</summary>
    public static void Release()
    {
        if (_owned) _mutex?.ReleaseMutex();
        _owned = false;
        _mutex?.Dispose();
        _mutex = null;
    }

    public static void SignalShow() => Signal("Show");

    public static void SignalOpen(IEnumerable<string> paths)
    {
        WithInbox(stream =>
        {
            stream.Seek(0, SeekOrigin.End);
            using var writer = new StreamWriter(stream, leaveOpen: true);
            foreach (var path in paths) writer.WriteLine(path);
        });
        Signal("Open");
    }

    /// <summary>Asks the running copy to quit and waits until it has let the instance go.</summary>
    public static void RequestQuitAndWait(TimeSpan timeout)
    {
        if (!Signal("Quit")) return;
        if (!Mutex.TryOpenExisting(Name, out var mutex)) return;
        using (mutex)
        {
            try
            {
                if (mutex.WaitOne(timeout)) mutex.ReleaseMutex();
            }
            catch (AbandonedMutexException) { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>Waits for signals on a background thread and runs the handlers on the dispatcher.</summary>
    public static void Listen(Dispatcher dispatcher, Action onShow, Action onQuit, Action onOpen)
    {
        var events = new[] { Event("Show"), Event("Open"), Event("Quit") };
        var handlers = new[] { onShow, onOpen, onQuit };
        new Thread(() =>
        {
            while (true)
            {
                var index = WaitHandle.WaitAny(events);
                dispatcher.BeginInvoke(handlers[index]);
            }
        }) { IsBackground = true, Name = "SingleInstance" }.Start();
    }

    /// <summary>The paths other launches left, removed from the inbox as they are read.</summary>
    public static IEnumerable<string> DrainInbox()
    {
        var paths = new List<string>();
        WithInbox(stream =>
        {
            using (var reader = new StreamReader(stream, leaveOpen: true))
                for (string? line; (line = reader.ReadLine()) is not null;)
                    if (line.Length > 0) paths.Add(line);
            stream.SetLength(0);
        });
        return paths;
    }

    private static EventWaitHandle Event(string signal) =>
        new(false, EventResetMode.AutoReset, $"{Name}.{signal}");

    /// <summary>Sets the owner's event; false when no copy is listening.</summary>
    private static bool Signal(string signal)
    {
        if (!EventWaitHandle.TryOpenExisting($"{Name}.{signal}", out var handle)) return false;
        using (handle) handle.Set();
        return true;
    }

    /// <summary>
    /// The inbox is opened exclusively; several launches from one multi-select take turns.
    /// </summary>
    private static void WithInbox(Action<FileStream> use)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(InboxFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                use(stream);
                return;
            }
            catch (IOException) when (attempt < 40)
            {
                Thread.Sleep(25);
            }
        }
    }
}
