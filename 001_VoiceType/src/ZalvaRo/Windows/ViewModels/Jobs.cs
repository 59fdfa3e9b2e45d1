using System.Collections.ObjectModel;
using System.Text.Json;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.ViewModels;

/// <summary>
/// یک فایل صوتی در گردش کار: انتخاب بخش → بازه و دقت → ارسال → نتیجه‎.
/// هزینه و مدت همیشه از خود سرور می‌آیند، نه حدس کلاینت‎.
/// </summary>
public sealed class FileJobViewModel : Observable
{
    public FileJobViewModel(string path, string tier)
    {
        FilePath = path;
        FileName = Path.GetFileName(path);
        // Any tier string other than "Premium" falls back to "Standard".
        _tier = tier == "Premium" ? "Premium" : "Standard";
    }

    public string FilePath { get; }
    public string FileName { get; }

    private FileStage _stage;
    public FileStage Stage
    {
        get => _stage;
        // Every property derived from Stage is re-raised, because bindings can't see the
        // dependency. Set returning false skips this when the value is unchanged.
        set { if (!Set(ref _stage, value)) return; Raise(nameof(IsUploading)); Raise(nameof(IsEstimate)); Raise(nameof(IsWaiting)); Raise(nameof(IsDone)); Raise(nameof(IsFailed)); Raise(nameof(CanSubmit)); Raise(nameof(SubmitText)); }
    }

    public bool IsUploading => Stage == FileStage.Uploading;
    public bool IsEstimate => Stage is FileStage.Estimate or FileStage.Submitting;
    public bool IsWaiting => Stage == FileStage.Waiting;
    public bool IsDone => Stage == FileStage.Done;
    public bool IsFailed => Stage == FileStage.Failed;

    private double _uploadProgress;

    /// <summary>پیشرفت ارسال فایل به سرور، بازهٔ صفر تا یک — قبل از سنجش مدت (برای فایل‌های درشت)‎.</summary>
    public double UploadProgress
    {
        get => _uploadProgress;
        set { if (Set(ref _uploadProgress, value)) Raise(nameof(UploadText)); }
    }

    /// <summary>
    /// The 0.999 threshold covers floating-point progress that never reaches exactly 1.
    /// </summary>
    public string UploadText => UploadProgress >= 0.999
        ? "فایل رسید؛ در حال سنجش مدت…"
        : $"در حال ارسال فایل… {Fa.Digits((long)Math.Round(UploadProgress * 100))}٪";

    private AudioEstimate? _estimate;

    /// <summary>سنجش سرور‎: مدت فایل و حد بخش مجاز برحسب سطح این حساب‎.</summary>
    public AudioEstimate? Estimate
    {
        get => _estimate;
        set
        {
            // A null estimate leaves the current range untouched. A new estimate resets the range
            // to the start, capped by both the file length and MaxClipSeconds.
            if (!Set(ref _estimate, value) || value is null) return;
            _start = 0;
            // Example: for a 3600 s file with MaxClipSeconds 1800, the initial range is 0 to 1800.
            _end = Math.Min(value.DurationSeconds, value.MaxClipSeconds);
            RaiseRange();
            Raise(nameof(Duration));
            Raise(nameof(DurationText));
            RaiseBalance();
            Raise(nameof(CapNote));
            Raise(nameof(HasCapNote));
        }
    }

    public double Duration => Estimate?.DurationSeconds ?? 0;
    public string DurationText => Estimate is null ? "" : $"مدت فایل: {Fa.Duration(Duration)}";

    /// <summary>
    /// MaxClip is never larger than the file itself, so the clamps in the Start and End setters
    /// stay inside Duration.
    /// </summary>
    private double MaxClip => Estimate is null ? 0 : Math.Min(Estimate.MaxClipSeconds, Duration);

    private double _start;
    /// <summary>ثانیهٔ شروع بخش انتخابی‎.</summary>
    public double Start
    {
        get => _start;
        set
        {
            // Start is rounded to whole seconds and kept at least one second before Duration. The
            // Math.Max guards files shorter than one second, where the upper bound would be
            // negative.
            var v = Math.Clamp(Math.Round(value), 0, Math.Max(0, Duration - 1));
            if (Math.Abs(v - _start) < 0.001) return;
            _start = v;
            // If Start moves to within a second of End, End is pushed out to Start + 1, capped at
            // Duration. The range always stays at least one second long whenever the file is that
            // long.
            if (_end - _start < 1) _end = Math.Min(Duration, _start + 1);
            // After End is pushed, the range is cut back to MaxClip so it never exceeds the
            // account's per-request limit.
            if (_end - _start > MaxClip) _end = _start + MaxClip;
            RaiseRange();
        }
    }

