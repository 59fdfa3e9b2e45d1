/*
 * Holds the state the main window binds to: the current view, the account phone and wallet,
 * prices, the dictation phase, the hotkey, update progress, settings toggles and a rotating set of
 * announcement slides. Each setter stores its value through Observable.Set and, only when Set
 * reports a change, raises the computed properties that depend on it so bindings refresh. The
 * output text style comes from the selected mode plus an optional translation language, resolved
 * by OutputChoice. RaiseOutput is the single place that refreshes every output-related binding.
 * NextSlide only computes which slide comes next and does not change CurrentSlide itself.
 */
using System.Collections.ObjectModel;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;

namespace ZalvaRo.Windows.ViewModels;

public sealed class MainViewModel : Observable
{
    private AppView _view;
    private string _phone = null!;
    private WalletInfo? _wallet;
    private PricingInfo? _pricing;
    private DictationPhase _phase;
    private double _level;
    private LatestRelease? _update;
    private bool _hotkeyCapturing;
    private string? _hotkeyError;
    private double? _updateProgress;
    private AnnouncementSlide? _currentSlide;

    /// <summary>
    /// Returns new ModeOption objects on every call. The first entry has a null key and stands for
    /// the unrewritten transcript, and SelectMode, SelectedModeTitle and SelectedModeHint fall back
    /// to that entry.
    /// </summary>
    public static IReadOnlyList<ModeOption> CreateModes() => new[]
    {
        new ModeOption(null, "عین گفتار", "بدون بازنویسی یا تغییر جمله‌ها"),
        new ModeOption("Clean", "مرتب و روان", "حذف تکرارهای غیرضروری و روان‌سازی"),
        new ModeOption("Formal", "رسمی و اداری", "تبدیل گفتار به متن مکاتبات اداری"),
        new ModeOption("Message", "پیام کوتاه", "متن مختصر، مناسب پیام‌رسان‌ها"),
        new ModeOption("Summary", "خلاصه", "نکته‌های اصلی گفته‌ها در چند جمله"),
        new ModeOption("Bullets", "تیتروار", "فهرست نکته‌ها، هر کدام در یک خط"),
        new ModeOption("Finglish", "فینگلیش", "فارسی با حروف لاتین"),
    };
    /// <summary>
    /// Built once per instance; each item's IsSelected flag is the mode selection state that
    /// SelectedModeKey and the other mode properties read.
    /// </summary>
    public IReadOnlyList<ModeOption> Modes { get; } = CreateModes();
    public HistoryViewModel History { get; init; } = null!;
    public WritingViewModel Writing { get; set; } = null!;

    private string _settingsTab = "General";
    public string SettingsTab
    {
        get => _settingsTab;
        set { if (Set(ref _settingsTab, value)) { Raise(nameof(IsGeneralTab)); Raise(nameof(IsWritingTab)); } }
    }

    public bool IsGeneralTab => SettingsTab == "General";
    public bool IsWritingTab => SettingsTab == "Writing";
    /// <summary>
    /// Tier decides which wallet balance MinutesLeft reads, so a tier change also refreshes the
    /// balance text and the low-balance flag; IsPremium is only a boolean view onto this string.
    /// </summary>
    public string Tier { get => _tier; set { if (!Set(ref _tier, value)) return; Raise(nameof(IsPremium)); Raise(nameof(BalanceMinutes)); Raise(nameof(IsLowBalance)); } }

    public ObservableCollection<AnnouncementSlide> Slides { get; } = [];
    /// <summary>
    /// Uses AnnouncementFeed.DefaultSeconds until SetAnnouncements supplies an interval.
    /// </summary>
    private TimeSpan _slideInterval = TimeSpan.FromSeconds(AnnouncementFeed.DefaultSeconds);

