namespace ZalvaRo.Windows;

using System.Windows;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.Views;

/// <summary>Entry point: command-line modes, self-install, single instance, then the app host.</summary>
public partial class App : Application
{
    /// <summary>Default backend when VOICETYPE_SERVER is unset.</summary>
    private const string DefaultServer = "https://service.example/";

    private AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        var args = e.Args;
        if (args.Contains("--mic-test")) // capture diagnostic: enumerate devices, record 3 s, write a report
        {
            MicTest();
            Shutdown();
            return;
        }
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show("ویس‌تایپ از این رایانه حذف شود؟", "ویس‌تایپ", MessageBoxButton.YesNo,
                                MessageBoxImage.Question, MessageBoxResult.No,
                                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) == MessageBoxResult.Yes)
            {
                // Gives the running tray copy up to ten seconds to exit before files are removed.
                SingleInstance.RequestQuitAndWait(TimeSpan.FromSeconds(10)); // else the copy self-delete cannot open it
                Installer.Uninstall();
            }
            Shutdown();
            return;
        }
        if (args.Contains("--shell-register") || args.Contains("--shell-unregister"))
        {
            // If both switches are passed, register wins.
            if (args.Contains("--shell-register")) ShellMenu.Register(Installer.CurrentExe); else ShellMenu.Unregister();
            Shutdown();
            return;
        }

        // Collected before the install branch so files passed to an uninstalled copy survive the
        // relaunch.
        var paths = AudioFiles.PathsFromArgs(args);

        // Installs permanently, then the installed copy supersedes this one.
        if (Installer.IsPackaged && !Installer.IsRunningInstalled)
        {
            // The running installed copy must exit first, or its executable cannot be overwritten.
            SingleInstance.RequestQuitAndWait(TimeSpan.FromSeconds(10));
            Installer.InstallSelf();
            // --update maps to --updated so the relaunched copy starts hidden and shows the update
            // notice.
            var argv = args.Contains("--update") ? "--updated" : "--installed";
            // Each path is quoted so paths with spaces stay one argument each.
            if (paths.Count > 0) argv += " --transcribe " + string.Join(' ', paths.Select(f => $"\"{f}\""));
            Installer.Launch(Installer.InstalledExe, argv);
            Shutdown();
            return;
        }

        // A second launch hands its files or a show request to the owner and exits.
        if (!SingleInstance.TryAcquire())
        {
            if (paths.Count > 0) SingleInstance.SignalOpen(paths); else SingleInstance.SignalShow();
            Shutdown();
            return;
        }
        ThemeManager.Initialize(); // must precede every window

        var raw = Environment.GetEnvironmentVariable("VOICETYPE_SERVER");
        // A trailing slash is added so relative request paths append to the base instead of
        // replacing its last segment; an empty value counts as unset.
        var server = raw is { Length: > 0 }
            ? new Uri(raw.EndsWith('/') ? raw : raw + "/")
            : new Uri(DefaultServer);
        _host = new AppHost(server);

        // Open requests carry no files; the handler drains the shared inbox instead.
        SingleInstance.Listen(Dispatcher, onShow: () => _host.ShowMain(), onQuit: _host.Quit,
            onOpen: () => _host.OpenFiles(SingleInstance.DrainInbox()));
        // Background, post-update and file-opening launches keep the main window hidden.
        _host.Start(background: args.Contains("--background") || args.Contains("--updated") || paths.Count > 0);
        if (args.Contains("--updated")) _host.Tray.Notify("ویس‌تایپ به‌روز شد", $"نسخه {Fa.Digits(Installer.Version)} آماده است.");
        // Drains the inbox too, so files signalled by other instances before Listen ran are not
        // lost.
        _host.OpenFiles(paths.Concat(SingleInstance.DrainInbox()));
    }

    /// <summary>Diagnostic: enumerate devices, record for three seconds, and write timings, size and peak level
    /// to mic-test.txt in the data folder.</summary>
    private static void MicTest()
    {
        var lines = new List<string> { "devices: " + string.Join(" | ", Recorder.Devices()) };
        using var recorder = new Recorder();
        var frames = 0;
        // Counted with Interlocked because Level may fire off the calling thread.
        recorder.Level += _ => Interlocked.Increment(ref frames);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The -1 argument is passed as is to Recorder.Start.
        recorder.Start(-1);
        Thread.Sleep(3000);
        lines.Add($"elapsed before stop: {recorder.Elapsed.TotalSeconds:F2}s, wall {clock.Elapsed.TotalSeconds:F2}s, buffers {frames}");
        // Elapsed is read before Stop so the report can compare the recorder clock with wall time.
        var result = recorder.Stop();
        lines.Add($"duration {result.Duration.TotalSeconds:F2}s, bytes {result.Wav.Length}, peak {result.PeakDb:F1} dB");
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllLines(System.IO.Path.Combine(AppPaths.DataDir, "mic-test.txt"), lines);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        SingleInstance.Release();
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // Only IOException is swallowed; other failures while logging still propagate out of
            // the handler.
            File.AppendAllText(System.IO.Path.Combine(AppPaths.DataDir, "error.log"), $"{DateTime.Now:u} {e.Exception}\n\n");
        }
        catch (IOException) { }
        _host?.Overlay.ShowMessage(OverlayTone.Error, "خطای پیش‌بینی‌نشده", "دوباره امتحان کن.");
        e.Handled = true; // tray apps must not die on a handler bug
    }
}