    private double _end;
    /// <summary>ثانیهٔ پایان بخش انتخابی‎.</summary>
    public double End
    {
        get => _end;
        set
        {
            // The lower bound of Math.Min(1, Duration) keeps End above zero, even for a file
            // shorter than a second.
            var v = Math.Clamp(Math.Round(value), Math.Min(1, Duration), Duration);
            // Rounding means End can land just short of a fractional duration. For example, with
            // Duration 125.4 any value of 125 or more snaps to 125.4, so RequestEnd becomes null
            // and the tail isn't lost.
            if (v >= Math.Floor(Duration)) v = Duration; // تا همین حالا هم با «کل فایل» هم‌حساب می‌شود
            if (Math.Abs(v - _end) < 0.001) return;
            _end = v;
            // This mirrors the Start setter: the range keeps its one-second minimum by moving
            // Start back, never below zero.
            if (_end - _start < 1) _start = Math.Max(0, _end - 1);
            // End takes priority here, so Start follows it forward to keep Length within MaxClip.
            // For example, with MaxClip 600 and End 900, Start becomes 300.
            if (_end - _start > MaxClip) _start = _end - MaxClip;
            RaiseRange();
        }
    }

    public double Length => Math.Max(0, End - Start);

    /// <summary>آیا بازهٔ انتخابی کل فایل را گرفته است؟</summary>
    public bool IsWhole => Start <= 0.05 && End >= Duration - 0.05;

    /// <summary>آیا کل فایل (در حدّ مجاز این حساب) انتخاب‌شدنی است؟</summary>
    public bool CanSelectWhole => Duration <= MaxClip + 0.5;

    public string StartText => Fa.Duration(Start);
    public string EndText => Fa.Duration(End);
    public string LengthText => IsWhole ? $"کل فایل ({Fa.Duration(Length)})" : $"{Fa.Duration(Length)} از {Fa.Duration(Duration)}";

    /// <summary>کل فایل را (در حدّ مجاز این حساب) انتخاب می‌کند‎.</summary>
    public void SelectWhole()
    {
        _start = 0;
        _end = Math.Min(Duration, MaxClip);
        RaiseRange();
    }

    /// <summary>
    /// The half-second tolerance matches CanSelectWhole, so the note appears exactly when the whole
    /// file can't be taken in one request.
    /// </summary>
    public string? CapNote => Estimate is null || Duration <= MaxClip + 0.5
        ? null
        : Estimate.IsFreeUser
            ? $"در حساب رایگان هر بار تا {Fa.Minutes(MaxClip / 60)} تبدیل می‌شود؛ بخش‌های دیگر را جدا تبدیل کن یا کیف پول را شارژ کن."
            : $"هر بار تا {Fa.Minutes(MaxClip / 60)} تبدیل می‌شود؛ بخش‌های دیگر را جدا تبدیل کن.";

    public bool HasCapNote => CapNote is not null;

    private string _tier;
    /// <summary>سطح دقت‎: معمولی یا دقیق‌تر — همان سطح مدل‌های تلگرام‎.</summary>
    public string Tier
    {
        get => _tier;
        set { if (Set(ref _tier, value)) { Raise(nameof(IsPremium)); RaisePrice(); RaiseBalance(); } }
    }

    public bool IsPremium
    {
        get => Tier == "Premium";
        set => Tier = value ? "Premium" : "Standard";
    }

    public long Price => Estimate?.Price(Length, Tier) ?? 0;
    public string PriceText => Fa.Toman(Price);
    public string StandardPriceText => Estimate is null ? "" : Fa.Toman(Estimate.Price(Length, "Standard"));
    public string PremiumPriceText => Estimate is null ? "" : Fa.Toman(Estimate.Price(Length, "Premium"));

    private WalletInfo? _wallet;

    /// <summary>وضعیت کیف پول همین حساب، در خود این فایل‎. اگر نبود، موجودی همان سنجش می‌ماند.</summary>
    public WalletInfo? Wallet
    {
        get => _wallet;
        set
        {
            if (!Set(ref _wallet, value)) return;
            if (value is not null) UpdateAvailable(value.Available);
            RaiseBalance();
        }
    }

