/*
 * Checks Russian and English spelling with Hunspell word lists, reporting misspelled ranges,
 * offering suggestions and auto-correcting clear Russian typos. InitializeAsync queues
 * LoadDictionaries on a serialized task chain, and that method fills the two WordList fields that
 * every check reads. A word counts as correct if Hunspell, the custom dictionary service or a
 * supplemental snapshot knows it. CorrectObviousTypos builds on FindMisspelledRanges and Suggest,
 * and only replaces a word when the choice is unambiguous.
 */
using System.IO;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace VoiceType.Services;

public sealed partial class LocalSpellChecker
{
    private readonly CustomDictionaryService? _customDictionaryService;
    private readonly SupplementalDictionaryService? _supplementalDictionaries;
    private bool _legacyChecked;
    private WordList? _russianDictionary;
    private WordList? _englishDictionary;

    public bool IsReady => _russianDictionary is not null || _englishDictionary is not null;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Tail of the load chain. Each InitializeAsync call appends to it under _syncRoot, so loads
    /// run one after another and never overlap.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;
    private readonly Dictionary<string, string> _loadedDictionaryPaths = new();

    public LocalSpellChecker(CustomDictionaryService? customDictionaryService = null,
        SupplementalDictionaryService? supplementalDictionaries = null)
    {
        _customDictionaryService = customDictionaryService;
        _supplementalDictionaries = supplementalDictionaries;
    }

