/*
 * Backs the Writing tab: a glossary edited locally and loaded from or saved to the server, a
 * spoken-commands toggle, and per-app mode rules. Rules are added in steps: StartAdd fills the
 * candidates and preselects a mode, SelectCandidate and SelectRuleMode move the selection, and
 * ConfirmAdd or CancelAdd ends the step. Each request calls the api factory to get the client.
 * Unauthorized results raise Unauthorized. User changes to spoken commands and rules raise
 * SettingsChanged, while SetRules and glossary loading do not.
 */
using System.Collections.ObjectModel;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.ViewModels;

/// <summary>One installed app and the mode to apply there.</summary>
public sealed class AppModeRow(AppModeRule rule, string modeTitle)
{
    /// <summary>
    /// The mode title is resolved once, when the row is built.
    /// </summary>
    public AppModeRule Rule { get; } = rule;
    public string Name => Rule.Name;
    public string Process => Rule.Process;
    public string ModeTitle { get; } = modeTitle;
}

/// <summary>An app open right now that has no rule yet, so it can be added in one step.</summary>
public sealed class AppCandidate(string process) : Observable
{
    public string Process { get; } = process;
    public string Name { get; } = AppModes.DisplayName(process);
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>
/// The Writing tab: glossary, spoken commands, and the per-app mode rules.
/// </summary>
public sealed class WritingViewModel : Observable
{
    /// <summary>
    /// Called on every request rather than stored as a client, so each request uses whatever client
    /// the factory returns at that moment.
    /// </summary>
    private readonly Func<VoiceTypeApi> api;
    private string _glossary = "";
    private string _savedGlossary = "";
    private int _maxChars = 1000;
    private bool _glossaryLoading;
    private bool _glossarySaving;
    private string? _glossaryStatus;
    private bool _spokenCommands = true;

    public WritingViewModel(Func<VoiceTypeApi> api, IReadOnlyList<ModeOption> modes)
    {
        this.api = api;
        Rules = new ObservableCollection<AppModeRow>();
        Candidates = new ObservableCollection<AppCandidate>();
        // Copies the modes into new objects, so choosing a mode for a rule does not change the
        // main window's mode selection.
        RuleModes = modes.Select(m => new ModeOption(m.Key, m.Title, m.Hint)).ToList();
    }

    /// <summary>A request came back unauthorized, so the window should sign out.</summary>
    public event Action? Unauthorized;

    /// <summary>A real user toggle. Never raised by loading, so opening the window cannot write back.</summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// Null becomes an empty string, and any real change clears the status message.
    /// </summary>
    public string Glossary { get => _glossary; set { if (!Set(ref _glossary, value ?? "")) return; Raise(nameof(GlossaryDirty)); Raise(nameof(GlossaryCountText)); GlossaryStatus = null; } }
    /// <summary>
    /// Compares trimmed text, so "abc " against a saved "abc" is not dirty.
    /// </summary>
    public bool GlossaryDirty => _glossary.Trim() != _savedGlossary.Trim();
    /// <summary>
    /// Counts the untrimmed length against _maxChars, which stays 1000 until the server sends its
    /// own limit.
    /// </summary>
    public string GlossaryCountText => Fa.Digits(_glossary.Length) + " از " + Fa.Digits(_maxChars);
    public bool GlossaryLoading { get => _glossaryLoading; private set => Set(ref _glossaryLoading, value); }
    public bool GlossarySaving { get => _glossarySaving; private set => Set(ref _glossarySaving, value); }
    public string? GlossaryStatus { get => _glossaryStatus; private set => Set(ref _glossaryStatus, value); }

