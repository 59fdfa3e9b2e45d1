/*
 * Translates UI text at runtime by mapping displayed strings back to resource keys and reading
 * them in the current language. Reverse lookups are built lazily from the neutral and English
 * resource sets. Formatted strings are matched through regex templates built from entries
 * containing {n} placeholders. Initialize selects the language, while Translate, Format and Apply
 * rewrite text, and Apply walks a window's logical tree. Nothing is rewritten while the language
 * is "ru".
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VoiceType.Services;

public static class LocalizationService
{
    private static readonly ResourceManager Resources = new("VoiceType.Resources.Ui", typeof(LocalizationService).Assembly);
    /// <summary>
    /// Reverse map from neutral-resource text to key. When several keys share the same text, the
    /// first key found wins.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> ResourceKeys = new(() =>
        Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)
            .Cast<DictionaryEntry>()
            .GroupBy(entry => (string)entry.Value, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (string)group.First().Key, StringComparer.Ordinal));
    /// <summary>
    /// English text maps to keys too, so strings that already appear in English can still be
    /// translated into the current language.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> EnglishResourceKeys = new(() =>
        Resources.GetResourceSet(CultureInfo.GetCultureInfo("en"), true, false)
            .Cast<DictionaryEntry>()
            .GroupBy(entry => (string)entry.Value, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (string)group.First().Key, StringComparer.Ordinal));
    /// <summary>
    /// Templates are ordered by literal length, longest first, so the most specific pattern is
    /// tried before shorter, looser ones.
    /// </summary>
    private static readonly Lazy<TranslationTemplate[]> Templates = new(() =>
        ResourceKeys.Value.Concat(EnglishResourceKeys.Value)
            .Where(pair => Regex.IsMatch(pair.Key, @"\{\d+\}"))
            .Where(pair => pair.Key.Length < 4000)
            .Select(pair => TranslationTemplate.Create(pair.Key, pair.Value))
            .OrderByDescending(template => template.LiteralLength)
            .ToArray());

    public static string CurrentLanguageCode { get; private set; } = "ru";

    public static string Get(string resourceKey, params object[] arguments)
    {
        // An unknown key falls back to the key text itself.
        var value = Resources.GetString(resourceKey, CultureInfo.GetCultureInfo(CurrentLanguageCode)) ?? resourceKey;
        return arguments.Length == 0
            ? value
            : string.Format(CultureInfo.GetCultureInfo(CurrentLanguageCode), value, arguments);
    }

    public static bool IsEnglish => CurrentLanguageCode == "en";

    public static void Initialize(string? preference)
    {
        var normalized = preference?.Trim().ToLowerInvariant();
        var fromSettings = normalized is not null && SpeechLanguageCatalog.IsSupported(normalized) ? normalized : null;
        var code = fromSettings ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // An unsupported setting falls back to the OS UI language, and then to "ru".
        CurrentLanguageCode = SpeechLanguageCatalog.IsSupported(code) ? code : "ru";
        var culture = CultureInfo.GetCultureInfo(CurrentLanguageCode);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public static string Translate(string value)
    {
        if (string.IsNullOrEmpty(value) || CurrentLanguageCode == "ru") return value ?? string.Empty;
        var normalized = value.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Line endings are normalized first so CRLF text in XAML matches resource values stored
        // with "\n".
        if (ResourceKeys.Value.TryGetValue(normalized, out var key)) return Get(key);
        if (EnglishResourceKeys.Value.TryGetValue(normalized, out key)) return Get(key);
        foreach (var template in Templates.Value)
        {
            var match = template.Pattern.Match(normalized);
            if (!match.Success) continue;
            // Each {n} slot in the target string, including any format suffix such as {0:N0}, is
            // replaced by the raw text captured for group pn.
            return Regex.Replace(Get(template.Key), @"\{(\d+)(?:[^}]*)?}", slot => match.Groups["p" + slot.Groups[1].Value].Value);
        }
        return value;
    }
    public static string Format(string russianFormat, params object[] arguments) =>
        string.Format(CultureInfo.GetCultureInfo(CurrentLanguageCode), Translate(russianFormat), arguments);

    public static void Apply(Window window)
    {
        if (CurrentLanguageCode == "ru") return;
        window.Title = Translate(window.Title);
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        ApplyToObject(window, visited);
    }

    private sealed record TranslationTemplate(Regex Pattern, string Key, int LiteralLength)
    {
        public static TranslationTemplate Create(string text, string key)
        {
            // Each escaped {n} becomes a lazy named group pn, and the pattern is anchored to the
            // whole string with a 50 ms match timeout.
            var escaped = Regex.Escape(text);
            escaped = Regex.Replace(escaped, @"\\\{(\d+)}", match => "(?<p" + match.Groups[1].Value + ">.*?)");
            var pattern = new Regex(@"\A" + escaped + @"\z",
                RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            // Every placeholder is assumed to take three characters, so "Saved {0} files" (15
            // chars, one brace) gets a literal length of 12.
            return new TranslationTemplate(pattern, key, text.Length - 3 * text.Count(character => character == '{'));
        }
    }

    private static void ApplyToObject(DependencyObject current, ISet<DependencyObject> visited)
    {
        // Visited is reference-based so shared objects, such as a context menu, are only handled
        // once.
        if (!visited.Add(current)) return;
        // A "NoLocalization" tag skips the element together with its entire subtree.
        if (current is FrameworkElement { Tag: "NoLocalization" }) return;
        if (current is FrameworkElement { ContextMenu: { } menu }) ApplyToObject(menu, visited);
        if (ToolTipService.GetToolTip(current) is string tip)
            ToolTipService.SetToolTip(current, Translate(tip));
        switch (current)
        {
            case TextBlock text when text.Inlines.Count == 0:
                text.Text = Translate(text.Text);
                break;
            case TextBlock text:
                foreach (var run in text.Inlines.OfType<Run>()) run.Text = Translate(run.Text);
                break;
            case TextBox box when box.IsReadOnly:
                box.Text = Translate(box.Text);
                break;
            case Run run:
                run.Text = Translate(run.Text);
                break;
            // This case comes before ContentControl, so a headered control with a string header
            // has only its header translated and its Content left unchanged.
            case HeaderedContentControl header when header.Header is string headerText:
                header.Header = Translate(headerText);
                break;
            // Menu items are headered items controls, not content controls.
            case HeaderedItemsControl items when items.Header is string itemsHeader:
                items.Header = Translate(itemsHeader);
                break;
            case ContentControl { Content: string content } control:
                control.Content = Translate(content);
                break;
            case DataGrid grid:
                foreach (var column in grid.Columns)
                    if (column.Header is string header) column.Header = Translate(header);
                break;
        }
        // Recursion follows the logical tree, so templated visual parts that are not logical
        // children are not reached.
        foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
            ApplyToObject(child, visited);
    }
}
