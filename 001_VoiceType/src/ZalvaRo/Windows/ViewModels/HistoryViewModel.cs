using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.ViewModels;

// The History page's state, as ONE VM: the user's transcriptions from the
// server, paged 30 at a time, with search, edits, conversion tools and deletes.
public sealed class HistoryViewModel : Observable
{
    private readonly Func<VoiceTypeApi> _api;

    public HistoryViewModel(Func<VoiceTypeApi> api, Func<PricingInfo>? pricing = null)
    {
        _api          = api;
        _pricing      = pricing;
        _languageCode = "en";
    }

    // --- Convert tools (the side panel) --------------------------------

    public IReadOnlyList<TextModeInfo> ConvertModes => TextModes.Convert;

    // The target language of "Translate".
    private string _languageCode;
    public  string LanguageCode => _languageCode;
    public  string LanguageName => OutputLanguages.NameOf(_languageCode);

    public  void SelectLanguage(string code)
    {
        // Unknown codes and codes with an empty Code are ignored, keeping the current language.
        if (OutputLanguages.Find(code) is not { Code: { Length: > 0 }} lang) return;
        _languageCode = lang.Code;
        Raise(nameof(LanguageCode));
        Raise(nameof(LanguageName));
    }

    // The price line of the tools: one conversion of the selected text;
    // a saved one opens free. Empty without pricing.
    private readonly Func<PricingInfo>? _pricing;
    /// <summary>
    /// Recomputed on each read from the selected text's length, so it is re-raised when the
    /// selection or text changes.
    /// </summary>
    public  string ConvertPriceText =>
        _pricing?.Invoke() is { } pr && Selected is { } sel
            ? "هر تبدیل " + Fa.Toman(TextModes.Price(sel.WorkingText.Length, pr.TextBase,
                pr.TextPer1000Chars)) + "؛ تبدیلی که قبلا ساخته‌ای رایگان باز می‌شود."
            : "";

    // --- Edits ---------------------------------------------------------

    public  void StartEdit()
    {
        if (Selected is not { } item) return;
        item.Draft     = item.WorkingText;
        item.IsEditing = true;
    }

    public  void CancelEdit()
    {
        if (Selected is { } item) item.IsEditing = false;
    }