    /// <summary>
    /// A wallet snapshot takes precedence over the balance carried in the estimate.
    /// </summary>
    private long? AvailableRial => Wallet?.Available ?? Estimate?.Available;

    /// <summary>ظرفیت تقریبی زیرِ سطح فعلی بر حسب دقیقه‎.</summary>
    private double? MinutesLeft => Wallet is { } w
        ? (IsPremium ? w.MinutesPremium : w.MinutesStandard)
        : Estimate is { } e ? Math.Min(e.AffordableSeconds(Tier), 10_000_000) / 60 : null;

    public string BalanceMinutes => MinutesLeft is { } m ? Fa.Minutes(m) : "…";
    public string BalanceToman => AvailableRial is { } r ? Fa.Toman(r) : "";
    public string BalanceTierText => IsPremium ? "با دقت «دقیق‌تر»" : "با دقت «معمولی»";
    /// <summary>
    /// This is false while neither a wallet nor an estimate exists, so nothing is flagged before
    /// the data arrives.
    /// </summary>
    public bool IsLowBalance => MinutesLeft is { } m && m < 2;

    private void RaiseBalance() { Raise(nameof(BalanceMinutes)); Raise(nameof(BalanceToman)); Raise(nameof(BalanceTierText)); Raise(nameof(IsLowBalance)); }

    /// <summary>
    /// Affordability is always checked against Estimate.Available. UpdateAvailable copies wallet
    /// balances into the estimate so this stays current.
    /// </summary>
    public bool IsAffordable => Estimate is not null && Price <= Estimate.Available;

    /// <summary>با همین اعتبار و این سطح، حداکثر چند ثانیه از فایل تبدیل می‌شود‎.</summary>
    public double AffordableSeconds => Estimate is null ? 0 : Math.Min(Estimate.AffordableSeconds(Tier), MaxClip);

    /// <summary>آیا کوتاه کردن بازه تا سقف اعتبار معنی دارد؟</summary>
    public bool CanShorten => !IsAffordable && AffordableSeconds >= 1;

    /// <summary>توضیح کمبود اعتبار: به‌جای مسدود کردن، راه خارج‌شدن را نشان می‌دهد‎.</summary>
    public string ShortageText => Estimate is not null && !IsAffordable
        ? (AffordableSeconds >= 1
            ? $"اعتبارت برای این بازه کافی نیست. با اعتبار فعلی تا {Fa.Duration(AffordableSeconds)} از فایل تبدیل می‌شود."
            : "اعتبارت برای تبدیل این فایل کافی نیست.")
        : "";

    /// <summary>متن دکمه کوتاه کردن‎.</summary>
    public string ShortenText => $"فقط {Fa.Duration(AffordableSeconds)} اول بازه";

    /// <summary>پایان بازه را تا سقف اعتبار این حساب جلو می‌آورد‎.</summary>
    public void ShortenToAffordable()
    {
        if (!CanShorten) return;
        // The affordable seconds are floored to keep the price at or under the balance. The End
        // setter's clamps are bypassed here, so Min keeps End within Duration.
        _end = Math.Min(Duration, _start + Math.Floor(AffordableSeconds));
        RaiseRange();
    }

    /// <summary>
    /// Files shorter than one second only need a nonzero Length, which matches the End setter's
    /// lower bound.
    /// </summary>
    public bool CanSubmit => Stage == FileStage.Estimate && Estimate is not null && Length >= Math.Min(1, Duration) && IsAffordable;

    public string SubmitText => Stage == FileStage.Submitting ? "در حال ثبت…" : "تبدیل به متن";

    /// <summary>شروع بخش برای درخواست سرور؛ اگر کل فایل است نال می‌ماند تا پرداخت همان کل باشد‎.</summary>
    public double? RequestStart => Start <= 0.05 ? null : Start;

    /// <summary>پایان بخش برای درخواست سرور؛ اگر کل فایل است نال می‌ماند‎.</summary>
    public double? RequestEnd => End >= Duration - 0.05 ? null : End;

