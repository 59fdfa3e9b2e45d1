/*
 * Keeps a user dictionary of preferred spellings and their recognition variants in a line-based
 * text file. It uses the dictionary in three ways: to build a Whisper prompt tail that fits the
 * model's token budget, to rewrite recognized text by replacing variants with the preferred
 * spelling, and to answer whether a word is known. Reads go through a lock-guarded cache that is
 * refreshed when the file's write time or length changes. Both loading and saving pass entries
 * through NormalizeAndValidate, so the file and the cache share one contract. Saving writes a
 * temporary file, moves it over the target, updates the cache and then raises DictionaryChanged
 * outside the lock.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Хранит пользовательский словарь и превращает его в корректный контекст для Whisper.
/// </summary>
public sealed class CustomDictionaryService
{
    /// <summary>
    /// The same UTF-8 encoding, with a byte order mark, is used for both reading and writing the
    /// dictionary file.
    /// </summary>
    private static readonly Encoding DictionaryEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
    private readonly string _filePath;
    private readonly object _syncRoot = new();
    /// <summary>
    /// The cached entries and known words describe the file whose write time and length are held in
    /// the two fields below.
    /// </summary>
    private IReadOnlyList<CustomDictionaryEntry> _cachedEntries = [];
    private HashSet<string> _cachedKnownWords = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _cachedWriteTimeUtc = DateTime.MinValue;
    /// <summary>
    /// A value of -1 means no file was seen, so RefreshCacheIfNeeded clears the cache only once
    /// after the file disappears.
    /// </summary>
    private long _cachedFileLength = -1;

    /// <summary>
    /// Вызывается после сохранения словаря пользователем из интерфейса.
    /// Внешнее файловое изменение обнаруживается подготовкой следующей подсказки и проверкой файла.
    /// </summary>
    public event EventHandler? DictionaryChanged;

    /// <summary>
    /// An empty or whitespace path falls back to the default dictionary location, and any other
    /// path is made absolute.
    /// </summary>
    public CustomDictionaryService(string? filePath = null) =>
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? AppPaths.CustomDictionaryPath
            : Path.GetFullPath(filePath);

    public string FilePath => _filePath;

    /// <summary>
    /// Переносит старый общий словарь, только пока пользовательский словарь текущей схемы данных
    /// никогда не создавался. После появления файла новой схемы старый словарь больше не копируется заново.
    /// </summary>
    internal bool ImportIfMissing(string sourcePath)
    {
        if (File.Exists(FilePath)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique name per call keeps concurrent imports apart, and FileMode.CreateNew fails
        // rather than reuse an existing file.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".import";
        try
        {
            // Копия полностью проверяется до публикации, поэтому повреждённый словарь
            // не заменяет отсутствующий файл.
            using (var source = File.OpenRead(sourcePath))
            using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                source.CopyTo(destination);
            // Parse throws InvalidDataException on a contract violation, which escapes before the
            // move, and the finally block removes the copy.
            Parse(File.ReadLines(temporary, DictionaryEncoding));
            // Move without overwrite fails if the target appeared in the meantime; the existing
            // file then wins and the import reports false.
            try { File.Move(temporary, FilePath); }
            catch (IOException) when (File.Exists(FilePath)) { return false; }
            return true;
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// The same cached list instance is returned until the file changes or a save replaces it.
    /// </summary>
    public IReadOnlyList<CustomDictionaryEntry> GetEntries()
    {
        lock (_syncRoot)
        {
            RefreshCacheIfNeeded();
            return _cachedEntries;
        }
    }

    public CustomDictionaryStatistics GetStatistics()
    {
        var entries = GetEntries();
        // Counts entries and all their variants; for example, two entries with 3 and 1 variants
        // give (2, 4).
        return new CustomDictionaryStatistics(entries.Count, entries.Sum(entry => entry.RecognitionVariants.Count));
    }

    public void SaveEntries(IEnumerable<CustomDictionaryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Validation runs before any file work, so invalid input throws and leaves the current
        // file untouched.
        var normalized = NormalizeAndValidate(entries);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath) ?? AppPaths.UserDictionariesDirectory);
        var content = BuildFileText(normalized);
        // The temporary name is fixed, and the lock below serializes saves made through this
        // instance.
        var temporaryPath = FilePath + ".tmp";

        lock (_syncRoot)
        {
            try
            {
                File.WriteAllText(temporaryPath, content, DictionaryEncoding);
                File.Move(temporaryPath, FilePath, overwrite: true);
                // Storing the new file's write time and length means the next RefreshCacheIfNeeded
                // sees no change and does not reparse.
                UpdateCache(normalized);
            }
            finally
            {
                // Removes a leftover temporary file when the write or the move failed.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        // The event is raised only after a successful save, because an exception above skips this
        // line.
        DictionaryChanged?.Invoke(this, EventArgs.Empty);
    }

    public string BuildRecognitionPrompt(string languageCode, string? modelPath = null)
        => BuildPromptPreview(GetEntries(), languageCode, modelPath).Text;

    /// <summary>
    /// Выбирает строки по приоритету и останавливается до любого превышения вместимости
    /// контекста модели.
    /// </summary>
    public static CustomDictionaryPromptPreview BuildPromptPreview(
        IEnumerable<CustomDictionaryEntry> source,
        string languageCode,
        string? modelPath)
    {
        // Validation sits outside the try, so invalid entries throw InvalidDataException instead
        // of becoming the model-unavailable result.
        var entries = NormalizeAndValidate(source);
        if (entries.Count == 0) return new CustomDictionaryPromptPreview(string.Empty, 0, 0, 0, 0, null);

        try
        {
            // Without an explicit model path, the tokenizer comes from the LargeV3 model's file.
            modelPath ??= new ModelManager(SpeechModel.LargeV3).ModelPath;
            var tokenizer = WhisperPromptTokenizer.ForModel(modelPath);
                var included = new List<string>();
                // Starting from the base prompt's size means Tokens reports that size when no
                // entry fits.
                var currentTokens = tokenizer.CountTokens(RecognitionPrompt.Base(languageCode));

                foreach (var entry in entries)
                {
                    // The whole composed prompt is recounted for each candidate; for example, with
                    // "Kubernetes" included, the next candidate text is "Kubernetes; gRPC.".
                    var candidateTerms = included.Append(entry.PreferredText).ToArray();
                    var candidateText = string.Join("; ", candidateTerms) + ".";
                    var candidateTokens = tokenizer.CountTokens(
                        RecognitionPrompt.Compose(languageCode, candidateText));
                    // Keeps two tokens below capacity; the loop stops at the first entry that does
                    // not fit, so later entries are not tried even if shorter.
                    if (candidateTokens > tokenizer.ContextCapacity - 2)
                        break;
                    included.Add(entry.PreferredText);
                    currentTokens = candidateTokens;
                }

                // Text holds only the term list, without the base prompt around it.
                var text = included.Count == 0 ? string.Empty : string.Join("; ", included) + ".";
                return new CustomDictionaryPromptPreview(
                    text, included.Count, entries.Count, currentTokens, tokenizer.ContextCapacity, null);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // When the model file cannot be read, the preview is empty and carries an error
            // message, but TotalEntries is still reported.
            return new CustomDictionaryPromptPreview(
                string.Empty, 0, entries.Count, 0, 0, "Модель недоступна для подсчёта подсказки.");
        }
    }

    /// <summary>
    /// The given entries are validated first, so an invalid list throws instead of producing a
    /// preview.
    /// </summary>
    public static CustomDictionaryCorrectionResult PreviewCorrection(
        string text, IEnumerable<CustomDictionaryEntry> entries)
        => ApplyCorrections(text, NormalizeAndValidate(entries));

    public CustomDictionaryCorrectionResult CorrectRecognizedText(string text)
    {
        // Null, empty or whitespace text is returned unchanged with no corrections.
        if (string.IsNullOrWhiteSpace(text)) return new(text, []);
        return ApplyCorrections(text, GetEntries());
    }

    private static CustomDictionaryCorrectionResult ApplyCorrections(
        string text, IReadOnlyList<CustomDictionaryEntry> entries)
    {
        if (entries.Count == 0) return new(text, []);
        var replacementMap = BuildReplacementMap(entries);
        if (replacementMap.Count == 0) return new(text, []);

        // Longer keys come first in the alternation, so "visual studio code" is tried before
        // "visual studio".
        var orderedVariants = replacementMap.Keys
            .OrderByDescending(value => value.Length)
            .Select(BuildFlexibleTermPattern);
        // The lookarounds forbid a letter or digit on either side, so "net" does not match inside
        // "network"; a match that runs past 500 ms makes Replace throw RegexMatchTimeoutException.
        var regex = new Regex(
            @"(?<![\p{L}\p{N}])(?:" + string.Join('|', orderedVariants) + @")(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(500));
        var corrections = new List<CustomDictionaryCorrection>();
        var corrected = regex.Replace(text, match =>
        {
            var matchedText = match.Value;
            // Matched text may differ in case or spacing; "Visual  Studio" normalizes to the key
            // "visual studio".
            var key = NormalizeLookupKey(matchedText);
            // Text already spelled exactly as the preferred form is kept and not recorded, while a
            // difference in case alone is replaced and recorded.
            if (!replacementMap.TryGetValue(key, out var replacement)
                || string.Equals(matchedText, replacement, StringComparison.Ordinal))
            {
                return matchedText;
            }
            corrections.Add(new CustomDictionaryCorrection(matchedText, replacement));
            return replacement;
        });
        return new(corrected, corrections);
    }

    public bool IsKnownWord(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return false;
        // The curly apostrophe is mapped as in BuildKnownWords, so "don’t" and "don't" look up the
        // same key.
        var normalized = NormalizeLookupKey(word.Replace('’', '\''));
        lock (_syncRoot)
        {
            RefreshCacheIfNeeded();
            return _cachedKnownWords.Contains(normalized);
        }
    }

    private void RefreshCacheIfNeeded()
    {
        if (!File.Exists(FilePath))
        {
            if (_cachedFileLength == -1) return;
            _cachedEntries = [];
            _cachedKnownWords.Clear();
            _cachedWriteTimeUtc = DateTime.MinValue;
            _cachedFileLength = -1;
            return;
        }
        var fileInfo = new FileInfo(FilePath);
        // A change is detected only when the write time or length differs from the cached values.
        if (fileInfo.LastWriteTimeUtc == _cachedWriteTimeUtc
            && fileInfo.Length == _cachedFileLength)
        {
            return;
        }
        // A parse error propagates before any field is assigned, so the previous cache stays in
        // place.
        var entries = Parse(File.ReadAllLines(FilePath, DictionaryEncoding));
        _cachedEntries = entries;
        _cachedKnownWords = BuildKnownWords(entries);
        _cachedWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        _cachedFileLength = fileInfo.Length;
    }

    private void UpdateCache(IReadOnlyList<CustomDictionaryEntry> entries)
    {
        var fileInfo = new FileInfo(FilePath);
        _cachedEntries = entries;
        _cachedKnownWords = BuildKnownWords(entries);
        _cachedWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        _cachedFileLength = fileInfo.Length;
    }

    /// <summary>
    /// Reads the format "preferred = variant; variant"; blank lines and lines starting with # are
    /// skipped.
    /// </summary>
    private static IReadOnlyList<CustomDictionaryEntry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<CustomDictionaryEntry>();
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Only the first '=' splits the line, and a line without '=' becomes an entry without
            // variants.
            var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
            var preferredText = parts[0];
            var variants = parts.Length == 1
                ? Array.Empty<string>()
                : parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            entries.Add(new CustomDictionaryEntry(preferredText, variants));
        }
        // Файл может быть отредактирован вручную, поэтому загрузка проверяет тот же контракт,
        // что и интерфейс перед записью.
        return NormalizeAndValidate(entries);
    }

    private static IReadOnlyList<CustomDictionaryEntry> NormalizeAndValidate(
        IEnumerable<CustomDictionaryEntry> entries)
    {
        var normalizedEntries = new List<CustomDictionaryEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recognitionTerms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var preferredText = NormalizeTerm(entry.PreferredText);
            // Empty variants are dropped, as are variants equal to the preferred text ignoring
            // case; duplicates are compared case-insensitively and the first is kept.
            var variants = entry.RecognitionVariants
                .Select(NormalizeTerm)
                .Where(value => value.Length > 0)
                .Where(value => !string.Equals(value, preferredText, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A blank preferred text with no variants is a blank row and is skipped, but with
            // variants it is an error.
            if (preferredText.Length == 0)
            {
                if (variants.Length > 0)
                    throw new InvalidDataException("У строки с вариантами распознавания не заполнено точное написание.");
                continue;
            }
            ValidateTerm(preferredText, "Точное написание");
            // A saved line that starts with # is read back as a comment, so the entry would be lost.
            if (preferredText.StartsWith('#'))
                throw new InvalidDataException($"Точное написание «{preferredText}» начинается с символа комментария #.");
            foreach (var value in variants) ValidateTerm(value, "Вариант распознавания");
            // Duplicates are found after normalization and ignore case, so "gRPC" and "GRPC"
            // conflict.
            if (!seen.Add(preferredText))
                throw new InvalidDataException($"Запись «{preferredText}» указана несколько раз.");
            // Дубль варианта между разными записями делает файл неоднозначным,
            // поэтому такой файл отклоняется явным сообщением.
            RegisterRecognitionTerm(recognitionTerms, preferredText, preferredText);
            foreach (var variant in variants) RegisterRecognitionTerm(recognitionTerms, variant, preferredText);
            normalizedEntries.Add(new CustomDictionaryEntry(preferredText, variants));
        }
        return normalizedEntries;
    }


    /// <summary>
    /// Registering the same term again for the same preferred text is allowed; using one entry's
    /// preferred text as another entry's variant throws.
    /// </summary>
    private static void RegisterRecognitionTerm(
        IDictionary<string, string> recognitionTerms, string term, string preferredText)
    {
        if (recognitionTerms.TryGetValue(term, out var existingPreferred) &&
            !string.Equals(existingPreferred, preferredText, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Вариант «{term}» одновременно относится к «{existingPreferred}» и «{preferredText}».");
        }
        recognitionTerms[term] = preferredText;
    }

    private static void ValidateTerm(string term, string label)
    {
        // These characters would split or misread the line when the file is parsed again.
        if (term.Contains('=') || term.Contains(';') || term.Contains('\r') || term.Contains('\n'))
            throw new InvalidDataException($"{label} «{term}» содержит служебный символ = или ;.");
    }

    /// <summary>
    /// The output parses back unchanged: header lines start with #, the blank line is skipped, and
    /// the padding around "=" and ";" is trimmed.
    /// </summary>
    private static string BuildFileText(IEnumerable<CustomDictionaryEntry> entries)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Пользовательский словарь VoiceType");
        builder.AppendLine("# Формат: точное написание = варианты распознавания через ;");
        builder.AppendLine("# Порядок строк задаёт приоритет подсказок для модели.");
        builder.AppendLine();
        foreach (var entry in entries)
        {
            builder.Append(entry.PreferredText);
            if (entry.RecognitionVariants.Count > 0)
                builder.Append(" = ").Append(string.Join("; ", entry.RecognitionVariants));
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keys are normalized lower-case terms; because validation forbids a variant on two entries,
    /// entries never overwrite one another here.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildReplacementMap(
        IEnumerable<CustomDictionaryEntry> entries)
    {
        var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            replacements[NormalizeLookupKey(entry.PreferredText)] = entry.PreferredText;
            foreach (var variant in entry.RecognitionVariants)
                replacements[NormalizeLookupKey(variant)] = entry.PreferredText;
        }
        return replacements;
    }

    /// <summary>
    /// Splits only preferred texts into words joined by apostrophes or hyphens; "Jean-Luc's app"
    /// yields "jean-luc's" and "app".
    /// </summary>
    private static HashSet<string> BuildKnownWords(IEnumerable<CustomDictionaryEntry> entries)
    {
        return entries
            .SelectMany(entry => Regex.Matches(entry.PreferredText.Replace('’', '\''), @"[\p{L}\p{N}]+(?:['\-][\p{L}\p{N}]+)*")
                .Select(match => NormalizeLookupKey(match.Value)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns "visual studio" into escaped words joined by \s+, so any run of whitespace between the
    /// words matches.
    /// </summary>
    private static string BuildFlexibleTermPattern(string term)
    {
        var words = Regex.Split(term, @"\s+").Where(part => part.Length > 0).Select(Regex.Escape);
        return string.Join(@"\s+", words);
    }

    /// <summary>
    /// Null becomes empty, and every run of whitespace collapses to one space.
    /// </summary>
    private static string NormalizeTerm(string? value) =>
        Regex.Replace(value?.Trim() ?? string.Empty, @"\s+", " ");

    private static string NormalizeLookupKey(string value) =>
        NormalizeTerm(value).ToLowerInvariant();
}

/// <summary>
/// Tokens counts the whole composed prompt, and Capacity is zero when the model was unavailable.
/// </summary>
public sealed record CustomDictionaryPromptPreview(
    string Text,
    int IncludedEntries,
    int TotalEntries,
    int Tokens,
    int Capacity,
    string? Error);