    public AnnouncementSlide? CurrentSlide
    {
        get => _currentSlide;
        set
        {
            // Compares by reference, not Id, so a new object with the same Id still counts as a
            // change and takes over the IsCurrent flag.
            if (ReferenceEquals(value, _currentSlide)) return;
            // The previous slide's IsCurrent is cleared before the new one is marked, so the flag
            // follows this property.
            if (_currentSlide is not null) _currentSlide.IsCurrent = false;
            _currentSlide = value;
            if (value is not null) value.IsCurrent = true;
            Raise(nameof(CurrentSlide)); Raise(nameof(HasAnnouncement)); Raise(nameof(AnnouncementText));
            Raise(nameof(AnnouncementBadge)); Raise(nameof(AnnouncementKind));
            Raise(nameof(AnnouncementLinkText)); Raise(nameof(HasAnnouncementLink));
        }
    }

    public TimeSpan SlideInterval { get => _slideInterval; private set => Set(ref _slideInterval, value); }

    public bool HasAnnouncement => CurrentSlide is not null;
    public bool HasManySlides => Slides.Count > 1;
    public string AnnouncementText => CurrentSlide?.Text ?? "";
    public string AnnouncementKind => CurrentSlide?.Kind ?? "Info";
    public string AnnouncementBadge => CurrentSlide?.Badge ?? "";
    public bool HasAnnouncementLink => CurrentSlide?.Link is not null;
    public string AnnouncementLinkText => CurrentSlide?.LinkText ?? "";

    /// <summary>Replaces the cycle from the server while keeping the slide on screen when it survived.</summary>
    public void SetAnnouncements(IReadOnlyList<AnnouncementSlide> slides, TimeSpan interval)
    {
        SlideInterval = interval;
        // When the Ids match in the same order, the existing slide objects and the current slide
        // stay in place and only the interval changes.
        if (slides.Select(x => x.Id).SequenceEqual(Slides.Select(x => x.Id))) return;
        // Remembers the shown slide's Id before clearing. For example, with old slides [a, b, c]
        // showing b and new slides [c, b], the new b object becomes current; with new slides [d],
        // d becomes current.
        var keep = CurrentSlide?.Id;
        CurrentSlide = null;                    // drop the node most likely removed
        Slides.Clear();
        foreach (var s in slides) Slides.Add(s);
        Raise(nameof(HasManySlides));
        // With an empty list this leaves CurrentSlide null, which makes HasAnnouncement false.
        CurrentSlide = Slides.FirstOrDefault(x => x.Id == keep) ?? Slides.FirstOrDefault();
    }

    /// <summary>The slide after the current one, wrapping.</summary>
    public AnnouncementSlide? NextSlide()
    {
        if (Slides.Count == 0) return null;
        // A missing current slide, or one no longer in Slides, gives -1, so the first slide comes
        // next.
        var i = CurrentSlide is null ? -1 : Slides.IndexOf(CurrentSlide);
        // Wraps around: with 3 slides and the current one at index 2, (2 + 1) % 3 = 0 returns the
        // first slide.
        return Slides[(i + 1) % Slides.Count];
    }

    public AppView View { get => _view; set { if (!Set(ref _view, value)) return;
        Raise(nameof(IsLoginView));
        Raise(nameof(IsHomeView));
        Raise(nameof(IsSettingsView));
        Raise(nameof(IsHistoryView));
    } }
    public bool IsLoginView => View == AppView.Login;
    public bool IsHomeView => View == AppView.Home;
    public bool IsSettingsView => View == AppView.Settings;
    public bool IsHistoryView => View == AppView.History;
    public string Phone { get => _phone; set { if (Set(ref _phone, value)) Raise(nameof(PhoneDisplay)); } }
    public string PhoneDisplay => Fa.Phone(Phone);