    private void RaiseRange()
    {
        Raise(nameof(Start)); Raise(nameof(End)); Raise(nameof(StartText)); Raise(nameof(EndText)); Raise(nameof(Length)); Raise(nameof(LengthText)); Raise(nameof(IsWhole)); Raise(nameof(CanSelectWhole));
        RaisePrice();
    }

    private void RaisePrice() { Raise(nameof(Price)); Raise(nameof(PriceText)); Raise(nameof(StandardPriceText)); Raise(nameof(PremiumPriceText)); Raise(nameof(IsAffordable)); Raise(nameof(AffordableSeconds)); Raise(nameof(CanShorten)); Raise(nameof(ShortageText)); Raise(nameof(ShortenText)); Raise(nameof(CanSubmit)); }

    /// <summary>موجودی به‌روز شده از سرور (بعد از هر فایل)؛ بخش‌های بالاتر از آن خاکستری می‌شوند‎.</summary>
    public void UpdateAvailable(long available)
    {
        // The estimate is replaced with a copy rather than assigned through the Estimate setter.
        // Going through the setter would reset the selected range.
        if (Estimate is null || Estimate.Available == available) return;
        _estimate = Estimate with { Available = available };
        Raise(nameof(Estimate));
        RaisePrice();
        RaiseBalance();
    }

    private string _waitText = "";
    /// <summary>وضعیت صف و تقریب زمان؛ از خود سرور خوانده می‌شود‎.</summary>
    public string WaitText { get => _waitText; set => Set(ref _waitText, value); }

    /// <summary>وضعیت واقعی صف همین فایل از سرور؛ نه نرخ پشت سر هم در کلاینت‎.</summary>
    public void ShowJob(TranscriptionJob job)
    {
        WaitText = job.Status == "Queued"
            ? (job.QueuePosition is > 1 and var n ? $"در صف تبدیل؛ {Fa.Digits(n - 1)} فایل جلوتر است." : "در صف تبدیل؛ نفر بعدی هستی.")
            : "در حال تبدیل به متن…";
    }

    private string? _resultText;
    /// <summary>متن تحویل‌شده‎.</summary>
    public string? ResultText { get => _resultText; set => Set(ref _resultText, value); }

    private long _charged;
    /// <summary>هزینه کسرشده برای همین فایل‎.</summary>
    public long Charged { get => _charged; set { if (Set(ref _charged, value)) Raise(nameof(ChargedText)); } }

    public string ChargedText => "هزینه: " + Fa.Toman(Charged);

    private string? _error;
    /// <summary>پیام خطای همین فایل‎.</summary>
    public string? Error { get => _error; set => Set(ref _error, value); }

    private bool _errorNeedsCharge;
    /// <summary>اگر فایل به‌خاطر اعتبار نرسید true می‌شود و دکمه شارژ در همان کارت نشان داده می‌شود.</summary>
    public bool ErrorNeedsCharge { get => _errorNeedsCharge; set => Set(ref _errorNeedsCharge, value); }

    private bool _errorNeedsReupload;
    /// <summary>پس از رفتن سرور تنها راه اصلاح، سنجش دوباره است و کاربر باید فایل را دوباره بدهد‎.</summary>
    public bool ErrorNeedsReupload { get => _errorNeedsReupload; set => Set(ref _errorNeedsReupload, value); }

    /// <summary>آیا بعد از تمام شدن این فایل جای تبدیل بخش دیگری از همین فایل هست؟</summary>
    public bool CanConvertAnother
    {
        get
        {
            // ExpiresAt is normalised to UTC before comparing. Once the estimate has expired,
            // another segment can't reuse it.
            if (Estimate is null || DateTime.UtcNow >= Estimate.ExpiresAt.ToUniversalTime()) return false;
            // Only true when at least half a second of the file lies outside the range just
            // converted.
            return Duration > Length + 0.5;
        }
    }

    /// <summary>خطای نهایی این فایل؛ باقی فایل‌ها به‌صف بعدی می‌روند‎.</summary>
    public void Fail(string message, bool needsCharge = false, bool reupload = false)
    {
        Error = message;
        ErrorNeedsCharge = needsCharge;
        ErrorNeedsReupload = reupload;
        // Stage is set last so views reacting to Failed already see the message and flags.
        Stage = FileStage.Failed;
    }

    public void RaiseConvertAnother() => Raise(nameof(CanConvertAnother));
}

