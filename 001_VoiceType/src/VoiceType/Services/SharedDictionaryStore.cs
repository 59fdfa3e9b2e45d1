/*
 * Keeps one shared Hunspell .dic/.aff pair per language (ru_RU or en_US) under a root directory
 * and replaces it through a journaled staging step. Load, NormalizeLayout and InstallPair hold an
 * exclusive lock file, then run NormalizeLayoutUnsafe. That step rolls back any leftover journal,
 * folds older revision directories into the flat files and sweeps orphan staging directories.
 * InstallFlatUnsafe first writes the new files and backups of the old ones into a hidden .update
 * directory. It then renames commit.json to a .pending journal and moves the files into place.
 * While a journal survives, RecoverPendingUnsafe restores the backed-up files. Handlers of the
 * static Changed event run after a successful install, once the lock is released.
 */
using System.IO;
using System.Text.Json;
using WeCantSpell.Hunspell;

namespace VoiceType.Services;

/// <summary>
/// Updates the application's only dictionary pair without changing private file names.
/// </summary>
/// <remarks>
/// On a normal local disk the files are replaced directly. If a future update is interrupted, the installed pair remains unchanged and another
/// update simply starts again. Both languages are recovered before use, so a crash while updating English cannot leave Russian unreadable.
/// </remarks>
public sealed class SharedDictionaryStore
{
    /// <summary>
    /// Serialized as the journal: the stage directory name and the known files that existed before
    /// the update, so recovery restores exactly those and deletes the rest.
    /// </summary>
    private sealed record PendingUpdate(string Directory, string[] PreviousFiles);
    /// <summary>
    /// The languages swept by NormalizeLayoutUnsafe; ValidateLanguage accepts the same two names.
    /// </summary>
    private static readonly string[] Languages = ["ru_RU", "en_US"];

    private readonly string _root;

