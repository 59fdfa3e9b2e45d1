/*
 * Runs the process either as a one-shot command-line worker or as the interactive tray app. Worker
 * modes are chosen by the shape of the arguments; each runs its task synchronously and passes the
 * result to Shutdown as the exit code, without creating a window. Otherwise startup goes through
 * recovery and single-instance checks, then builds the settings, theme, localization and
 * dictionary services in order before showing the main window. OnExit releases the lock handle and
 * single-instance service and relaunches the executable when RestartRequested is set.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VoiceType.Services;

namespace VoiceType;

public partial class App : Application
{
    /// <summary>
    /// Every copy of the app uses this same identifier so SingleInstanceService can detect an
    /// instance that is already running; two builds with different values would each count as
    /// primary.
    /// </summary>
    private const string SingleInstanceId = "VoiceType.8F018A62-8E7D-46A0-A7F7-86E413CE2397";

    private SingleInstanceService? _singleInstanceService;
    /// <summary>
    /// Read-only handle opened with FileShare.Read and kept for the process lifetime, so other
    /// opens that ask for write access fail while the app runs; OnExit disposes it.
    /// </summary>
    private FileStream? _machineUpdateGate;

    public bool RestartRequested { get; set; }
    public AppSettingsService SettingsService { get; private set; } = null!;
    public CustomDictionaryService CustomDictionaryService { get; private set; } = null!;
    public SupplementalDictionaryService SupplementalDictionaries { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The list pattern matches exactly two arguments, this flag and a non-null path, so any
        // extra argument falls through to normal startup. The exit code is 0 when ImportIfMissing
        // returns true, 2 when it returns false and 1 for the listed exception types; other
        // exceptions propagate.
        if (e.Args is ["--import-custom-dictionary", { } importSource])
        {
            // No window is ever opened in worker modes, so the process ends only through the
            // explicit Shutdown call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                Shutdown(new CustomDictionaryService().ImportIfMissing(importSource) ? 0 : 2);
            }
            catch (Exception exception) when (exception is IOException
                or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                Shutdown(1);
            }
            return;
        }

        if (VulkanRuntimeDeviceProbe.IsInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(VulkanRuntimeDeviceProbe.Run(e.Args));
            return;
        }

        if (DataUpdateWorker.IsInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Task.Run runs the async work on the thread pool, so blocking the UI thread with
            // GetResult cannot deadlock on continuations that would otherwise wait for the
            // dispatcher.
            Shutdown(Task.Run(() => DataUpdateWorker.RunAsync(e.Args[1])).GetAwaiter().GetResult());
            return;
        }

        if (InstallationHealthCheck.IsInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(Task.Run(() => InstallationHealthCheck.RunAsync(e.Args)).GetAwaiter().GetResult());
            return;
        }

        if (LocalStorageManagementService.IsWorkerInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(LocalStorageManagementService.RunWorker(e.Args));
            return;
        }

        if (BenchmarkWorker.IsWorkerInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(Task.Run(() => BenchmarkWorker.RunAsync(e.Args)).GetAwaiter().GetResult());
            return;
        }

        if (RecognitionWorker.IsWorkerInvocation(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(Task.Run(() => RecognitionWorker.RunAsync(e.Args)).GetAwaiter().GetResult());
            return;
        }

        // Class handlers apply to every Window in the process, including dialogs shown before the
        // main window, such as the interrupted-update offer below. Passing true makes them fire
        // even when the event is already handled.
        EventManager.RegisterClassHandler(
            typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(Window_PreviewKeyDown), true);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window_Loaded), true);

        // When this returns true, the process exits with 0 here, before the lock file and
        // single-instance checks.
        if (DataUpdateWorker.OfferInterruptedRecovery())
        {
            Shutdown(0);
            return;
        }

        if (MachineUpdateLocations.IsConfigured)
        {
            try
            {
                // FileMode.Open throws FileNotFoundException, an IOException, if the lock file is
                // missing, and opening fails if the file is held without read sharing; both cases
                // exit with code 1.
                _machineUpdateGate = new FileStream(
                    MachineUpdateLocations.LockFile, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
            }
            catch (IOException)
            {
                Shutdown(1);
                return;
            }
        }

        // This is a process-wide setting, so it also covers dialogs shown later.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        _singleInstanceService = new SingleInstanceService(SingleInstanceId);
        if (!_singleInstanceService.IsPrimaryInstance)
        {
            // A secondary instance signals the primary for up to two seconds, then exits with 0
            // without showing any UI.
            _singleInstanceService.SignalPrimaryInstance(TimeSpan.FromSeconds(2));
            _singleInstanceService.Dispose();
            _singleInstanceService = null;
            Shutdown(0);
            return;
        }

        base.OnStartup(e);

        // Initialized with "auto" first so the error box in the catch below can still be
        // translated if loading settings fails. It is initialized again once the saved interface
        // language is known.
        LocalizationService.Initialize("auto");

        try
        {
            SettingsService = new AppSettingsService();
            ThemeService.Apply(SettingsService.Current.Theme);
            // This step needs the SettingsService created on the line above.
            InitialComputeBackendSelector.EnsureAvailableSelection(SettingsService);
            LocalizationService.Initialize(SettingsService.Session.InterfaceLanguage);
            CustomDictionaryService = new CustomDictionaryService();
            // The lambda reads SettingsService.Current on each call, so later changes to the
            // settings are seen.
            SupplementalDictionaries = new SupplementalDictionaryService(() => SettingsService.Current);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            // The update result box runs only after the main window is shown, so the window can
            // own it.
            ApplicationUpdateApplyService.AcknowledgeStartup(e.Args);
            ApplicationUpdateCompletion? updateCompletion =
                ApplicationUpdateApplyService.ConsumeCompletion();
            if (updateCompletion is not null)
            {
                ThemedMessageBox.Show(
                    window,
                    LocalizationService.Translate(updateCompletion.Message),
                    LocalizationService.Translate("Обновление VoiceType"),
                    MessageBoxButton.OK,
                    updateCompletion.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            ApplicationUpdateApplyService.BeginCleanupStaleFiles();
            if (SettingsService.Current.StartMinimized
                || e.Args.Any(IsMinimizedArgument))
                window.MinimizeToTray();

            // BeginInvoke queues activation on the UI dispatcher, whichever thread raises the
            // signal. Listening starts only after MainWindow is set, so ActivateMainWindow finds a
            // window.
            _singleInstanceService.StartListening(() => Dispatcher.BeginInvoke(ActivateMainWindow));

            // Startup does not wait for migration. A warning, if there is one, appears on the
            // window later.
            _ = FinishDictionaryMigrationAsync(window);
        }
        catch (Exception exception)
        {
            // Any failure while building the services or the window logs the exception, shows its
            // message with the log path and exits with 1.
            var logPath = AppLogger.WriteFatal(exception);
            ThemedMessageBox.Show(LocalizationService.Translate(LocalizationService.IsEnglish
                ? "VoiceType could not start.\n\n"
                  + exception.Message + "\n\nDetails were written to:\n" + logPath
                : "Не удалось запустить VoiceType.\n\n"
                  + exception.Message + "\n\nПодробности записаны в:\n" + logPath),
                LocalizationService.Translate("Ошибка запуска"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _machineUpdateGate?.Dispose();
        // The single-instance service is disposed before the relaunch below, so the new process
        // can become the primary instance.
        _singleInstanceService?.Dispose();
        _singleInstanceService = null;
        base.OnExit(e);
        if (!RestartRequested) return;
        var executable = Environment.ProcessPath;
        if (executable is not null)
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
    }


    private static async Task FinishDictionaryMigrationAsync(MainWindow window)
    {
        var warning = await DictionaryMigrationService.EnsureAsync();
        if (warning is not null) window.ShowMaintenanceWarning(warning);
    }

    private void ActivateMainWindow()
    {
        if (MainWindow is MainWindow window)
            window.RestoreAndActivate();
    }

    private static bool IsMinimizedArgument(string argument)
    {
        // Trimmed and compared without case, so " /Minimized " matches; "--autostart" also starts
        // minimized.
        var value = argument.Trim();
        return value.Equals("--minimized", StringComparison.OrdinalIgnoreCase)
            || value.Equals("/minimized", StringComparison.OrdinalIgnoreCase)
            || value.Equals("minimized", StringComparison.OrdinalIgnoreCase)
            || value.Equals("--autostart", StringComparison.OrdinalIgnoreCase);
    }

    private static void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Setting Handled stops Escape from reaching the focused control. The main window hides to
        // the tray instead of closing, while any other window closes.
        if (e.Key != Key.Escape || sender is not Window window) return;

        e.Handled = true;
        if (window is MainWindow mainWindow) mainWindow.MinimizeToTray();
        else window.Close();
    }

    private static void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            // Loaded fires for each window as it loads, so dialogs also get the themed chrome and
            // translated text.
            ThemeService.ApplyWindowChrome(window);
            LocalizationService.Apply(window);
        }
    }
}
