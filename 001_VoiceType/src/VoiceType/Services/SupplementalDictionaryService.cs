/*
 * Loads two optional Russian word lists (slang and profanity) from a shared folder, copying
 * bundled files there on first use and migrating older files that keep attribution comments
 * inline. GetStatus parses a list into a normalized frozen set under a lock. It caches each kind
 * by a timestamp-and-length identity and keeps the last good words when a later read fails. Files
 * with the legacy marker go to the migration class, which moves article links and header comments
 * into a shared attribution file and rewrites the list behind a short notice. Each rewrite goes
 * through a temp file and is published only if the target's identity still matches what was read,
 * so a concurrent change makes the step give up instead of overwriting.
 */
using System.Collections.Frozen;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using VoiceType.Models;
namespace VoiceType.Services;

internal static partial class SupplementalDictionaryMigration
{
    /// <summary>
    /// Attribution lines collect in this file next to the dictionaries; installation and migration
    /// both merge into it rather than replacing it.
    /// </summary>
    internal const string SourcesFileName = "Wiktionary-Sources.txt";
    /// <summary>
    /// A dictionary containing this exact line is in the older layout with inline links; its
    /// presence is what triggers compaction.
    /// </summary>
    internal const string LegacyMarker = "# Each source link below identifies the article and its contributors (History tab).";
    /// <summary>
    /// Written as the first line of every compacted dictionary in place of the header lines that
    /// were moved out.
    /// </summary>
    internal const string Notice = "# Sources and attribution: Wiktionary-Sources.txt (same folder).";
    /// <summary>
    /// Writes emit a UTF-8 byte order mark, and reads throw DecoderFallbackException on invalid
    /// bytes, which callers catch.
    /// </summary>
    private static readonly Encoding Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
    [GeneratedRegex("^# https://ru\\.wiktionary\\.org/w/index\\.php\\?curid=\\d+$", RegexOptions.CultureInvariant)] private static partial Regex ArticleLinkRegex();
    /// <summary>
    /// Header comments with these prefixes are removed from a dictionary during compaction; other
    /// comment lines are copied to the sources file and also kept.
    /// </summary>
    [GeneratedRegex("^# (Each source link|Sources and attribution:|Source and authors:|Category:|Adapted by|Slang excludes|Snapshot UTC:)", RegexOptions.CultureInvariant)]
    private static partial Regex MovedMetadataRegex();

    internal static string Identity(string path) => DataFileIdentity.Get(path);

    /// <summary>
    /// Appends each non-empty bundled line that the shared file lacks, in bundled order, so a
    /// second run adds nothing: shared "a\r\nb\r\n" plus bundled "b", "c" becomes
    /// "a\r\nb\r\nc\r\n". Identity is taken before reading, so a concurrent change makes the write
    /// refuse, which is raised as an IOException.
    /// </summary>
    internal static void MergeBundledAttribution(string directory, string bundledSourcesPath)
    {
        var sourcesPath = Path.Combine(directory, SourcesFileName);
        var expected = Identity(sourcesPath);
        var current = ReadSources(sourcesPath);
        // Splitting on both characters with empty entries removed gives the same set for CRLF and
        // LF files.
        var existing = current.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        using var stream = File.OpenRead(bundledSourcesPath);
        using var reader = new StreamReader(stream, Encoding);
        var added = new List<string>();
        while (reader.ReadLine() is { } line)
            if (line.Length > 0 && existing.Add(line))
                added.Add(line);
        if (added.Count > 0 && !WriteAtomic(sourcesPath, current.TrimEnd('\r', '\n') + "\r\n" + string.Join("\r\n", added) + "\r\n", expected))
            throw new IOException("Source attribution changed during installation; retry required.");
    }