/// <summary>
/// یک نگارش از متن یک آیتم: متن پیاده‌سازی اصلی، ویرایش من، یا متن یک تبدیل زمینه‌ای
/// (تحریریهٔ خلاصه/رسمی/خودکار یا ترجمهٔ انگلیسی) — همگی کنار هم در یک آیتم برگشت‌پذیر هستند‎.
/// </summary>
public sealed class TextVersion : Observable
{
    public TextVersion(string title, string text, bool rtl, VersionKind kind = VersionKind.Output, string? mode = null, string? language = null)
    {
        Title = title;
        Text = text;
        Rtl = rtl;
        Kind = kind;
        Mode = mode;
        Language = language ?? "";
    }

    public string Title { get; }
    public string Text { get; }
    public bool Rtl { get; }
    public VersionKind Kind { get; }
    public string? Mode { get; }
    public string Language { get; }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>ساخت نگارش از یک خروجی تبدیل زمینه‌ای‎.</summary>
    public static TextVersion FromOutput(TranscriptionOutputInfo o)
        => new(o.Title, o.Text, o.Rtl, VersionKind.Output, o.Mode, o.Language);
}

/// <summary>
/// یک آیتم در صفحهٔ تاریخچه، با همهٔ نگارش‌های متن آن و وضعیت ویرایش، پخش و حذف‎.
/// </summary>
public sealed class HistoryItemVm : Observable
{
    public HistoryItemVm(TranscriptionItem item, DateTime nowUtc)
    {
        Item = item;
        Versions.Add(new TextVersion("متن اصلی", item.Text, true, VersionKind.Original));
        if (!string.IsNullOrWhiteSpace(item.EditedText))
            Versions.Add(new TextVersion("ویرایش من", item.EditedText!, true, VersionKind.Edited));
        foreach (var o in item.Outputs ?? [])
            if (!string.IsNullOrWhiteSpace(o.Text)) Versions.Add(TextVersion.FromOutput(o));
        // The last output is preferred as the initial selection. Without outputs, the edited
        // version is chosen if present, otherwise the original. Versions always holds at least the
        // original.
        _version = Versions.LastOrDefault(v => v.Kind == VersionKind.Output) ?? Versions[^1];
        _version.IsSelected = true;
        WhenText = Fa.When(item.CreatedAt, nowUtc);
    }

    /// <summary>همهٔ نگارش‌های این آیتم؛ اولی همیشه متن اصلی است که با ویرایش و تبدیل تغییر نمی‌کند‎.</summary>
    public ObservableCollection<TextVersion> Versions { get; } = [];

    public TranscriptionItem Item { get; private set; }
    public Guid Id => Item.Id;

    /// <summary>آیا این آیتم غیر از متن اصلی چیز دیگری هم دارد که بشود بینشان جابجا شد؟</summary>
    public bool HasVersions => Versions.Count > 1;

    public TextVersion Original => Versions[0];
    public TextVersion? Edited => Versions.FirstOrDefault(v => v.Kind == VersionKind.Edited);
    public bool IsEdited => Edited is not null;

    /// <summary>متنی که برای خواندن و ویرایش نمایش داده می‌شود؛ آخرین ویرایش من یا متن اصلی‎.</summary>
    public string WorkingText => Edited?.Text ?? Original.Text;

    /// <summary>ویرایش ذخیره‌شده را جایگزین نگارش «ویرایش من» می‌کند و آن را انتخاب می‌کند‎.</summary>
    public void ApplyEdit(TranscriptionItem updated)
    {
        Item = updated;
        var old = Edited;
        if (old is not null) Versions.Remove(old);
        TextVersion? edited = null;
        if (!string.IsNullOrWhiteSpace(updated.EditedText))
        {
            edited = new TextVersion("ویرایش من", updated.EditedText!, true, VersionKind.Edited);
            // The edited version is always kept at index 1, right after the original at index 0.
            Versions.Insert(1, edited);
        }
        Raise(nameof(HasVersions));
        Raise(nameof(IsEdited));
        Raise(nameof(WorkingText));
        // If the edit was cleared, the selection falls back to the original, since the removed
        // version object is gone from Versions.
        Version = edited ?? Original;
    }