    public async Task LoadGlossaryAsync()
    {
        // Drops a call that arrives while a load is still running.
        if (GlossaryLoading) return;
        GlossaryLoading = true;
        var result = await api().GetGlossaryAsync();
        GlossaryLoading = false;
        if (!result.Ok)
        {
            if (result.Error!.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            GlossaryStatus = result.Error.Message;
            return;
        }
        _maxChars = result.Value!.MaxChars;
        _savedGlossary = result.Value.Text;
        // Do not overwrite what the user is already typing in the box.
        if (!GlossaryDirty || _glossary.Length == 0) Glossary = result.Value.Text;
        // Raised explicitly because _maxChars and _savedGlossary changed without going through a
        // setter.
        Raise(nameof(GlossaryDirty)); Raise(nameof(GlossaryCountText));
    }

    /// <summary>Returns an error message, or null on success.</summary>
    public async Task<string?> SaveGlossaryAsync()
    {
        // A save already in progress makes this call return null, just as success does.
        if (GlossarySaving) return null;
        // Over-limit text returns a message without contacting the server.
        if (_glossary.Length > _maxChars)
            return "واژه‌نامه حداکثر " + Fa.Digits(_maxChars) + " نویسه است.";
        GlossarySaving = true;
        var result = await api().SaveGlossaryAsync(_glossary);
        GlossarySaving = false;
        if (!result.Ok)
        {
            if (result.Error!.Kind == ApiErrorKind.Unauthorized) Unauthorized?.Invoke();
            return result.Error.Message;
        }
        _savedGlossary = result.Value!.Text;
        // The server's text becomes both the saved copy and the box text, so the glossary is no
        // longer dirty. The Glossary setter clears the status, which is why the status is set
        // after it.
        Glossary = result.Value.Text;
        Raise(nameof(GlossaryDirty));
        GlossaryStatus = "ذخیره شد؛ از تبدیل بعدی اعمال می‌شود.";
        return null;
    }

    public void Clear() { _savedGlossary = ""; Glossary = ""; GlossaryStatus = null; }

    public bool SpokenCommands
    {
        get => _spokenCommands;
        // Raised only when the value really changes.
        set { if (Set(ref _spokenCommands, value)) SettingsChanged?.Invoke(); }
    }

    public ObservableCollection<AppModeRow> Rules { get; }
    public ObservableCollection<AppCandidate> Candidates { get; }
    public IReadOnlyList<ModeOption> RuleModes { get; }
    public bool HasRules => Rules.Count > 0;
    public bool HasCandidates => Candidates.Count > 0;

    private bool _isAdding;
    public bool IsAdding { get => _isAdding; private set => Set(ref _isAdding, value); }

    /// <summary>Replaces the rules from the server, which is authoritative.</summary>
    public void SetRules(IEnumerable<AppModeRule> rules)
    {
        Rules.Clear();
        foreach (var r in rules) Rules.Add(new AppModeRow(r, TitleOf(r.Mode)));
        Raise(nameof(HasRules));
    }

    public List<AppModeRule> CurrentRules() => Rules.Select(r => r.Rule).ToList();

    /// <summary>Opens the picker with the apps worth offering, none of which already has a rule.</summary>
    public void StartAdd(IEnumerable<string> processes)
    {
        Candidates.Clear();
        var taken = Rules.Select(r => r.Process).ToHashSet();
        // Normalizes the process names, keeps only suggestable ones, removes duplicates and apps
        // that already have a rule, then offers at most 10.
        foreach (var p in processes.Select(AppModes.Normalize).Where(AppModes.IsSuggestable).Distinct().Where(p => !taken.Contains(p)).Take(10))
            Candidates.Add(new AppCandidate(p));
        if (Candidates.Count > 0) Candidates[0].IsSelected = true;
        // Preselects the mode keyed "Message", or the first mode when none has that key.
        foreach (var m in RuleModes) m.IsSelected = m.Key == "Message";
        if (!RuleModes.Any(m => m.IsSelected)) RuleModes[0].IsSelected = true;
        Raise(nameof(HasCandidates));
        IsAdding = true;
    }

    public void CancelAdd() => IsAdding = false;

    public void SelectCandidate(AppCandidate c) { foreach (var x in Candidates) x.IsSelected = ReferenceEquals(x, c); }
    public void SelectRuleMode(ModeOption m) { foreach (var x in RuleModes) x.IsSelected = ReferenceEquals(x, m); }

    public void ConfirmAdd()
    {
        var app = Candidates.FirstOrDefault(c => c.IsSelected);
        var mode = RuleModes.FirstOrDefault(m => m.IsSelected);
        // Does nothing when no candidate is selected, for example when the list was empty.
        if (app is null || mode is null) return;
        // Upserts the new rule into a snapshot of the current rules, then rebuilds every row from
        // the result.
        SetRules(AppModes.Upsert(CurrentRules(), new AppModeRule(app.Process, app.Name, mode.Key)));
        IsAdding = false;
        SettingsChanged?.Invoke();
    }

    public void Remove(AppModeRow row)
    {
        Rules.Remove(row);
        Raise(nameof(HasRules));
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// An unknown key shows as itself, and a null key without a match gets the default label.
    /// </summary>
    private string TitleOf(string? mode) => RuleModes.FirstOrDefault(m => m.Key == mode)?.Title ?? (mode ?? "عین گفتار");
}