    /// <summary>
    /// Returns true only when the dictionary was rewritten. False covers several cases: the legacy
    /// layout is absent, another process holds the lock, the file changed since its identity was
    /// taken, or an I/O or decoding error was logged.
    /// </summary>
    internal static bool TryCompact(string path, IReadOnlyList<string> originalLines, string identity)
    {
        if (!originalLines.Contains(LegacyMarker, StringComparer.Ordinal)
            || !originalLines.Any(line => ArticleLinkRegex().IsMatch(line)))
            return false;
        try
        {
            // A session-local named mutex serialises compaction across processes; WaitOne(0) does
            // not wait, so a busy lock just skips compaction for this call.
            using var lockHandle = new Mutex(false, @"Local\VoiceType.WiktionaryCompaction");
            bool acquired;
            try { acquired = lockHandle.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                return false;
            try
            {
                // This recheck after taking the lock stops a stale line list from overwriting a
                // file that was edited or already compacted.
                if (Identity(path) != identity)
                    return false;
                var sourcesPath = Path.Combine(Path.GetDirectoryName(path)!, SourcesFileName);
                var sourcesIdentity = Identity(sourcesPath);
                var existing = ReadSources(sourcesPath);
                var registry = existing.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
                var added = new List<string>();
                var keptLines = new List<string> { Notice };
                foreach (var line in originalLines)
                {
                    if (ArticleLinkRegex().IsMatch(line))
                    {
                        // Drops the leading "# " before registering; link lines themselves are
                        // never kept in the dictionary.
                        var id = line[2..];
                        if (registry.Add(id))
                            added.Add(id);
                    }
                    else
                    {
                        // Any comment line not yet registered is copied to the sources file; the
                        // set skips ones already there.
                        if (line.StartsWith('#') && registry.Add(line))
                            added.Add(line);
                        if (!MovedMetadataRegex().IsMatch(line))
                            keptLines.Add(line);
                    }
                }
                // Sources are written before the dictionary, so if this fails the links are still
                // in the dictionary and nothing is lost.
                if (added.Count > 0 && !WriteAtomic(sourcesPath, existing.TrimEnd('\r', '\n') + "\r\n" + string.Join("\r\n", added) + "\r\n", sourcesIdentity))
                    return false;
                // Rewrites with CRLF endings and a trailing newline, refused if the dictionary
                // changed since the identity was captured.
                return WriteAtomic(path, string.Join("\r\n", keptLines) + "\r\n", identity);
            }
            finally { lockHandle.ReleaseMutex(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            AppLogger.WriteRecognitionError(ex);
            return false;
        }
    }

    /// <summary>
    /// Skips each list that is absent, lacks the marker in its first 16 lines, or exceeds the size
    /// limit; an error on one file is logged and does not stop the other.
    /// </summary>
    internal static void CompactExisting(string directory)
    {
        foreach (var name in new[] { "RussianSlang.txt", "RussianProfanity.txt" })
        {
            var path = Path.Combine(directory, name);
            try
            {
                if (!File.Exists(path) || !File.ReadLines(path, Encoding).Take(16).Contains(LegacyMarker, StringComparer.Ordinal))
                    continue;
                // Identity is taken before the full read, so TryCompact rejects the rewrite if the
                // file changes in between.
                var identity = Identity(path);
                if (new FileInfo(path).Length > SupplementalDictionaryService.MaximumFileBytes)
                    continue;
                TryCompact(path, File.ReadAllLines(path, Encoding), identity);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                AppLogger.WriteRecognitionError(ex);
            }
        }
    }

    /// <summary>
    /// Caps the attribution file at 16 MiB; on a missing file the Length call throws
    /// FileNotFoundException, an IOException.
    /// </summary>
    private static string ReadSources(string path)
    {
        if (new FileInfo(path).Length > 16_777_216)
            throw new IOException("Source attribution file is too large.");
        return File.ReadAllText(path, Encoding);
    }
    /// <summary>
    /// Writes a uniquely named sibling temp file, then replaces the target only if its identity
    /// still equals expectedIdentity, otherwise returning false. The finally removes the temp
    /// whenever it was not moved, including on exceptions.
    /// </summary>
    private static bool WriteAtomic(string path, string text, string expectedIdentity)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text, Encoding);
            if (Identity(path) != expectedIdentity)
                return false;
            File.Move(temp, path, overwrite: true);
            return true;
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}

/// <summary>
/// After a failed reload, Words still holds the last good set while Error reports the problem.
/// </summary>
public sealed record SupplementalDictionaryStatus(
    string FilePath,
    IReadOnlySet<string> Words,
    SupplementalDictionaryError Error);

public sealed record SupplementalDictionarySnapshot(
    IReadOnlySet<string> Slang,
    IReadOnlySet<string> Profanity)
{
    /// <summary>
    /// The query is normalized the same way as stored entries, so "Ёж" matches a stored "еж".
    /// </summary>
    public bool IsKnownWord(string word)
    {
        var normalized = SupplementalDictionaryService.Normalize(word);
        return Slang.Contains(normalized) || Profanity.Contains(normalized);
    }
}

public sealed partial class SupplementalDictionaryService
{
    /// <summary>
    /// 2 MiB limit shared by loading, download validation and legacy compaction.
    /// </summary>
    internal const long MaximumFileBytes = 2_097_152;
    /// <summary>
    /// Shared frozen empty set returned for missing, disabled or never-loaded lists.
    /// </summary>
    private static readonly IReadOnlySet<string> Empty = Array.Empty<string>().ToFrozenSet();

    private sealed record CachedPack(string Identity, SupplementalDictionaryStatus Status);

    private readonly Func<AppSettings> _settings;
    private readonly string _directory;
    /// <summary>
    /// Set before the attempt under _syncRoot, so installation runs once per instance even if it
    /// fails.
    /// </summary>
    private bool _installationAttempted;

    /// <summary>
    /// Count only real file parses; cache hits leave them unchanged.
    /// </summary>
    internal int DictionaryContentReads { get; private set; }
    internal long DictionaryContentBytes { get; private set; }
    private readonly object _syncRoot = new();
    /// <summary>
    /// Per-kind last result with the identity it was built from; failures are stored too, so their
    /// fallback words carry forward.
    /// </summary>
    private readonly Dictionary<SupplementalDictionaryKind, CachedPack> _cache = new();

    public SupplementalDictionaryService(Func<AppSettings> settings, string? directory = null)
    {
        _settings = settings;
        _directory = directory ?? Path.Combine(AppPaths.SharedDictionariesDirectory, "Wiktionary");
    }

    public string GetFilePath(SupplementalDictionaryKind kind)
        => Path.Combine(_directory, FileName(kind));

    private static string FileName(SupplementalDictionaryKind kind) => kind switch
    {
        SupplementalDictionaryKind.Slang => "RussianSlang.txt",
        SupplementalDictionaryKind.Profanity => "RussianProfanity.txt",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Copies bundled files only where the shared copy is missing, so existing files are never
    /// replaced. Bundled attribution lines are merged first when a dictionary is missing or
    /// compaction is requested.
    /// </summary>
    public static void InstallBundledFiles(string? directory = null, bool compactLegacy = false, string? sourceDirectory = null)
    {
        directory ??= Path.Combine(AppPaths.SharedDictionariesDirectory, "Wiktionary");
        Directory.CreateDirectory(directory);
        sourceDirectory ??= Path.Combine(AppPaths.BundledDictionariesDirectory, "Wiktionary");
        var bundledSources = Path.Combine(sourceDirectory, SupplementalDictionaryMigration.SourcesFileName);
        var sharedSources = Path.Combine(directory, SupplementalDictionaryMigration.SourcesFileName);
        // Merges only when both attribution files exist; a missing shared file is copied whole by
        // the loop below instead.
        if (File.Exists(bundledSources) && File.Exists(sharedSources)
            && (compactLegacy || Enum.GetValues<SupplementalDictionaryKind>().Any(kind => !File.Exists(Path.Combine(directory, FileName(kind))))))
            SupplementalDictionaryMigration.MergeBundledAttribution(directory, bundledSources);
        foreach (var name in new[] { SupplementalDictionaryMigration.SourcesFileName }
                     .Concat(Enum.GetValues<SupplementalDictionaryKind>().Select(FileName)))
        {
            var destination = Path.Combine(directory, name);
            if (File.Exists(destination))
                continue;
            var source = Path.Combine(sourceDirectory, name);
            if (!File.Exists(source))
                continue;
            // Copy to a same-volume temporary file and publish with a no-clobber move so existing user data is never degraded.
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var input = File.OpenRead(source))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                // If another process publishes the same file first, the move throws IOException
                // while the destination exists, and that case is accepted.
                try { File.Move(temp, destination, overwrite: false); }
                catch (IOException) when (File.Exists(destination)) { }
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }
        if (compactLegacy)
            SupplementalDictionaryMigration.CompactExisting(directory);
    }

    /// <summary>
    /// Disabled lists yield the empty set without touching the disk; settings are read on every
    /// call.
    /// </summary>
    public SupplementalDictionarySnapshot GetSnapshot()
    {
        var settings = _settings();
        return new(
            settings.RussianSlangEnabled ? GetStatus(SupplementalDictionaryKind.Slang).Words : Empty,
            settings.RussianProfanityEnabled ? GetStatus(SupplementalDictionaryKind.Profanity).Words : Empty);
    }

    public SupplementalDictionaryStatus GetStatus(SupplementalDictionaryKind kind)
    {
        lock (_syncRoot)
        {
            // The first call installs bundled files, and a failure is logged so loading goes on
            // with whatever files exist.
            if (!_installationAttempted) { _installationAttempted = true; try { InstallBundledFiles(_directory); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException) { AppLogger.WriteRecognitionError(ex); } }
        var path = GetFilePath(kind);
        _cache.TryGetValue(kind, out var previous);
        // These defaults apply to failures before the file is opened, such as in FileInfo.
        var identity = "unreadable";
        var error = SupplementalDictionaryError.Unreadable;
        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                var missingResult = new SupplementalDictionaryStatus(path, Empty, SupplementalDictionaryError.Missing);
                _cache[kind] = new("missing", missingResult);
                return missingResult;
            }
            // Ticks 100 and length 20 give "100:20"; a write that changes either value forces a
            // reparse.
            identity = fileInfo.LastWriteTimeUtc.Ticks + ":" + fileInfo.Length;
            // Invalid results are reused until the file changes, but Unreadable ones are retried
            // on every call.
            if (previous?.Identity == identity && previous.Status.Error != SupplementalDictionaryError.Unreadable)
                return previous.Status;
            // From here a failure counts as bad content unless the catch reclassifies it.
            error = SupplementalDictionaryError.Invalid;
            if (fileInfo.Length > MaximumFileBytes)
                throw new InvalidDataException("Lexicon is too large.");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            DictionaryContentReads++;
            using var reader = new StreamReader(
                stream,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: true);
            var words = new HashSet<string>(StringComparer.Ordinal);
            var wikiLines = new List<string>();
            var sawLegacyMarker = false;
            var lineCount = 0;
            while (reader.ReadLine() is { } line)
            {
                if (++lineCount > 100_000) throw new InvalidDataException("Too many lexicon lines.");
                var trimmed = line.Trim();
                sawLegacyMarker |= line == SupplementalDictionaryMigration.LegacyMarker;
                // wikiLines keeps the file only while it fits the legacy layout. Before the marker
                // only blank and comment lines may appear; after it every line is kept. A word
                // line before the marker discards the list for good.
                if (wikiLines is not null)
                {
                    if (sawLegacyMarker || trimmed.Length == 0 || trimmed.StartsWith('#')) wikiLines.Add(line);
                    else wikiLines = null!;
                }
                if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
                trimmed = trimmed.Normalize(NormalizationForm.FormC);
                // One bad line rejects the whole file rather than being skipped.
                if (trimmed.Length > 80 || !RussianWordRegex().IsMatch(trimmed))
                    throw new InvalidDataException("Expected one Russian word per line.");
                words.Add(Normalize(trimmed));
            }
            // Read before disposal; adds the stream's final position to the byte total.
            DictionaryContentBytes += stream.Position;
            // Closes the handle before TryCompact replaces this file, so this process's own open
            // handle does not block the move.
            reader.Dispose();
            if (sawLegacyMarker && wikiLines is not null && SupplementalDictionaryMigration.TryCompact(path, wikiLines, identity))
                identity = SupplementalDictionaryMigration.Identity(path);
            var parsed = new SupplementalDictionaryStatus(path, words.ToFrozenSet(StringComparer.Ordinal), SupplementalDictionaryError.None);
            _cache[kind] = new(identity, parsed);
            return parsed;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // DecoderFallbackException derives from ArgumentException, so bad encoding stays
            // Invalid like bad content; other I/O, access and argument errors become Unreadable.
            if (ex is not InvalidDataException and not DecoderFallbackException)
                error = SupplementalDictionaryError.Unreadable;
            // A failed reload keeps the previous words rather than emptying the list.
            var fallback = new SupplementalDictionaryStatus(path, previous?.Status.Words ?? Empty, error);
            _cache[kind] = new(identity, fallback);
            return fallback;
        }
        }
    }

