/*
 * Keeps per-app output-mode rules keyed by a normalized process name, so "Chrome.EXE" and "chrome"
 * reach the same rule. Resolve returns the mode of the first matching rule, and Upsert puts each
 * new rule first, so the newest rule for an app wins a lookup. IsSuggestable and DisplayName only
 * label and filter apps; they never read the rule list.
 */
namespace ZalvaRo.Windows.Core;

/// <summary>A rule binding a foreground app to an output mode.</summary>
public sealed record AppModeRule(string Process, string Name, string Mode);

/// <summary>Remember an output mode for each foreground app.</summary>
public static class AppModes
{
    /// <summary>
    /// Upsert trims the list to this many rules, cutting from the end, where the oldest rules sit.
    /// </summary>
    public const int MaxRules = 30;

    /// <summary>
    /// Case-insensitive labels for known process names; several process names can share one label.
    /// </summary>
    private static readonly Dictionary<string, string> KnownNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["telegram"] = "تلگرام", ["whatsapp"] = "واتس\u200Cاپ",
        ["winword"] = "Word", ["outlook"] = "Outlook", ["olk"] = "Outlook",
        ["excel"] = "Excel", ["powerpnt"] = "PowerPoint", ["notepad"] = "Notepad",
        ["chrome"] = "Chrome", ["msedge"] = "Edge", ["firefox"] = "Firefox",
        ["code"] = "VS Code", ["devenv"] = "Visual Studio",
        ["slack"] = "Slack", ["teams"] = "Teams", ["ms-teams"] = "Teams",
        ["eitaa"] = "ایتا", ["bale"] = "بله", ["soroush"] = "سروش",
        ["discord"] = "Discord", ["onenote"] = "OneNote", ["obsidian"] = "Obsidian",
    };

    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "voicetype", "explorer", "searchhost", "shellexperiencehost", "startmenuexperiencehost",
        "textinputhost", "applicationframehost", "systemsettings", "lockapp", "taskmgr",
        "dwm", "idle", "svchost", "video.ui", "rundll32", "conhost", "dllhost",
        "runtimebroker", "sihost", "ctfmon", "widgets", "phoneexperiencehost",
    };

    public static string Normalize(string process)
    {
        if (string.IsNullOrWhiteSpace(process)) return "";
        var p = process.Trim().ToLowerInvariant();
        // Example: "  Notepad.EXE " becomes "notepad.exe" and then "notepad"; blank or null input
        // gives an empty string.
        return p.EndsWith(".exe", StringComparison.Ordinal) ? p[..^4] : p;
    }

    public static bool IsSuggestable(string process)
    {
        var p = Normalize(process);
        return p.Length > 0 && !Ignored.Contains(p);
    }

    /// <summary>Friendly label for a process name.</summary>
    public static string DisplayName(string process, string? windowTitle = null)
    {
        var p = Normalize(process);
        if (KnownNames.TryGetValue(p, out var known)) return known;
        // Unknown names get only their first letter upper-cased, so "zoom" shows as "Zoom".
        return p.Length == 0 ? "" : char.ToUpperInvariant(p[0]) + p[1..];
    }

    /// <summary>The mode the foreground app asks for, or the fallback.</summary>
    public static OutputChoice Resolve(IEnumerable<AppModeRule> rules, string process, OutputChoice fallback)
    {
        var p = Normalize(process);
        // An empty process name or a null rule list returns the fallback instead of matching a
        // rule with a blank process.
        if (p.Length == 0 || rules is null) return fallback;
        var rule = rules.FirstOrDefault(r => Normalize(r.Process) == p);
        return rule is null ? fallback : OutputChoice.Resolve(rule.Mode, null);
    }

    /// <summary>Add or replace a rule, keeping the cap.</summary>
    public static List<AppModeRule> Upsert(IEnumerable<AppModeRule>? rules, AppModeRule rule)
    {
        var p = Normalize(rule.Process);
        // Removing every rule for the same process first keeps at most one rule per app; a null
        // list counts as empty.
        var list = (rules ?? []).Where(r => Normalize(r.Process) != p).ToList();
        list.Insert(0, rule with { Process = p });
        // With 30 rules and a new app the list reaches 31 and the last rule is cut; replacing an
        // existing app keeps the count.
        return list.Take(MaxRules).ToList();
    }
}