    public SharedDictionaryStore(string root)
    {
        // Normalized to a full path with no trailing separator, so StagePath and ImportLegacy can
        // compare names textually; C:\Data\ becomes C:\Data.
        _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Gives a caller the path of the single shared dictionary file for a language.
    /// </summary>
    public string GetDictionaryPath(string language)
    {
        // Throws ArgumentException for anything other than ru_RU or en_US before building a path.
        ValidateLanguage(language);
        return Path.Combine(_root, $"{language}.dic");
    }

    /// <summary>Indicates whether stale files from an older
    /// layout must be moved into the fixed shared files before they are used.</summary>
    public bool NeedsLayoutMigration =>
        Languages.Any(language => File.Exists(Path.Combine(_root, $"{language}.current")) || File.Exists(JournalPath(language)));

    /// <summary>Indicates whether a directory contains dictionary files that may be migrated into the shared store.</summary>
    public static bool HasLegacyFiles(string directory) =>
        Languages.SelectMany(Names).Any(name => File.Exists(Path.Combine(directory, name)));

    /// <summary>
    /// Loads the current shared dictionary pair.
    /// </summary>
    public WordList? Load(string language)
    {
        ValidateLanguage(language);
        // The root must exist before AcquireLock can create its lock file inside it.
        Directory.CreateDirectory(_root);
        using var lockFile = AcquireLock();
        // Recovery runs before reading, so the pair read reflects either a finished update or a
        // rolled-back one.
        NormalizeLayoutUnsafe();
        string path = GetDictionaryPath(language);
        // Returns null unless both the .dic and the .aff beside it exist.
        return PairExists(path) ? WordList.CreateFromFiles(path) : null;
    }
    /// <summary>Moves old private directories, staged updates and revisions into the common directory.</summary>
    public void NormalizeLayout()
    {
        Directory.CreateDirectory(_root);
        using var lockFile = AcquireLock();
        NormalizeLayoutUnsafe();
    }

    /// <summary>
    /// Replaces the shared pair or leaves the old files untouched.
    /// </summary>
    public bool InstallPair(string language, IReadOnlyDictionary<string, byte[]> files)
    {
        ValidateLanguage(language);
        Directory.CreateDirectory(_root);
        bool changed;
        // The lock is released before callbacks run, because a handler calling Load in this
        // process would otherwise fail to open the lock file and wait.
        using (var lockFile = AcquireLock())
        {
            NormalizeLayoutUnsafe();
            changed = InstallFlatUnsafe(language, files);
        }
        if (changed)
        {
            // Each handler runs separately, so a throwing one is logged and the others still run;
            // the return value is unaffected.
            foreach (Delegate callback in Changed?.GetInvocationList() ?? [])
            {
                try
                {
                    ((Action)callback)();
                }
                catch (Exception exception)
                {
                    AppLogger.WriteRecognitionError(exception);
                }
            }
        }

        return changed;
    }

    private bool InstallFlatUnsafe(string language, IReadOnlyDictionary<string, byte[]> files)
    {
        // Only the language's four known names are allowed, compared case-sensitively, so
        // en_us.dic is refused.
        var allowed = Names(language).ToHashSet(StringComparer.Ordinal);
        // Both .dic and .aff are required, and each file must be 1 to 25,000,000 bytes long; an
        // empty README fails the whole set.
        if (!files.ContainsKey($"{language}.dic") || !files.ContainsKey($"{language}.aff") ||
            files.Any(file => !allowed.Contains(file.Key) || file.Value.Length is 0 or > 25_000_000))
        {
            throw new InvalidDataException("Не получена корректная полная пара файлов словаря.");
        }

        // An unchanged word list does not need a new generation.
        if (files.All(file => SameBytes(Path.Combine(_root, file.Key), file.Value)))
        {
            // No files move and Changed is not raised.
            return false;
        }

        // The N-format GUID suffix is what StagePath and the orphan sweep in NormalizeLayoutUnsafe
        // require.
        string directoryName = $".update-{language}-{Guid.NewGuid():N}";
        string stage = Path.Combine(_root, directoryName);
        string replacement = Path.Combine(stage, "new");
        string previous = Path.Combine(stage, "previous");
        Directory.CreateDirectory(replacement);
        Directory.CreateDirectory(previous);
        // Best-effort; Hide swallows IO and access errors.
        Hide(stage);
        string journal = JournalPath(language);
        try
        {
            foreach (var (name, content) in files)
            {
                WriteDurable(Path.Combine(replacement, name), content);
            }
            // Re-open the exact bytes that are about
            // to be installed, rather than trusting the
            // transfer itself.
            if (WordList.CreateFromFiles(Path.Combine(replacement, $"{language}.dic")).IsEmpty)
            {
                // A set that parses to no words is refused before anything in the root changes.
                throw new InvalidDataException("Загруженный словарь не содержит слов.");
            }

            // Only existing files are backed up; their names go into the journal so recovery knows
            // which to restore and which to delete.
            string[] oldFiles = Names(language).Where(name => File.Exists(Path.Combine(_root, name))).ToArray();
            foreach (string name in oldFiles)
            {
                WriteDurable(Path.Combine(previous, name), File.ReadAllBytes(Path.Combine(_root, name)));
            }

            // The commit is complete only after this file has
            // been moved into place; everything below is
            // replay-safe.
            string pendingPath = Path.Combine(stage, "commit.json");
            // Writing commit.json inside the stage and then renaming it makes the journal appear
            // either complete or not at all.
            WriteDurable(pendingPath, JsonSerializer.SerializeToUtf8Bytes(new PendingUpdate(directoryName, oldFiles)));
            // From here until the journal is deleted, a failure or restart makes
            // RecoverPendingUnsafe restore the backups.
            File.Move(pendingPath, journal);
            Hide(journal);
            foreach (string name in files.Keys)
            {
                File.Move(Path.Combine(replacement, name), Path.Combine(_root, name), overwrite: true);
            }

            // Removes known files that existed before but are absent from the new set, e.g. an old
            // README_en_US.txt when only .dic and .aff were sent.
            foreach (string name in oldFiles.Except(files.Keys))
            {
                File.Delete(Path.Combine(_root, name));
            }
            // Deleting the journal marks success; the finally block then sees no journal and
            // removes the stage.
            File.Delete(journal);
            return true;
        }
        catch
        {
            // A journal can also be left behind if the
            // process fails after the atomic
            // commit has been renamed.
            if (File.Exists(journal))
            {
                // Restores the previous files and deletes the journal; the original error is then
                // rethrown.
                RecoverPendingUnsafe(language);
            }
            throw;
        }
        finally
        {
            // The stage is kept while a journal exists, because recovery reads backups from its
            // previous folder.
            if (!File.Exists(journal))
            {
                CleanupStage(stage, language);
            }
        }
    }

    private void RecoverPendingUnsafe(string language)
    {
        string journal = JournalPath(language);
        // The normal case: no interrupted update.
        if (!File.Exists(journal)) return;
        var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(journal))
                      ?? throw new InvalidDataException("Не удалось прочитать состояние обновления словаря.");
        // StagePath throws if the journal names a directory with the wrong prefix, outside the
        // root, or that is a link.
        string stage = StagePath(pending.Directory, language);
        string previous = Path.Combine(stage, "previous");
        RejectLink(previous);
        var allowed = Names(language).ToHashSet(StringComparer.Ordinal);
        // The list must be non-null, hold only this language's known names and contain no
        // duplicates; a duplicate would otherwise break ToDictionary below.
        if (pending.PreviousFiles == null || pending.PreviousFiles.Any(name => !allowed.Contains(name)) ||
            pending.PreviousFiles.Distinct(StringComparer.Ordinal).Count() != pending.PreviousFiles.Length)
        {
            throw new InvalidDataException("Некорректное состояние обновления словаря.");
        }

        // Every listed backup must be readable; a missing one throws and leaves the journal for a
        // later attempt.
        var old = pending.PreviousFiles.ToDictionary(name => name, name => File.ReadAllBytes(Path.Combine(previous, name)));
        // Known names with a backup are rewritten only if their bytes differ; those without one
        // are deleted, undoing files the update added.
        foreach (string name in Names(language))
        {
            string target = Path.Combine(_root, name);
            if (old.TryGetValue(name, out byte[]? backup))
            {
                if (!SameBytes(target, backup))
                    WriteDurable(target, backup);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }

        }

        // The journal goes only after the root matches the backup, so an interrupted recovery
        // simply repeats.
        File.Delete(journal);
        CleanupStage(stage, language);
    }