    public Task InitializeAsync(string languageCode = "auto")
    {
        lock (_syncRoot)
        {
            // ContinueWith runs even if the previous load faulted. LoadDictionaries catches its
            // own exceptions, so the chain keeps working.
            _loadTask = _loadTask.ContinueWith(_ => LoadDictionaries(languageCode),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return _loadTask;
        }
    }

    /// <summary>
    /// Only "ru" and "en" are recognised here, so "auto" or any other code reports false.
    /// </summary>
    public bool IsReadyFor(string languageCode) =>
        languageCode.ToLowerInvariant() switch
        {
            "ru" => _russianDictionary is not null,
            "en" => _englishDictionary is not null,
            _ => false
        };

    /// <summary>
    /// Returns null until both dictionaries are loaded. The lambda captures the current WordList
    /// instances and supplemental snapshot, so a later reload is not seen by a check that was
    /// already handed out.
    /// </summary>
    internal Func<string, TypingLayout, bool>? GetLayoutWordCheck()
    {
        if (_russianDictionary is not { } russian || _englishDictionary is not { } english) return null;
        var supplemental = _supplementalDictionaries?.GetSnapshot();
        return (word, layout) =>
            CheckWord(layout == TypingLayout.Russian ? russian : english, word)
            || (_customDictionaryService?.IsKnownWord(word) ?? false)
            || (layout == TypingLayout.Russian && (supplemental?.IsKnownWord(word) ?? false));
    }

    /// <summary>
    /// Each word is listed once, ignoring case, keeping the spelling of its first occurrence, and
    /// the list is sorted in the current culture.
    /// </summary>
    public IReadOnlyList<string> FindMisspelledWords(string text, string languageCode = "auto") =>
        FindMisspelledRanges(text, languageCode).Select(error => error.Word)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(word => word, StringComparer.CurrentCultureIgnoreCase).ToArray();

    public IReadOnlyList<SpellingErrorRange> FindMisspelledRanges(string text, string languageCode = "auto")
    {
        // "auto" checks Cyrillic words against the Russian dictionary and Latin words against the
        // English one; any other language code yields no errors.
        if (string.IsNullOrWhiteSpace(text)) return [];
        var errors = new List<SpellingErrorRange>();
        var supplemental = _supplementalDictionaries?.GetSnapshot();
        switch (languageCode.ToLowerInvariant())
        {
            case "ru":
                AddMisspelledRanges(text, RussianWordRegex(), _russianDictionary, errors, supplemental);
                break;
            case "en":
                AddMisspelledRanges(text, EnglishWordRegex(), _englishDictionary, errors, supplemental);
                break;
            case "auto":
                AddMisspelledRanges(text, RussianWordRegex(), _russianDictionary, errors, supplemental);
                AddMisspelledRanges(text, EnglishWordRegex(), _englishDictionary, errors, supplemental);
                break;
        }
        // Merges the Russian and English passes in "auto" mode back into text order.
        return errors.OrderBy(error => error.Start).ToArray();
    }

    public IReadOnlyList<string> Suggest(string word) =>
        SelectDictionary(word)?.Suggest(NormalizeWord(word)).Take(4).ToArray() ?? [];
    public AutoCorrectionResult CorrectObviousTypos(string text)
    {
        if (_russianDictionary is null || string.IsNullOrWhiteSpace(text))
            return new AutoCorrectionResult(text, []);

        var corrections = new List<AutoCorrection>();
        foreach (var error in FindMisspelledRanges(text, "ru"))
        {
            // Words shorter than five letters, all-caps words and capitalized words inside a
            // sentence are left alone.
            if (error.Word.Length < 5 || IsProtectedCapitalizedWord(text, error)) continue;
            var replacement = FindSafeReplacement(error.Word);
            if (replacement is not null)
                corrections.Add(new AutoCorrection(error.Start, error.Length, error.Word,
                    MatchCase(error.Word, replacement)));
        }
        if (corrections.Count == 0) return new AutoCorrectionResult(text, []);

        var corrected = text;
        // Edits are applied from the end backwards so the Start offsets of earlier corrections
        // stay valid even when a replacement changes the length.
        foreach (var correction in corrections.OrderByDescending(item => item.Start))
        {
            corrected = corrected.Remove(correction.Start, correction.Length)
                .Insert(correction.Start, correction.Replacement);
        }
        return new AutoCorrectionResult(corrected, corrections);
    }

    private void LoadDictionaries(string languageCode)
    {
        try
        {
            var store = SharedDictionaryStore.Default;
            // Legacy import runs once per instance. Because loads are serialized by the task
            // chain, this flag is never read and written concurrently.
            if (!_legacyChecked)
            {
                store.ImportLegacy(AppPaths.UserDictionariesDirectory, false);
                store.ImportLegacy(AppPaths.BundledDictionariesDirectory, false);
                store.RemoveObsoleteBaselineFiles();
                _legacyChecked = true;
            }
            var identifiers = languageCode == "ru" ? new[] { "ru_RU" }
                : languageCode == "en" ? new[] { "en_US" }
                : new[] { "ru_RU", "en_US" };
            foreach (var identifier in identifiers)
            {
                var path = store.GetDictionaryPath(identifier);
                // Path plus last-write ticks form the stamp. A dictionary is reloaded only when
                // its resolved path or file timestamp changes.
                var stamp = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                if (_loadedDictionaryPaths.GetValueOrDefault(identifier) == stamp) continue;
                var dictionary = store.Load(identifier);
                // A failed load keeps whatever dictionary was loaded before.
                if (dictionary is null) continue;
                if (identifier == "ru_RU") _russianDictionary = dictionary;
                else _englishDictionary = dictionary;
                _loadedDictionaryPaths[identifier] = stamp;
            }
        }
        catch (Exception error)
        {
            AppLogger.WriteRecognitionError(error);
        }
    }

    private void AddMisspelledRanges(string text, Regex wordRegex, WordList? dictionary,
        ICollection<SpellingErrorRange> errors, SupplementalDictionarySnapshot? supplemental)
    {
        if (dictionary is null) return;
        foreach (Match match in wordRegex.Matches(text))
        {
            // Single-letter matches are never reported. A word is an error only if Hunspell, the
            // custom dictionary and the supplemental snapshot all reject it.
            if (match.Length <= 1 || CheckWord(dictionary, match.Value)
                || (_customDictionaryService?.IsKnownWord(match.Value) ?? false)
                || supplemental?.IsKnownWord(match.Value) == true)
                continue;
            errors.Add(new SpellingErrorRange(match.Index, match.Length, match.Value));
        }
    }

    private static bool CheckWord(WordList dictionary, string word)
    {
        var normalized = NormalizeWord(word);
        // The lowercase retry accepts capitalized forms such as a sentence-initial "Hello" when
        // only "hello" is listed.
        return dictionary.Check(normalized) || dictionary.Check(normalized.ToLowerInvariant());
    }

    private WordList? SelectDictionary(string word)
    {
        if (RussianWholeWordRegex().IsMatch(word)) return _russianDictionary;
        return EnglishWholeWordRegex().IsMatch(word) ? _englishDictionary : null;
    }

    /// <summary>
    /// Typographic apostrophes become ASCII ones before lookup, because the English regex accepts
    /// both.
    /// </summary>
    private static string NormalizeWord(string word) => word.Replace('’', '\'');

    private static readonly IReadOnlyDictionary<string, string> KnownCorrections =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["припинания"] = "препинания"
        };