    /// <summary>نتیجهٔ یک تبدیل را جایگزین نگارش همان سطح و زبان می‌کند؛ متن اصلی هرگز تغییر نمی‌کند‎.</summary>
    public void ApplyOutput(TranscriptionOutputInfo output)
    {
        var v = TextVersion.FromOutput(output);
        // Outputs are keyed by Mode and Language together. A repeat conversion replaces the
        // earlier version in place instead of adding a duplicate; a missing language counts as "".
        var existing = Versions.FirstOrDefault(x => x.Kind == VersionKind.Output && x.Mode == output.Mode && x.Language == v.Language);
        if (existing is not null) Versions[Versions.IndexOf(existing)] = v;
        else Versions.Add(v);
        // The item is copied before Outputs is replaced, so the list on the previous record isn't
        // mutated.
        Item = Item with { Outputs = (Item.Outputs ?? []).Where(o => o.Mode != output.Mode || (o.Language ?? "") != v.Language).Append(output).ToList() };
        Raise(nameof(HasVersions));
        // TotalCharged includes output charges, so a new output changes ChargedText.
        Raise(nameof(ChargedText));
        Version = v;
    }

    private TextVersion _version;

    /// <summary>چند خط اول از همان نگارش انتخاب‌شدنیِ فعلی (اصلی/ویرایش/خلاصه/...)‎.</summary>
    public string Preview => Fa.Preview(_version.Text, 150);

    public string WhenText { get; }

    public string DurationText => Fa.Duration(Item.DurationSeconds);
    public string SourceText => Item.Source switch { "Dictation" => "تایپ صوتی", "Upload" => "فایل صوتی", "Share" => "اشتراک‌گذاری", "Telegram" => "تلگرام", _ => "ضبط" };

    /// <summary>آیا این آیتم از تایپ صوتی یا ضبط داخل اپ آمده است؟</summary>
    public bool IsDictation => Item.Source is "Dictation" or "Record";
    public string TierText => Item.Tier == "Premium" ? "دقیق‌تر" : "معمولی";

    /// <summary>هزینهٔ کل این آیتم: خود تبدیل به‌علاوهٔ همهٔ خروجی‌هایی که بعداً ساخته شده‌اند‎.</summary>
    public long TotalCharged => Item.ChargedAmount + (Item.Outputs?.Sum(o => o.ChargedAmount) ?? 0);

    public string ChargedText => TotalCharged > 0 ? Fa.Toman(TotalCharged) : "رایگان";
    public string MetaText => $"{SourceText} · {DurationText} · {TierText}";

    /// <summary>نگارش فعلی در کارت، با همان رفتار جابجایی انتخابی و انتخاب تب برای باز کردن دوباره در صفحهٔ آیتم‎.</summary>
    public TextVersion Version
    {
        get => _version;
        set
        {
            if (value is null) return;
            // Selecting the current version again still re-marks it as selected, since the UI may
            // have cleared IsSelected. No change is raised.
            if (ReferenceEquals(value, _version)) { value.IsSelected = true; return; }
            _version.IsSelected = false;
            _version = value;
            _version.IsSelected = true;
            Raise(nameof(Version));
            Raise(nameof(Preview));
        }
    }
    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set { if (Set(ref _isEditing, value)) Raise(nameof(IsViewing)); } }
    public bool IsViewing => !IsEditing;
    private string _draft = "";
    /// <summary>
    /// Null from a binding is stored as an empty string, so Draft is never null.
    /// </summary>
    public string Draft { get => _draft; set => Set(ref _draft, value ?? ""); }
    private bool _isSaving;
    public bool IsSaving { get => _isSaving; set => Set(ref _isSaving, value); }

    /// <summary>نام حالتِ در حال ساخت برای اتصال مدل از سرور‎.</summary>
    private string? _busyMode;
    public string? BusyMode { get => _busyMode; set { if (Set(ref _busyMode, value)) { Raise(nameof(IsConverting)); Raise(nameof(BusyText)); } } }
    public bool IsConverting => BusyMode is not null;
    public string BusyText => BusyMode is null ? "" : $"در حال ساختن «{BusyMode}»…";

    public bool HasAudio => Item.HasAudio;

    private bool _isPlaying;
    public bool IsPlaying { get => _isPlaying; set => Set(ref _isPlaying, value); }

    private bool _isAudioLoading;
    public bool IsAudioLoading { get => _isAudioLoading; set => Set(ref _isAudioLoading, value); }

    private bool _isDeleting;
    public bool IsDeleting { get => _isDeleting; set => Set(ref _isDeleting, value); }
}