    private void NormalizeLayoutUnsafe()
    {
        // Finish an old commit even if that language is no longer referenced, so no incomplete update remains beside the shared
        // pair.
        foreach (string language in Languages)
        {
            RecoverPendingUnsafe(language);
            // An older layout pointed at a revision directory through a .current file holding an
            // N-format GUID.
            string currentMarker = Path.Combine(_root, $"{language}.current");
            if (!File.Exists(currentMarker)) continue;
            string revision = File.ReadAllText(currentMarker).Trim();
            // Accepting only a GUID keeps the revision path a plain child of the root.
            if (!Guid.TryParseExact(revision, "N", out _))
                throw new InvalidDataException("Некорректный указатель старой версии словаря.");
            string legacyDirectory = Path.Combine(_root, $"{language}-{revision}");
            RejectLink(legacyDirectory);
            // A complete legacy pair goes through the normal journaled install; an identical pair
            // makes it return false with nothing moved.
            if (PairExists(Path.Combine(legacyDirectory, $"{language}.dic")))
            {
                var legacyFiles = ReadKnownFiles(legacyDirectory, language);
                InstallFlatUnsafe(language, legacyFiles);
            }
            else if (!PairExists(GetDictionaryPath(language)))
            {
                // With no legacy pair, the flat pair must already exist; otherwise migration stops
                // and the marker stays.
                throw new InvalidDataException("Не найдена рабочая пара файлов словаря.");
            }
            // The marker is deleted only after the shared pair loads with words.
            if (WordList.CreateFromFiles(GetDictionaryPath(language)).IsEmpty)
                throw new InvalidDataException("Общий словарь не содержит слов.");
            // Only known names are deleted; any other content keeps the legacy directory.
            foreach (string name in Names(language))
                DeleteKnownFile(Path.Combine(legacyDirectory, name));
            if (Directory.Exists(legacyDirectory) && !Directory.EnumerateFileSystemEntries(legacyDirectory).Any())
                Directory.Delete(legacyDirectory);
            File.Delete(currentMarker);
        }
        foreach (string language in Languages)
        {
            foreach (string stage in Directory.EnumerateDirectories(_root, $".update-{language}-*"))
            {
                // This only removes an orphan staging directory and its known, hidden payload. If the process stops now, another process still
                // starts from the unchanged installed pair.
                if (Guid.TryParseExact(Path.GetFileName(stage)[$".update-{language}-".Length..], "N", out _) &&
                    (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0)
                    CleanupStage(stage, language);
            }
        }


    }

    public void ImportLegacy(string directory, bool removeImportedFiles)
    {
        // A case-insensitive match against the root skips importing the store into itself.
        if (!Directory.Exists(directory) || Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(_root, StringComparison.OrdinalIgnoreCase)) return;
        // Each helper below takes and releases the lock on its own.
        NormalizeLayout();
        foreach (string language in Languages)
        {
            if (!Names(language).Any(name => File.Exists(Path.Combine(directory, name)))) continue;
            var installed = Load(language);
            // A populated shared pair is kept; legacy files are installed only when it is missing
            // or has no entries.
            if (installed == null || !installed.HasEntries)
            {
                // An incomplete legacy copy throws and stays on disk.
                if (!PairExists(Path.Combine(directory, $"{language}.dic")))
                    throw new InvalidDataException("Старая копия словаря неполна; она сохранена для восстановления.");
                InstallPair(language, ReadKnownFiles(directory, language));
            }
            if (removeImportedFiles)
            {
                // Reloads to confirm the shared pair has entries before deleting the legacy copy,
                // whether or not this call installed it.
                installed = Load(language);
                if (installed != null && installed.HasEntries)
                {
                    foreach (string name in Names(language))
                        DeleteKnownFile(Path.Combine(directory, name));
                }
            }
        }
    }

    /// <summary>
    /// Same as NormalizeLayout.
    /// </summary>
    public void RemoveObsoleteBaselineFiles() => NormalizeLayout();
    /// <summary>
    /// Static, so handlers hear about installs made through any store instance in the process.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Includes only known names that exist; InstallFlatUnsafe still requires the .dic and .aff.
    /// </summary>
    private static Dictionary<string, byte[]> ReadKnownFiles(string directory, string language) =>
        Names(language).Where(name => File.Exists(Path.Combine(directory, name)))
            .ToDictionary(name => name, name => File.ReadAllBytes(Path.Combine(directory, name)));

    /// <summary>
    /// The four names a language owns, e.g. ru_RU.dic, ru_RU.aff, README_ru_RU.txt and
    /// LICENSE_ru_RU.txt.
    /// </summary>
    private static IEnumerable<string> Names(string language) =>
    [
        $"{language}.dic",
        $"{language}.aff",
        $"README_{language}.txt",
        $"LICENSE_{language}.txt",
    ];
    /// <summary>
    /// The .aff path comes from swapping the extension of the .dic path.
    /// </summary>
    private static bool PairExists(string path) =>
        File.Exists(path) && File.Exists(Path.ChangeExtension(path, ".aff"));
    /// <summary>
    /// Lengths are compared first, so a file of a different size is never read.
    /// </summary>
    private static bool SameBytes(string path, byte[] data) =>
        File.Exists(path) && new FileInfo(path).Length == data.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(data);
    private static void ValidateLanguage(string language)
    {
        if (language is not "ru_RU" and not "en_US") throw new ArgumentException("Unsupported dictionary language.");
    }
    /// <summary>
    /// A hidden journal in the root; while it exists the update is rolled back on the next
    /// normalization.
    /// </summary>
    private string JournalPath(string language) => Path.Combine(_root, $".pending-{language}.json");

    private string StagePath(string name, string language)
    {
        string prefix = $".update-{language}-";
        if (!name.StartsWith(prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(name[prefix.Length..], "N", out _))
            throw new InvalidDataException("Некорректный путь временного словаря.");
        string path = Path.GetFullPath(Path.Combine(_root, name));
        // The parent of the full path must equal the root, so the name cannot lead into a
        // subfolder or elsewhere.
        if (!Path.GetDirectoryName(path)!.Equals(_root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Временный словарь находится вне хранилища.");
        RejectLink(path);
        return path;
    }

    private static void RejectLink(string path)
    {
        // A directory that is a reparse point, such as a symbolic link or junction, throws instead
        // of being read or emptied.
        if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Служебный каталог словаря не должен быть ссылкой.");
    }
    private void CleanupStage(string stage, string language)
    {
        // Re-validates the path so cleanup only touches a .update directory directly under the
        // root.
        stage = StagePath(Path.GetFileName(stage), language);
        if (!Directory.Exists(stage)) return;
        DeleteKnownFile(Path.Combine(stage, "commit.json"));
        // Only known names are deleted; a folder or the stage is removed only once empty, so
        // unknown files keep them.
        foreach (string name in new[] { "new", "previous" })
        {
            string directory = Path.Combine(stage, name);
            RejectLink(directory);
            foreach (string file in Names(language))
                DeleteKnownFile(Path.Combine(directory, file));
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        if (!Directory.EnumerateFileSystemEntries(stage).Any()) Directory.Delete(stage);
    }
    private static void WriteDurable(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // Flush(true) asks the operating system to write the bytes through to disk before
        // returning.
        stream.Flush(true);
    }
    private static void DeleteKnownFile(string path)
    {
        if (!File.Exists(path)) return;
        FileAttributes attributes = File.GetAttributes(path);
        // Clears ReadOnly first, because File.Delete refuses read-only files on Windows.
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }
    private static void Hide(string path)
    {
        // Best-effort: IO and access errors are ignored.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private FileStream AcquireLock()
    {
        // The lock file is intentionally hidden rather than deleted on dispose. Every process opens the same path exclusively, keeping
        // the operating system's share-mode lock attached to the path while the store is changed. A frozen process releases
        // the lock when it terminates.
        string lockPath = Path.Combine(_root, ".store.lock");
        var timeout = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // An existing lock file is opened without write access; only a missing one is
                // created and then hidden.
                if (File.Exists(lockPath))
                    return new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.None);
                var create = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); Hide(lockPath);
                return create;
            }
            catch (IOException) when (timeout.Elapsed < TimeSpan.FromSeconds(5))
            {
                // Another holder makes the open throw IOException; it retries every 25 ms, and
                // after five seconds the exception propagates.
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Process-wide instance rooted at AppPaths.SharedDictionariesDirectory.
    /// </summary>
    public static SharedDictionaryStore Default { get; } = new(AppPaths.SharedDictionariesDirectory);
}