    public WalletInfo? Wallet { get => _wallet; set { if (!Set(ref _wallet, value)) return; Raise(nameof(BalanceMinutes)); Raise(nameof(BalanceToman)); Raise(nameof(IsLowBalance)); Raise(nameof(HasWallet)); } }
    public bool HasWallet => Wallet is not null;
    public PricingInfo? Pricing { get => _pricing; set { if (!Set(ref _pricing, value)) return; Raise(nameof(StandardPrice)); Raise(nameof(PremiumPrice)); } }
    public bool IsPremium { get => Tier == "Premium"; set => Tier = value ? "Premium" : "Standard"; }
    /// <summary>
    /// Reads the premium or standard minute balance according to IsPremium, and treats an unknown
    /// wallet as zero.
    /// </summary>
    private double MinutesLeft => Wallet is null ? 0 : (IsPremium ? Wallet.MinutesPremium : Wallet.MinutesStandard);
    public string BalanceMinutes => Wallet is null ? "…" : Fa.Minutes(MinutesLeft);
    public string BalanceToman => Wallet is null ? "" : Fa.Toman(Wallet.Available);
    /// <summary>
    /// Low only when a wallet is loaded and the active tier has under 2 minutes left, e.g. 1.5
    /// minutes gives true and no wallet gives false.
    /// </summary>
    public bool IsLowBalance => Wallet is not null && MinutesLeft < 2;
    public string StandardPrice => Pricing is null ? "" : "هر دقیقه " + Fa.Toman(Pricing.PerMinuteStandard);
    public string PremiumPrice => Pricing is null ? "" : "هر دقیقه " + Fa.Toman(Pricing.PerMinutePremium);
    public HotkeyGesture Hotkey { get => _hotkey; set { if (Set(ref _hotkey, value)) Raise(nameof(HotkeyParts)); } }
    public IReadOnlyList<string> HotkeyParts => Hotkey.Parts;
    public DictationPhase Phase { get => _phase; set { if (!Set(ref _phase, value)) return; Raise(nameof(IsRecording)); Raise(nameof(IsBusy)); Raise(nameof(StatusText)); } }
    public bool IsRecording => Phase == DictationPhase.Recording;
    public bool IsBusy => Phase == DictationPhase.Busy;
    public string StatusText => Phase switch { DictationPhase.Recording => "می‌شنوم… برای پایان دوباره کلیک کن", DictationPhase.Busy => "در حال نوشتن…", _ => "کلیک کن و حرف بزن" };
    public double Level { get => _level; set => Set(ref _level, value); }
    /// <summary>
    /// Null both when the null-key mode is selected and when no mode is selected.
    /// </summary>
    public string? SelectedModeKey => Modes.FirstOrDefault(m => m.IsSelected)?.Key;

    // The two output axes. Translation is one toggle plus a language that persists while hidden.
    private bool _translate;
    /// <summary>
    /// Turning translation off keeps _language; Choice simply ignores it while Translate is false.
    /// </summary>
    public bool Translate { get => _translate; set { if (Set(ref _translate, value)) RaiseOutput(); } }

    private string? _language;
    public string? Language => _language;
    public string LanguageName => _language is { } code ? OutputLanguages.NameOf(code) : "انتخاب زبان";

    /// <summary>Finglish keeps its own Persian script, so adding a language to it would do nothing.</summary>
    public bool TranslateAvailable => SelectedModeKey != "Finglish";

    /// <summary>Shown only while both rules hold.</summary>
    public bool ShowLanguagePicker => Translate && TranslateAvailable;

    /// <summary>
    /// The language is passed only while Translate is on. Titles and hints fall back to the plain
    /// selected mode whenever the resolved Mode is null.
    /// </summary>
    public OutputChoice Choice => OutputChoice.Resolve(SelectedModeKey, Translate ? _language : null);

    public string SelectedOutputTitle => Choice.Mode is null ? SelectedModeTitle : Choice.Title(SelectedModeTitle);

    /// <summary>The picker calls this with the code a list item carries.</summary>
    public void SelectLanguage(string code)
    {
        // Stores the code from the matching language entry, so a code that OutputLanguages.Find
        // does not know leaves _language null and LanguageName shows its prompt label.
        _language = OutputLanguages.Find(code)?.Code;
        RaiseOutput();
    }

