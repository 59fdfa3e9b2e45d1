/*
 * Wires the desktop app together. The constructor loads saved settings and the stored token,
 * builds the API and download HTTP clients, the view models and the system services (hotkeys,
 * tray, overlay, foreground tracking, dictation), and connects their events to one another. Start
 * must run after construction: it registers the hotkey, picks the first view, decides whether to
 * show the window, and starts the timers for account refresh, announcements and update checks.
 * Signed-in state is just the token held by Api, so SignInAsync and SignOutAsync swap that token
 * and then bring the view, tray and timers into line. View-model changes are copied into the
 * shared AppSettings instance by OnVmChanged and the setter methods, which write it back through
 * SaveSettings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.ViewModels;
using ZalvaRo.Windows.Views;

namespace ZalvaRo.Windows.Services;

public sealed class AppHost : IDisposable
{
    /// <summary>
    /// API client whose base address is the server. It has no client-wide timeout, and Dispose
    /// releases it.
    /// </summary>
    readonly HttpClient _http;
    /// <summary>
    /// Created on the first ShowMain and reused afterwards, because HideMain only hides it.
    /// </summary>
    MainWindow? _main;
    TrayMenu? _trayMenu;
    /// <summary>
    /// Makes sure the tray hint in HideMain is shown at most once per run.
    /// </summary>
    bool _closeHintShown;
    /// <summary>
    /// Re-fetches account data every 10 minutes. SignInAsync and a signed-in Start start it, and
    /// SignOutAsync stops it.
    /// </summary>
    readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Audio files opened while signed out wait here until SignInAsync replays them through
    /// OpenFiles.
    /// </summary>
    readonly List<string> _pendingFiles = [];
    readonly DispatcherTimer _announcementTimer = new() { Interval = TimeSpan.FromMinutes(15) };

    public AppHost(Uri server)
    {
        Server = server;
        Settings = SettingsStore.Load();
        _http = new HttpClient { BaseAddress = server, Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("VoiceType-Windows/" + Installer.Version);
        Api = new VoiceTypeApi(_http) { Token = TokenStore.Load() };
        // Separate client for installer downloads. It has no base address, gives up after 10
        // minutes, and sends the same user agent.
        var download = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        download.DefaultRequestHeaders.UserAgent.ParseAdd("VoiceType-Windows/" + Installer.Version);
        Updater = new Updater(Api, download);
        // History gets factories rather than values, so it reads the current Api and pricing each
        // time it calls them. The null-conditional covers a call made before Vm is assigned.
        Vm = new MainViewModel
        {
            History = new HistoryViewModel(() => Api, () => Vm?.Pricing),
            Tier = Settings.Tier,
            Hotkey = Settings.HotkeyGesture,
            AutoPaste = Settings.AutoPaste,
            Sounds = Settings.Sounds,
            RunAtStartup = Settings.RunAtStartup,
        };
        // Migrates the legacy mode values into the translate flag before SelectMode sees them. For
        // example, Mode "English" with Language null becomes Mode null, Translate true and
        // Language "en"; a saved language is kept.
        string? mode = Settings.Mode;
        if (mode == "English" || mode == "Translate")
        {
            Settings.Mode = null;
            Settings.Translate = true;
            Settings.Language ??= "en";
        }
        Vm.SelectMode(Settings.Mode);
        Vm.SelectLanguage(Settings.Language);
        Vm.Translate = Settings.Translate;
        // Subscribed only after the initial values are assigned, so those setup assignments cause
        // no settings save.
        Vm.PropertyChanged += OnVmChanged;
        // Built after the mode selection, because it receives the view model's mode list.
        Vm.Writing = new WritingViewModel(() => Api, Vm.Modes);
        Vm.Writing.SetRules(Settings.AppModes ?? []);
        Vm.Writing.SpokenCommands = Settings.SpokenCommands;
        // Any change in writing settings copies both the spoken-command flag and the current rules
        // back, then saves.
        Vm.Writing.SettingsChanged += () =>
        {
            Settings.SpokenCommands = Vm.Writing.SpokenCommands;
            Settings.AppModes = Vm.Writing.CurrentRules();
            SaveSettings();
        };
        // An unauthorized reply here, as from history below, signs out locally without calling the
        // server.
        Vm.Writing.Unauthorized += () => { _ = SignOutAsync(false); };
        Sounds = new SoundCues { Enabled = Settings.Sounds };
        Overlay = new OverlayWindow();
        Hotkeys = new HotkeyService();
        Foreground = new ForegroundTracker();
        Dictation = new DictationController(this);
        Tray = new TrayIcon();
        // Hotkey press, release and Escape go straight to the dictation controller.
        Hotkeys.Pressed += Dictation.OnHotkeyPressed;
        Hotkeys.Released += Dictation.OnHotkeyReleased;
        Hotkeys.EscapePressed += Dictation.OnEscape;
        Tray.LeftClick += ToggleMain;
        Tray.RightClick += ShowTrayMenu;
        _refreshTimer.Tick += async (_, _) => await RefreshMeAsync();
        Vm.History.Unauthorized += () => { _ = SignOutAsync(false); };
        Vm.History.WalletChanged += w => Vm.Wallet = w;
        _announcementTimer.Tick += async (_, _) => await RefreshAnnouncementAsync();
    }

    /// <summary>
    /// If the fetch fails, the current slides stay. If it succeeds, each item is paired with its
    /// link resolved against Server, and that list plus the feed's interval replace the slides.
    /// </summary>
    public async Task RefreshAnnouncementAsync()
    {
        var result = await Api.GetAnnouncementsAsync();
        if (!result.Ok) return;
        var feed = result.Value;
        Vm.SetAnnouncements(feed.Items.Select(a => new AnnouncementSlide(a, a.ResolveLink(Server))).ToList(), feed.Interval);
    }

    public void OpenAnnouncementLink()
    {
        // Does nothing when there is no current slide or it has no link.
        if (Vm.CurrentSlide?.Link is { } link) OpenUrl(link.ToString());
    }

    public void OnNewTranscription()
    {
        // Marks history stale so a later open reloads it. It reloads at once only while the
        // history view is showing.
        Vm.History.MarkStale();
        if (Vm.View == AppView.History) Vm.History.LoadAsync();
    }

    public void ShowHistory()
    {
        ShowMain(AppView.History);
        Vm.History.OpenAsync();
    }

    /// <summary>
    /// Same as above, but asks history to select the entry with this id.
    /// </summary>
    public void ShowHistory(Guid select)
    {
        ShowMain(AppView.History);
        Vm.History.OpenAsync(select);
    }

    public Uri Server { get; }
    public AppSettings Settings { get; }
    public VoiceTypeApi Api { get; }
    public Updater Updater { get; }
    public MainViewModel Vm { get; }
    public SoundCues Sounds { get; }
    public OverlayWindow Overlay { get; }
    public HotkeyService Hotkeys { get; }
    public ForegroundTracker Foreground { get; }
    public DictationController Dictation { get; }
    public TrayIcon Tray { get; }
    /// <summary>
    /// Comes from the running WPF Application, so it is only usable while Application.Current
    /// exists.
    /// </summary>
    public Dispatcher Dispatcher => System.Windows.Application.Current.Dispatcher;
    /// <summary>
    /// Signed in means only that Api holds a non-empty token.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(Api.Token);
    /// <summary>
    /// Set only by Quit, just before shutdown is requested.
    /// </summary>
    public bool IsQuitting { get; private set; }

    public void Start(bool background)
    {
        LoadMicrophones();
        // If another app holds the hotkey, an error message is set and background is cleared, so
        // the window opens and the user sees the error.
        if (!Hotkeys.Register(Vm.Hotkey))
        {
            Vm.HotkeyError = Vm.Hotkey.Display + " را برنامه دیگری گرفته است؛ ترکیب دیگری انتخاب کن.";
            background = false;
        }
        // Start-with-Windows is reapplied from the saved setting on every launch. The shell menu
        // is registered only for an installed, packaged copy.
        Installer.SetRunAtStartup(Settings.RunAtStartup);
        if (Installer.IsPackaged && Installer.IsRunningInstalled) ShellMenu.Register(Installer.InstalledExe);
        // Picks the first view: Login when signed out, Settings when signed in with a hotkey
        // error, otherwise Home.
        Vm.View = IsSignedIn ? Vm.HasHotkeyError ? AppView.Settings : AppView.Home : AppView.Login;
        UpdateTray();
        if (IsSignedIn)
        {
            _ = RefreshMeAsync();
            _refreshTimer.Start();
        }
        // Shows the window unless this is a signed-in background start with onboarding already
        // done; only that case stays in the tray.
        if (!background || !IsSignedIn) ShowMain();
        else if (!Settings.OnboardingDone) ShowMain();

        // The first update check runs 15 seconds after start. That tick widens the interval, so
        // later checks run every 12 hours.
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        updateTimer.Tick += async (_, _) =>
        {
            updateTimer.Interval = TimeSpan.FromHours(12);
            await CheckUpdateAsync();
        };
        updateTimer.Start();
        // Announcements are fetched once now and then on each timer tick.
        _ = RefreshAnnouncementAsync();
        _announcementTimer.Start();
    }

    /// <summary>
    /// A requested view is applied only when signed in or when it is Login. For example,
    /// ShowMain(AppView.History) while signed out still shows Login.
    /// </summary>
    public void ShowMain(AppView? view = null)
    {
        _main ??= new MainWindow(this);
        if (view is { } requested && (IsSignedIn || requested == AppView.Login)) Vm.View = requested;
        if (!IsSignedIn) Vm.View = AppView.Login;
        _main.Show();
        // Restores a minimized window before activating it, so it actually comes forward.
        if (_main.WindowState == System.Windows.WindowState.Minimized) _main.WindowState = System.Windows.WindowState.Normal;
        _main.Activate();
    }

    public void HideMain()
    {
        if (_main is null) return;
        _main.Hide();
        // The first hide while signed in and before onboarding is done marks onboarding done,
        // saves it, and shows a tray notice that includes the hotkey. Later hides are silent.
        if (!_closeHintShown && IsSignedIn && !Settings.OnboardingDone)
        {
            _closeHintShown = true;
            Settings.OnboardingDone = true;
            SaveSettings();
            Tray.Notify("ویس\u200Cتایپ کنار ساعت آماده است", "هر جا تایپ می\u200Cکنی " + Vm.Hotkey.Display + " را بزن و حرف بزن.");
        }
    }

    void ToggleMain()
    {
        // Hides only when the window is both visible and active. A visible window hidden behind
        // others is brought forward instead.
        if (_main is { IsVisible: true, IsActive: true })
        {
            HideMain();
            return;
        }
        ShowMain();
    }

    void ShowTrayMenu()
    {
        // The tray menu is created once and reused.
        _trayMenu ??= new TrayMenu(this);
        _trayMenu.ShowAtCursor();
    }

    public void PickFiles(System.Windows.Window? owner = null)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخاب فایل صوتی",
            Filter = AudioFiles.DialogFilter,
            Multiselect = true,
        };
        // ShowDialog returns a nullable bool; only true opens the chosen files.
        if (dialog.ShowDialog(owner) == true) OpenFiles(dialog.FileNames);
    }

    public void OpenFiles(IEnumerable<string> paths)
    {
        // Drops blank paths and removes duplicates case-insensitively. If any file is unsupported,
        // the overlay names only the first one, and the supported files still open.
        var files = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0) return;
        var unsupported = files.Where(f => !AudioFiles.IsSupported(f)).ToList();
        if (unsupported.Count > 0)
            Overlay.ShowMessage(OverlayTone.Error, "این فایل صوتی نیست", Path.GetFileName(unsupported[0]), null, null, TimeSpan.FromSeconds(4));
        files = files.Where(AudioFiles.IsSupported).ToList();
        if (files.Count == 0) return;
        // While signed out, files are queued and Login is shown; SignInAsync opens them after
        // sign-in.
        if (!IsSignedIn)
        {
            _pendingFiles.AddRange(files);
            ShowMain(AppView.Login);
            return;
        }
        foreach (var path in files)
        {
            // A window already open for the same path (case-insensitive) is restored and activated
            // instead of opening a second one.
            var open = System.Windows.Application.Current.Windows.OfType<FileWindow>()
                .FirstOrDefault(w => string.Equals(w.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (open is not null)
            {
                if (open.WindowState == System.Windows.WindowState.Minimized) open.WindowState = System.Windows.WindowState.Normal;
                open.Activate();
            }
            else
            {
                var window = new FileWindow(this, path);
                window.Show();
                window.Activate();
            }
        }
    }

    public void ShowContact()
    {
        if (!IsSignedIn)
        {
            ShowMain(AppView.Login);
            return;
        }
        // Keeps a single contact window, reusing the first open one.
        var window = System.Windows.Application.Current.Windows.OfType<ContactWindow>().FirstOrDefault();
        if (window is null)
        {
            window = new ContactWindow(this);
            window.Show();
        }
        if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// Resolves the path with standard relative Uri rules. Against a server ending in "/", "wallet"
    /// is appended; without a trailing slash, it replaces the last path segment.
    /// </summary>
    public void OpenSite(string path) => OpenUrl(new Uri(Server, path).ToString());

    public void OpenWallet() => OpenSite("wallet");

    /// <summary>
    /// Shell execute opens the URL with the default handler. A Win32Exception, such as when no
    /// handler exists, is ignored.
    /// </summary>
    static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }

    public async Task SignInAsync(LoginResult login)
    {
        // The token is set in memory and on disk first, because everything after this reads
        // IsSignedIn.
        Api.Token = login.Token;
        TokenStore.Save(login.Token);
        Vm.Phone = login.Phone;
        Vm.View = AppView.Home;
        UpdateTray();
        _refreshTimer.Start();
        await RefreshMeAsync();
        if (_pendingFiles.Count > 0)
        {
            // Copied and cleared before the replay, so OpenFiles, which appends to this same list
            // when signed out, never changes the list being read.
            var pending = _pendingFiles.ToList();
            _pendingFiles.Clear();
            OpenFiles(pending);
        }
    }

    public async Task SignOutAsync(bool callServer)
    {
        // The server logout runs only when asked for and a token exists, and its result is
        // ignored. All local state below is cleared in every case.
        if (callServer && IsSignedIn) await Api.LogoutAsync();
        Api.Token = null;
        TokenStore.Clear();
        _refreshTimer.Stop();
        Vm.Wallet = null;
        Vm.Writing.Clear();
        Vm.Phone = null;
        Vm.History.Clear();
        Vm.View = AppView.Login;
        UpdateTray();
    }

    public async Task RefreshMeAsync()
    {
        // Does nothing when signed out. An unauthorized reply signs out locally; other errors keep
        // the current values.
        if (!IsSignedIn) return;
        var result = await Api.GetMeAsync();
        if (result.Ok)
        {
            Vm.Phone = result.Value.Phone;
            Vm.Wallet = result.Value.Wallet;
            Vm.Pricing = result.Value.Pricing;
            UpdateTray();
        }
        else if (result.Error.Kind == ApiErrorKind.Unauthorized)
        {
            await SignOutAsync(false);
        }
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each handled property is copied into Settings and then reaches the save at the end.
        // Unrelated properties, and views other than Settings, return without saving.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.View):
                if (Vm.View != AppView.Settings || !IsSignedIn) return;
                // The glossary loads only when switching to Settings while signed in.
                Vm.Writing.LoadGlossaryAsync();
                break;
            case nameof(MainViewModel.Tier):
                Settings.Tier = Vm.Tier;
                break;
            case nameof(MainViewModel.AutoPaste):
                Settings.AutoPaste = Vm.AutoPaste;
                break;
            case nameof(MainViewModel.Sounds):
                // The sound flag goes to both the settings and the sound player, and the player is
                // started when enabled.
                Settings.Sounds = Sounds.Enabled = Vm.Sounds;
                if (Vm.Sounds) Sounds.Start();
                break;
            case nameof(MainViewModel.Translate):
                Settings.Translate = Vm.Translate;
                // Turning translate on without a language picks "en" through SetLanguageCore,
                // which does not save by itself because the save follows below.
                if (Vm.Translate && Vm.Language is null) SetLanguageCore("en");
                break;
            case nameof(MainViewModel.RunAtStartup):
                Settings.RunAtStartup = Vm.RunAtStartup;
                Installer.SetRunAtStartup(Vm.RunAtStartup);
                break;
            default:
                return;
        }
        SaveSettings();
    }

    /// <summary>
    /// The key is stored exactly as given.
    /// </summary>
    public void SetMode(string key)
    {
        Vm.SelectMode(key);
        Settings.Mode = key;
        SaveSettings();
    }

    public void SetLanguage(string code)
    {
        SetLanguageCore(code);
        SaveSettings();
    }

    void SetLanguageCore(string code)
    {
        Vm.SelectLanguage(code);
        // Stores the language the view model accepted, not the raw code.
        Settings.Language = Vm.Language;
    }

    public bool ApplyHotkey(HotkeyGesture gesture)
    {
        // Registration comes first. If it fails, nothing else changes and false is returned.
        if (!Hotkeys.Register(gesture)) return false;
        Vm.Hotkey = gesture;
        Vm.HotkeyError = null;
        Settings.Hotkey = gesture.ToString();
        SaveSettings();
        UpdateTray();
        return true;
    }

    /// <summary>
    /// Index -1 is the system default entry, and devices follow by position. The saved index is
    /// recomputed from the saved name because positions can shift. For example, if the saved name
    /// is now third, the index becomes 2; if the name is missing or unset, it becomes -1 and the
    /// default is selected.
    /// </summary>
    void LoadMicrophones()
    {
        Vm.Microphones.Clear();
        Vm.Microphones.Add(new MicOption(-1, "پیش\u200Cفرض ویندوز"));
        var devices = Recorder.Devices();
        for (int i = 0; i < devices.Count; i++)
            Vm.Microphones.Add(new MicOption(i, devices[i]));
        string? name = Settings.MicrophoneName;
        int index = name is not null ? devices.ToList().IndexOf(name) : -1;
        Settings.MicrophoneIndex = index;
        foreach (var mic in Vm.Microphones)
            mic.IsSelected = mic.Index == index;
    }

    public void SetMicrophone(MicOption mic)
    {
        foreach (var option in Vm.Microphones)
            option.IsSelected = option == mic;
        Settings.MicrophoneIndex = mic.Index;
        // Choosing the default clears the saved name, so later launches also fall back to the
        // default.
        Settings.MicrophoneName = mic.Index < 0 ? null : mic.Name;
        SaveSettings();
    }

    /// <summary>
    /// Swallows I/O and access errors, so a failed save leaves only the in-memory settings.
    /// </summary>
    void SaveSettings()
    {
        try
        {
            SettingsStore.Save(Settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void UpdateTray()
    {
        // Tray state priority: signed out first, then recording, then ready showing the hotkey and
        // balance.
        if (!IsSignedIn)
        {
            Tray.SetState(TrayState.SignedOut, "ویس\u200Cتایپ — برای شروع وارد شو");
            return;
        }
        if (Vm.Phase == DictationPhase.Recording)
        {
            Tray.SetState(TrayState.Recording, "ویس\u200Cتایپ — در حال شنیدن");
            return;
        }
        Tray.SetState(TrayState.Ready, "ویس\u200Cتایپ — " + Vm.Hotkey.Display + "\nاعتبار: " + Vm.BalanceMinutes);
    }

    public async Task<bool> CheckUpdateAsync()
    {
        // The check result is stored on the view model; true means a release is available.
        Vm.Update = await Updater.CheckAsync();
        return Vm.Update is not null;
    }

    public async Task InstallUpdateAsync()
    {
        var release = Vm.Update;
        // Does nothing when there is no pending release or an update is already running.
        // Unpackaged builds open the "windows" site page instead of downloading.
        if (release is null || Vm.IsUpdating) return;
        if (!Installer.IsPackaged)
        {
            OpenSite("windows");
            return;
        }
        try
        {
            Vm.UpdateProgress = 0;
            // Download progress goes to the view model. After the downloaded installer is launched
            // with "--update", the app quits.
            var installer = await Updater.DownloadAsync(release, new Progress<double>(p => Vm.UpdateProgress = p), CancellationToken.None);
            Installer.Launch(installer, "--update");
            Quit();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
        {
            // The listed download failures reset progress to null and show the error for 6
            // seconds.
            Vm.UpdateProgress = null;
            Overlay.ShowMessage(OverlayTone.Error, "دانلود نسخه تازه انجام نشد", ex.Message, null, null, TimeSpan.FromSeconds(6));
        }
    }

    public void Quit()
    {
        IsQuitting = true;
        System.Windows.Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Stops the account refresh and shuts down dictation before releasing the hotkey,
        // foreground, tray and API client resources.
        _refreshTimer.Stop();
        Dictation.Shutdown();
        Hotkeys.Dispose();
        Foreground.Dispose();
        Tray.Dispose();
        _http.Dispose();
    }
}