    /// <summary>
    /// The fixed table wins. Otherwise a suggestion is used only if it is Cyrillic, exactly one
    /// edit away, and the only such candidate: two distinct distance-1 candidates give null.
    /// </summary>
    private string? FindSafeReplacement(string word)
    {
        if (KnownCorrections.TryGetValue(word, out var knownCorrection))
            return knownCorrection;

        var candidates = Suggest(word)
            .Select(candidate => candidate.ToLowerInvariant())
            .Where(candidate => RussianWholeWordRegex().IsMatch(candidate))
            .Select(candidate => new
            {
                Word = candidate,
                Distance = CalculateEditDistance(word.ToLowerInvariant(), candidate)
            })
            .Where(candidate => candidate.Distance == 1)
            .DistinctBy(candidate => candidate.Word, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return candidates.Length == 1 ? candidates[0].Word : null;
    }

    /// <summary>
    /// An all-caps word is always protected. A capitalized word is unprotected only at the very
    /// start of the text (cursor &lt; 0) or right after '.', '!', '?' or '…' plus optional
    /// whitespace, so after ", " it is treated as a proper name.
    /// </summary>
    private static bool IsProtectedCapitalizedWord(string text, SpellingErrorRange error)
    {
        if (!char.IsUpper(error.Word[0])) return false;
        if (error.Word.All(char.IsUpper)) return true; // acronyms such as ВС or ФРС

        var cursor = error.Start - 1;
        while (cursor >= 0 && char.IsWhiteSpace(text[cursor])) cursor--;
        if (cursor < 0) return false;
        var previous = text[cursor];
        return previous is not ('.' or '!' or '?' or '…');
    }

    /// <summary>
    /// Only the first letter is adjusted. An uppercase original gets an uppercased first letter on
    /// the lowercase replacement.
    /// </summary>
    private static string MatchCase(string original, string replacement) =>
        original.Length > 0 && char.IsUpper(original[0])
            ? "" + char.ToUpperInvariant(replacement[0]) + replacement[1..]
            : replacement;

    /// <summary>
    /// Levenshtein distance kept in two rolling rows, for example "cat" and "cut" give 1. After the
    /// last swap the final row sits in previous, which is why it is read from there.
    /// </summary>
    private static int CalculateEditDistance(string source, string target)
    {
        var previous = Enumerable.Range(0, target.Length + 1).ToArray();
        var current = new int[target.Length + 1];
        for (var row = 1; row <= source.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= target.Length; column++)
            {
                var cost = source[row - 1] == target[column - 1] ? 0 : 1;
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[target.Length];
    }

    /// <summary>
    /// Hyphenated compounds match as one word, and Ё/ё are listed separately because they fall
    /// outside the А-я range.
    /// </summary>
    [GeneratedRegex(@"[А-Яа-яЁё]+(?:-[А-Яа-яЁё]+)*", RegexOptions.CultureInvariant)]
    private static partial Regex RussianWordRegex();

    [GeneratedRegex(@"^[А-Яа-яЁё]+(?:-[А-Яа-яЁё]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex RussianWholeWordRegex();

    /// <summary>
    /// Apostrophes and hyphens join Latin parts, so "don't" and "well-known" are single matches.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]+(?:['’\-][A-Za-z]+)*", RegexOptions.CultureInvariant)]
    private static partial Regex EnglishWordRegex();

    [GeneratedRegex(@"^[A-Za-z]+(?:['’\-][A-Za-z]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex EnglishWholeWordRegex();
}