    public  async Task<string?> SaveEditAsync(bool revert = false)
    {
        if (Selected is not { } item || item.IsSaving) return null;
        item.IsSaving = true;
        // Passing null asks the server to revert to the original text instead of saving the draft.
        var r = await _api().EditTranscriptionTextAsync(item.Id, revert ? null : item.Draft);
        // Cleared before the result is checked, so a failed save can be retried.
        item.IsSaving = false;
        if (!r.Ok)
        {
            if (r.Error.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            return r.Error.Message;
        }
        item.IsEditing = false;
        item.ApplyEdit(r.Value);
        Raise(nameof(ConvertPriceText));
        return null;
    }

    // --- Conversion tools (per-item, lazy, stored) ---------------------

    public  async Task<string?> ConvertAsync(string mode)
    {
        if (Selected is not { } item || item.IsConverting) return null;
        // Only Translate sends a language; the other modes send null.
        var language = mode == "Translate" ? _languageCode : null;
        item.BusyMode = mode == "Translate"
            ? "ترجمه " + LanguageName
            : TextModes.Convert.FirstOrDefault(m => m.Key == mode)?.Title ?? mode;

        var r = await _api().ProcessTranscriptionAsync(item.Id, mode, language);
        // Cleared before the result is checked, so a failure also ends the busy state.
        item.BusyMode = null;
        if (!r.Ok)
        {
            if (r.Error.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            return r.Error.Message;
        }
        item.ApplyOutput(r.Value.Output);
        // The server may omit the wallet; the event fires only when a charge was returned.
        if (r.Value.Wallet is { } wallet) WalletChanged?.Invoke(wallet);
        return null;
    }

    // The wallet after a tool's charge.
    public  event Action<WalletInfo>? WalletChanged;

    public  ObservableCollection<HistoryItemVm> Items { get; } = new();

    // Session expired / key revoked — the caller is to leave for login.
    public    event Action?   Unauthorized;

    // --- Selection ------------------------------------------------------

    private HistoryItemVm? _selected;

    // Leaving an item ends its edit.
    public  HistoryItemVm? Selected
    {
        get => _selected;
        set
        {
            var left = _selected;
            // The old item's edit ends only when the selection really changes; setting the same
            // item keeps the edit open.
            if (!Set(ref _selected, value)) return;
            if (left is not null) left.IsEditing = false;
            Raise(nameof(HasSelected));
            Raise(nameof(ConvertPriceText));
        }
    }

    public  bool HasSelected => Selected is not null;

    // --- Facts ----------------------------------------------------------

    private int    _total;
    private const  int PageSize = 30;

    // How many in the FULL history (the server's count, not the loaded pages').
    public  int    Total
    {
        get => _total;
        private set { if (Set(ref _total, value)) RaiseCounts(); }
    }
    public  string CountText => Total > 0 ? Fa.Digits(Total) + " مورد" : "";
    /// <summary>
    /// Compares loaded rows with the server's full count, so it stays true until every page is
    /// fetched.
    /// </summary>
    public  bool   HasMore   => Items.Count < Total;

    public  bool   IsEmpty   => !IsLoading && Error == null && Items.Count == 0;
    public  bool   HasItems  => Items.Count > 0;

    private bool _isLoading;
    public  bool IsLoading
    {
        get => _isLoading;
        private set { if (Set(ref _isLoading, value)) RaiseCounts(); }
    }

    private bool _isLoadingMore;
    public  bool IsLoadingMore { get => _isLoadingMore; private set => Set(ref _isLoadingMore, value); }

    private bool _isDeletingAll;
    public  bool IsDeletingAll { get => _isDeletingAll; private set => Set(ref _isDeletingAll, value); }

    private string? _error;
    public  string? Error
    {
        get => _error;
        private set
        {
            if (!Set(ref _error, value)) return;
            Raise(nameof(HasError));
            RaiseCounts();
        }
    }
    public  bool HasError => Error is not null;


    // --- State ----------------------------------------------------------

    private bool _stale = true;

    // Marks the loaded page as out of date.
    public  void MarkStale() => _stale = true;

    // Read when the user switches here: fetch the first page.
    public  Task OpenAsync() => LoadAsync();

    // A search call: fetch first, then open its one transcript.
    public  async Task OpenAsync(Guid select)
    {
        await LoadAsync();
        // If the transcript is not in the first page, the selection is left as the load set it.
        if (Items.FirstOrDefault(i => i.Id == select) is { } item)
            Selected = item;
    }

    // --- Search ---------------------------------------------------------

    public bool IsStale => _stale;

    private string _searchText = "";

    // what the user has typed (fetched only by "پیدا کن")
    public  string SearchText
    {
        get => _searchText;
        set => Set(ref _searchText, value ?? "");
    }

    // what is IN the page — null means: the whole history
    private string? _search;

    public  bool    IsSearching     => _search is not null;
    public  bool    CanDeleteAll    => HasItems && !IsSearching;
    public  string  EmptySearchText =>
        _search is null ? "" : "متنی با «" + _search + "» پیدا نشد.";

    // "پیدا کن" / a preset / Enter — a fetch, again; under 2 letters clears it.
    // The same query twice = nothing.
    public  Task ApplySearchAsync()
    {
        var t = SearchText.Trim();
        // Queries under 2 characters after trimming mean no search; e.g. " a " clears it and
        // fetches the whole history.
        var s = t.Length < 2 ? null : t;
        // Both null, or the same text, means the page already holds this query, so no fetch.
        if (s == _search) return Task.CompletedTask;
        _search = s;
        Raise(nameof(IsSearching));
        Raise(nameof(EmptySearchText));
        Raise(nameof(CanDeleteAll));
        return LoadAsync();
    }

    public  Task ClearSearchAsync()
    {
        SearchText = "";
        return ApplySearchAsync();
    }

    // A round trip at a time: a request while one runs is noted and fetched
    // once the running one returns.
    private bool _reloadAfter;

    // The first page. (Items clear ONLY when the page has ARRIVED.)
    public  async Task LoadAsync()
    {
        // One request at a time; a second call only sets the flag, and the running load refetches
        // once when it returns.
        if (IsLoading) { _reloadAfter = true; return; }
        IsLoading = true;
        Error     = null;

        var query = _search; // what is FETCHED
        var r = await _api().ListTranscriptionsAsync(1, PageSize, query);
        IsLoading = false;
        // The page arrived for a query that is no longer current, or another load was asked for
        // meanwhile: drop it and fetch again, so Items never show a stale search.
        if (_reloadAfter || query != _search)
        {
            _reloadAfter = false;
            await LoadAsync();
            return;
        }
        if (!r.Ok) { Fail(r.Error); return; }

        // Keep the selection across a reload by Id, since the item objects are all rebuilt; falls
        // back to the first row, or null when empty.
        var keep = Selected?.Id;
        // Items are cleared only here, after the page arrived, so a failed or superseded load
        // leaves the old list on screen.
        Items.Clear();
        var now = DateTime.UtcNow;
        foreach (var t in r.Value.Items) Items.Add(new HistoryItemVm(t, now));
        _page    = 1;
        _stale   = false;
        Total    = r.Value.Total;
        Selected = Items.FirstOrDefault(i => i.Id == keep) ?? Items.FirstOrDefault();
        RaiseCounts();
    }

    // --- Next pages -----------------------------------------------------

    private int  _page;

    public  async Task LoadMoreAsync()
    {
        if (IsLoadingMore || IsLoading || !HasMore) return;
        IsLoadingMore  = true;

        // Refused while the first page loads, since that load resets _page and clears Items.
        var query = _search;
        var page  = _page + 1;
        var r = await _api().ListTranscriptionsAsync(page, PageSize, query);
        IsLoadingMore  = false;
        // A search or reload that started meanwhile owns the list now, so this page is dropped.
        if (IsLoading || query != _search || page != _page + 1) return;
        if (!r.Ok) { Fail(r.Error); return; }

        // Skip known ones — an item can have been created between (new run, a
        // refresh), in which case EVERY later one slipped down by it.
        var now   = DateTime.UtcNow;
        // Later pages can overlap earlier ones when new items shift the server's order; e.g. one
        // new transcript pushes item 30 to position 31, so page 2 repeats it.
        var known = Items.Select(i => i.Id).ToHashSet();
        foreach (var t in r.Value.Items.Where(i => !known.Contains(i.Id)))
            Items.Add(new HistoryItemVm(t, now));
        // The page counter advances even when every row was a duplicate, so the next call moves on
        // instead of asking for the same page.
        _page++;
        Total = r.Value.Total;
        RaiseCounts();
    }

    // --- Delete ---------------------------------------------------------

    // The confirm dialog, for one item or all of them.
    public  bool IsConfirmOpen { get => _confirmOpen; private set => Set(ref _confirmOpen, value); }

    // null means: ALL of them
    private HistoryItemVm? _confirmTarget;

    // null = ALL of them (DeleteAll button)
    public  HistoryItemVm? ConfirmTarget
    {
        get => _confirmTarget;
        private set
        {
            Set(ref _confirmTarget, value);
            Raise(nameof(ConfirmTitle));
            Raise(nameof(ConfirmMessage));
            Raise(nameof(ConfirmButton));
        }
    }

    public  string ConfirmTitle => ConfirmTarget is not null
        ? "این متن حذف شود؟"
        : "همه متن‌ها حذف شود؟ (" + Fa.Digits(Total) + " مورد)";

    public  string ConfirmMessage => ConfirmTarget is not null
        ? "این متن، همه تبدیل‌هایش (رسمی، ترجمه و …) و فایل صوتی آن از روی سرور پاک می‌شوند."
        : "همه متن‌ها، تبدیل‌هایشان و فایل‌های صوتی‌شان از روی سرور پاک می‌شوند. کارهایی که هنوز در صف تبدیل هستند می‌مانند.";

    public  string ConfirmButton => ConfirmTarget is not null
        ? "حذف برای همیشه"
        : "حذف همه برای همیشه";

    // Confirm first

    public  void AskDelete(HistoryItemVm item)
    {
        ConfirmTarget  = item;
        IsConfirmOpen  = true;
    }

    public  void AskDeleteAll()
    {
        // Delete-all is refused during a search, since it deletes everything, not only the matches
        // shown.
        if (Total == 0 || IsSearching) return;
        ConfirmTarget  = null;
        IsConfirmOpen  = true;
    }

    public  void CancelConfirm() { IsConfirmOpen = false; }

    // Returns a failure (for the page's banner); null on success.
    public  async Task<string?> ConfirmAsync()
    {
        IsConfirmOpen = false;
        // Read after closing the dialog; closing does not reset ConfirmTarget, so the chosen
        // target is still there.
        var target = ConfirmTarget;
        return target is not null ? await DeleteAsync(target) : await DeleteAllAsync();
    }

    private bool _confirmOpen;

    private async Task<string?> DeleteAsync(HistoryItemVm item)
    {
        item.IsDeleting = true;                      // a row spinner — NOT the full loading overlay
        var r           = await _api().DeleteTranscriptionAsync(item.Id);
        item.IsDeleting = false;
        // NotFound counts as success: the item is already gone on the server, so it is removed
        // locally too.
        if (!r.Ok && r.Error.Kind != ApiErrorKind.NotFound)
        {
            if (r.Error.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            return r.Error.Message;
        }

        var wasSelected = Selected == item;
        var i           = Items.IndexOf(item);
        // Already gone from the list (a second confirm, or a reload meanwhile): nothing to count.
        if (i < 0) return null;
        Items.Remove(item);
        // Clamped at 0 so a count already at zero never goes negative.
        Total = Math.Max(0, Total - 1);
        // Select the row that slid into the deleted one's place, or the new last row; e.g.
        // deleting index 4 of 5 selects the new index 3.
        if (wasSelected || Selected is null)
            Selected = Items.Count == 0 ? null : Items[Math.Min(i, Items.Count - 1)];
        RaiseCounts();
        return null;
    }

    private async Task<string?> DeleteAllAsync()
    {
        IsDeletingAll = true;
        var r = await _api().DeleteAllTranscriptionsAsync();
        IsDeletingAll = false;
        if (!r.Ok)
        {
            if (r.Error.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            return r.Error.Message;
        }

        Items.Clear();
        Selected = null;
        Total    = 0;
        RaiseCounts();
        // Queued jobs survive the delete, so the next open must refetch instead of trusting the
        // empty list.
        _stale   = true; // queued jobs stay on the server → reload next time
        return null;
    }

    // --- Sign-out --------------------------------------------------------

    public  void Clear()
    {
        Items.Clear();
        Selected = null;
        Total    = 0;
        // The search is reset through the field, without a fetch; the next open loads the whole
        // history.
        _search    = null;
        SearchText = "";
        _stale     = true;
        Raise(nameof(IsSearching));
        Raise(nameof(EmptySearchText));
        RaiseCounts();
    }

    // --- Plumbing --------------------------------------------------------

    private void Fail(ApiError error)
    {
        if (error.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
        Error = error.Message;
    }

    private void RaiseCounts()
    {
        Raise(nameof(CountText));
        Raise(nameof(HasMore));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasItems));
        Raise(nameof(CanDeleteAll));
    }
}