    /// <summary>Every property the combination feeds. One place, so a new binding cannot be forgotten.</summary>
    private void RaiseOutput()
    {
        // Finglish owns its own Persian script, so adding a language to it would do nothing — which is
        // why it has no row at all rather than a switch that would be silently ignored.
        foreach (var m in Modes.Where(m => m.Key == "Finglish")) m.IsVisible = !ShowLanguagePicker;

        Raise(nameof(Language));
        Raise(nameof(LanguageName));
        Raise(nameof(TranslateAvailable));
        Raise(nameof(ShowLanguagePicker));
        Raise(nameof(SelectedModeHint));
        Raise(nameof(SelectedModeBadge));
        Raise(nameof(SelectedOutputTitle));
    }
    public string SelectedModeTitle => Modes.FirstOrDefault(m => m.IsSelected)?.Title ?? Modes[0].Title;
    public string SelectedModeHint
    {
        get
        {
            var selected = Modes.FirstOrDefault(x => x.IsSelected) ?? Modes[0];
            var choice = Choice;
            // A choice with no mode shows only the selected mode's own hint.
            if (choice.Mode is null) return selected.Hint;

            var destination = choice.Language;
            // With no destination language the hint stays as is. The null-key mode gets a sentence
            // naming the target language. Any other mode gets its hint followed by the language
            // name. Every case with a mode then ends with the same fixed note.
            var translated = destination is null
                ? selected.Hint
                : selected.Key is null
                    ? "ترجمه کامل به " + OutputLanguages.NameOf(destination) + "، بدون بازنویسی"
                    : selected.Hint + "؛ به " + OutputLanguages.NameOf(destination);
            return translated + "؛ کمی هزینه اضافه دارد.";
        }
    }
    public string? SelectedModeBadge => BadgeFor(Choice);

    /// <summary>Names the given choice, or null when it carries no mode.</summary>
    public string? BadgeFor(OutputChoice choice)
        => choice.Mode is null ? null : choice.Title(Modes.FirstOrDefault(m => m.Key == choice.Mode)?.Title ?? choice.Mode);

    /// <summary>
    /// Selects the mode with the given key. A key that matches nothing selects Modes[0], so one
    /// mode is always selected afterwards. RaiseOutput follows because the mode decides
    /// TranslateAvailable and the Finglish row's visibility.
    /// </summary>
    public void SelectMode(string? key) { foreach (var m in Modes) m.IsSelected = m.Key == key; if (Modes.All(m => !m.IsSelected)) Modes[0].IsSelected = true; Raise(nameof(SelectedModeKey)); Raise(nameof(SelectedModeTitle)); RaiseOutput(); }

    private bool _autoPaste = true;
    private bool _sounds = true;
    private bool _runAtStartup = true;
    private string _tier = "Standard";
    private HotkeyGesture _hotkey = HotkeyGesture.Default;
    public ObservableCollection<MicOption> Microphones { get; } = new();
    public bool AutoPaste { get => _autoPaste; set => Set(ref _autoPaste, value); }
    public bool Sounds { get => _sounds; set => Set(ref _sounds, value); }
    public bool RunAtStartup { get => _runAtStartup; set => Set(ref _runAtStartup, value); }
    public bool HotkeyCapturing { get => _hotkeyCapturing; set => Set(ref _hotkeyCapturing, value); }
    public string? HotkeyError { get => _hotkeyError; set { if (Set(ref _hotkeyError, value)) Raise(nameof(HasHotkeyError)); } }
    public bool HasHotkeyError => !string.IsNullOrEmpty(HotkeyError);
    public LatestRelease? Update { get => _update; set { if (Set(ref _update, value)) Raise(nameof(HasUpdate)); } }
    public bool HasUpdate => Update is not null;
    /// <summary>
    /// Null means no update is running; any value, including 0, makes IsUpdating true.
    /// </summary>
    public double? UpdateProgress { get => _updateProgress; set { if (Set(ref _updateProgress, value)) Raise("IsUpdating"); } }
    public bool IsUpdating => UpdateProgress is not null;
    public string Version => Fa.Digits(Installer.Version);
}