    /// <summary>
    /// Applies NFC, then invariant lower case, then folds ё to е: "Ёжик" becomes "ёжик", then
    /// "ежик".
    /// </summary>
    internal static string Normalize(string word)
        => word.Normalize(NormalizationForm.FormC).ToLowerInvariant().Replace('ё', 'е');

    /// <summary>
    /// Applies the same size, line-count and word rules as loading, and also rejects a file with no
    /// words.
    /// </summary>
    internal static void ValidateDownloadedWords(string path)
    {
        if (new FileInfo(path).Length > MaximumFileBytes) throw new InvalidDataException("Lexicon is too large.");
        var count = 0; var words = 0;
        foreach (var rawLine in File.ReadLines(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)))
        {
            if (++count > 100_000) throw new InvalidDataException("Too many lexicon lines.");
            // Unlike loading, NFC is applied before the blank and comment test.
            var trimmed = rawLine.Trim().Normalize(NormalizationForm.FormC);
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            if (trimmed.Length > 80 || !RussianWordRegex().IsMatch(trimmed))
                throw new InvalidDataException("Invalid downloaded lexicon word.");
            words++;
        }
        if (words == 0) throw new InvalidDataException("Downloaded lexicon is empty.");
    }

    /// <summary>
    /// Requires one or more Cyrillic letters, with single hyphens allowed between groups: "кто-то"
    /// passes, but "-то" and "кто--то" fail.
    /// </summary>
    [GeneratedRegex(@"^[А-Яа-яЁё]+(?:-[А-Яа-яЁё]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex RussianWordRegex();
}
