/*
 * Checks a remote 7z Data package against the installed files and stages only the entries that
 * need replacing. CheckAsync reads the archive over HTTP and validates its manifest and entry
 * metadata, including against a signed catalog when one is supplied. It then compares each entry's
 * CRC with the installed file, using a persisted identity/CRC cache, and returns a plan of
 * selected entries plus user messages. PrepareAsync takes that plan and reopens the archive,
 * refusing to continue if the archive's identity has changed. It then extracts each selected entry
 * into a new staging directory, verifying size, CRC and, when signed, the SHA-256 digest. The
 * cache file in the updates directory persists between runs, and PrepareAsync depends on a plan
 * produced by CheckAsync.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SharpCompress.Archives.SevenZip;
using VoiceType.Models;

namespace VoiceType.Services;

internal sealed class DataPackageUpdateService
{
    internal static readonly Uri PackageUri = new("https://downloads.example/pub/VoiceType/VoiceType-Data.7z.001");
    private readonly HttpClient _client;
    private readonly Uri _uri;
    private readonly DataPackagePaths _paths;
    private readonly string _updates;
    /// <summary>
    /// Optional override for the CUDA check; when it is null, CheckAsync falls back to
    /// CudaRuntimeSelector.HasInstalledToolkitAtLeast on the application root.
    /// </summary>
    private readonly Func<Version, bool> _installedCudaSatisfies;
    private readonly SignedUpdateCatalog _signedCatalog;
    /// <summary>
    /// When true, entries that the catalog does not list as required are skipped unless that
    /// component was installed before.
    /// </summary>
    private readonly bool _optionalDownloads;
    /// <summary>
    /// Null when no signed catalog was given, and every signed check tests for that null; otherwise
    /// holds the catalog files keyed by exact path, without VoiceType.exe.
    /// </summary>
    private readonly Dictionary<string, SignedUpdateFile> _signedFiles;

    /// <summary>
    /// Every argument after the client is optional, and missing paths, URI and updates directory
    /// fall back to the process-wide defaults.
    /// </summary>
    public DataPackageUpdateService(
        HttpClient client,
        Uri? packageUri = null,
        DataPackagePaths? paths = null,
        string? updatesDirectory = null,
        Func<Version, bool>? installedCudaSatisfies = null,
        SignedUpdateCatalog? signedCatalog = null)
    {
        _client = client;
        _installedCudaSatisfies = installedCudaSatisfies!;
        _signedCatalog = signedCatalog!;
        _uri = packageUri ?? PackageUri;
        _paths = paths ?? DataPackagePaths.Current;
        _updates = updatesDirectory ?? AppPaths.UpdatesDirectory;
        // Example: a catalog version of "4.1.100" gives false, while "4.1.101" or "4.2" gives
        // true; a null catalog or an unparsable version also gives false.
        _optionalDownloads = Version.TryParse(_signedCatalog?.Version, out Version? signedVersion)
                             && signedVersion >= new Version(4, 1, 101);
        // ToDictionary throws if the catalog lists the same key twice, so a duplicated catalog
        // entry fails construction.
        _signedFiles = _signedCatalog?.Files
            .Where(file => file.Key != "VoiceType.exe")
            .ToDictionary(file => file.Key, file => file, StringComparer.Ordinal)!;
    }

    /// <summary>
    /// A missing state file, one of 1,000,000 bytes or more, a null JSON result or any read or
    /// parse exception all give an empty cache, so a bad state file only forces CRCs to be
    /// recomputed.
    /// </summary>
    private Dictionary<string, CachedFile> LoadCache()
    {
        try
        {
            string path = Path.Combine(_updates, "data-package-state.json");
            if (!File.Exists(path) || new FileInfo(path).Length >= 1_000_000)
            {
                return [];
            }

            return JsonSerializer.Deserialize<Dictionary<string, CachedFile>>(File.ReadAllText(path)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Runs on the thread pool and writes only the cache file; installed files are read, never
    /// changed.
    /// </summary>
    internal Task<DataPackageUpdatePlan> CheckAsync(IProgress<string>? progress, CancellationToken token)
    {
        return Task.Run(() =>
        {
            Dictionary<string, CachedFile> cache = LoadCache();
            var messages = new List<string>();
            var selected = new List<DataPackageEntry>();
            using RemoteArchiveStream remote = RemoteArchiveStream.Open(_client, _uri, token);
            using var archive = SevenZipArchive.OpenArchive(remote);
            // In a solid archive, entries share compressed blocks, so one entry cannot be read
            // without decoding earlier ones; selective updates need independent entries.
            if (archive.IsSolid)
            {
                throw new InvalidDataException("Solid Data packages are not supported for selective updates.");
            }

            // Case-insensitive, so two entries whose paths differ only by case count as duplicates
            // and fail the metadata check below.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = archive.Entries.Where(entry => !entry.IsDirectory).ToArray();
            int expectedFiles = entries.Length;
            if (expectedFiles is <= 0 or > 256)
            {
                throw new InvalidDataException("Invalid Data entry count.");
            }

            using JsonDocument manifest = ReadPackageManifest(archive);
            // A package older than the installed one in any component yields an empty plan
            // carrying only the downgrade message.
            string? downgrade = GetDowngradeMessage(manifest.RootElement);
            if (downgrade is not null)
            {
                return new DataPackageUpdatePlan(remote.Identity, [], [downgrade], false, false, 0L);
            }

            JsonElement cuda = manifest.RootElement.GetProperty("cuda").GetProperty("toolkit");
            var cudaVersion = Version.Parse(cuda.GetString()!);
            // CUDA runtime files are skipped only when an installed toolkit meets the manifest
            // version and the bundled cudart64_13.dll was not recorded as installed; once that
            // runtime was installed, it keeps receiving updates.
            bool cudaAlreadySatisfied = ((_installedCudaSatisfies ??
                (version => CudaRuntimeSelector.HasInstalledToolkitAtLeast(_paths.ApplicationRoot, version)))(cudaVersion) &&
                                         !_paths.WasOptionalComponentInstalled("runtimes/cuda/cudart64_13.dll", true));

            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                string key = DataPackagePaths.Normalize(entry.Key ?? "");
                // Each entry must have a unique key, a size from 1 to 8,000,000,000 bytes and no
                // encryption.
                if (!keys.Add(key) ||
                    entry.Size is < 1 or > 8_000_000_000L ||
                    entry.IsEncrypted)
                {
                    throw new InvalidDataException("Invalid Data entry metadata.");
                }
                // This runs before the skip rules, so entries that will be skipped are still
                // checked against the catalog for presence and size.
                if (_signedFiles is not null && (!_signedFiles.TryGetValue(key, out SignedUpdateFile? signedFile) ||
                                                signedFile.Size != entry.Size))
                {
                    throw new InvalidDataException("Data archive does not match the signed release: " + key);
                }

                if (cudaAlreadySatisfied && key.StartsWith("runtimes/cuda/", StringComparison.Ordinal))
                {
                    continue;
                }

                // The `!= true` comparison treats a null RequiredFiles list the same as a key that
                // is not required.
                if (_optionalDownloads &&
                    _signedCatalog?.RequiredFiles?.Contains(key, StringComparer.Ordinal) != true &&
                    !_paths.WasOptionalComponentInstalled(key, true))
                {
                    continue;
                }

                string destination = _signedFiles is null ? _paths.Resolve(key, false) : _paths.ResolveSigned(key);
                progress?.Report(Text("Проверяем данные: " + Path.GetFileName(key), "Checking data: " + Path.GetFileName(key)));
                // The identity snapshot is taken before hashing; the value "missing" means no file
                // exists, which leaves existingCrc null.
                string originalIdentity = DataFileIdentity.Get(destination);
                cache.TryGetValue(destination, out CachedFile? cachedFile);
                // A cached CRC is reused only when the cached identity equals the current one;
                // otherwise the file is read and hashed again.
                uint? existingCrc = originalIdentity == "missing"
                    ? null
                    : cachedFile?.Identity == originalIdentity
                        ? cachedFile.Crc
                        : DataFileCrc.Compute(destination, token);
                // If the identity changed during hashing, the computed CRC may not describe the
                // file on disk, so the whole check aborts.
                if (originalIdentity != DataFileIdentity.Get(destination))
                {
                    throw new IOException("A component changed during the check.");
                }
                // The checked conversion throws instead of wrapping if the archive reports a CRC
                // outside the uint range.
                uint expectedCrc = checked((uint)entry.Crc);
                if (existingCrc is not null)
                {
                    // InstalledCrc becomes the package CRC when the file matches it; otherwise the
                    // earlier baseline is kept. Example: a file edited to CRC A, with package CRC
                    // B and cached baseline C, stores (identity, A, C).
                    cache[destination] = new(originalIdentity, existingCrc.Value,
                        existingCrc == expectedCrc ? expectedCrc : cachedFile?.InstalledCrc);
                }
                if (existingCrc == expectedCrc)
                {
                    continue;
                }

                // An attribution file that already contains every non-empty line of the package
                // version is left in place, and the package CRC is stored as its baseline so the
                // check at the top short-circuits next time.
                if (key.EndsWith("Wiktionary-Sources.txt", StringComparison.Ordinal) && existingCrc is not null)
                {
                    if (cachedFile?.Identity == originalIdentity &&
                        cachedFile.InstalledCrc == expectedCrc)
                    {
                        continue;
                    }
                    // Both sizes are capped at 16,000,000 bytes before the whole local file is
                    // loaded into a set of lines.
                    if (entry.Size > 16_000_000 || new FileInfo(destination).Length > 16_000_000)
                    {
                        throw new InvalidDataException("Attribution is too large.");
                    }

                    var existing = File.ReadAllLines(destination)
                        .Where(line => line.Length > 0)
                        .ToHashSet(StringComparer.Ordinal);
                    using Stream stream = entry.OpenEntryStream();
                    // The strict UTF-8 decoder throws on invalid bytes rather than substituting
                    // characters.
                    using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
                    bool unchanged = true;
                    while (reader.ReadLine() is { } line)
                    {
                        if (line.Length > 0 && !existing.Contains(line))
                        {
                            unchanged = false;
                        }
                    }
                    if (unchanged)
                    {
                        cache[destination] = new(originalIdentity, existingCrc.Value, expectedCrc);
                        continue;
                    }
                }

                // Non-Wiktionary dictionaries whose local write time is newer than the archive
                // entry's timestamp are kept as local edits and not overwritten.
                if (key.StartsWith("Data/Dictionaries/", StringComparison.Ordinal) &&
                    !key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal) &&
                    existingCrc is not null &&
                    entry.LastModifiedTime is { } packageModified &&
                    File.GetLastWriteTimeUtc(destination) > packageModified.ToUniversalTime())
                {
                    continue;
                }

                // A word list whose CRC differs from its recorded baseline is kept and reported. A
                // list with no cache record has a null baseline, so it is also kept.
                if (key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal) &&
                    key.EndsWith(".txt", StringComparison.Ordinal) &&
                    !key.EndsWith("Wiktionary-Sources.txt", StringComparison.Ordinal) &&
                    existingCrc is not null && existingCrc != cachedFile?.InstalledCrc)
                {
                    messages.Add(Text(
                        Path.GetFileName(key) + ": существующий список отличается от исходного или ещё не проверялся. Он сохранён без перезаписи.",
                        Path.GetFileName(key) + ": the existing list was edited or has no verified baseline. It was kept unchanged."));
                    continue;
                }

                // Each selected entry records the expected CRC together with the identity and CRC
                // seen during this check.
                selected.Add(new DataPackageEntry(key, entry.Size, expectedCrc, entry.LastModifiedTime,
                    destination, originalIdentity, existingCrc));
            }

            // With a catalog, the archive's key set must be exactly the catalog's: equal counts
            // and every catalog key present.
            if (_signedFiles is not null && (keys.Count != _signedFiles.Count || _signedFiles.Keys.Any(key => !keys.Contains(key))))
            {
                throw new InvalidDataException("Data archive is incomplete for the signed release.");
            }
            // Without a catalog, only a minimum set is required: the manifest, the CPU speech
            // runtimes and every catalog model file.
            if (_signedFiles is null && (!keys.Contains("Data/Components/component-manifest.json") ||
                !keys.Contains("runtimes/whisper/cpu/whisper.dll") ||
                !keys.Contains("runtimes/nemo-speech/cpu/nemo_speech_asr_c.dll") ||
                !SpeechModelCatalog.All.All(model => keys.Contains("Models/" + model.FileName))))
            {
                throw new InvalidDataException("Required Data components are missing from the archive.");
            }
            // Missing Wiktionary dictionaries only add a message and do not stop the update.
            if (!DataPackagePaths.WiktionaryNames.All(n => keys.Contains("Data/Dictionaries/Wiktionary/" + n)))
            {
                messages.Add(Text("На сервере пока опубликован архив Data без дополнительных словарей Викисловаря.",
                    "The server still hosts a Data archive without the Wiktionary dictionaries."));
            }
            // The total size of the selected entries is capped at 16,000,000,000 bytes.
            if (selected.Sum(e => e.Size) > 16_000_000_000L)
            {
                throw new InvalidDataException("Data update is too large.");
            }
            Directory.CreateDirectory(_updates);
            string statePath = Path.Combine(_updates, "data-package-state.json");
            string cacheJson = JsonSerializer.Serialize(cache);
            // The file is rewritten only when the serialized cache differs from what is on disk,
            // which avoids a write on every unchanged check.
            if (!File.Exists(statePath) || File.ReadAllText(statePath) != cacheJson)
            {
                // Writing to a uniquely named temporary file and then moving it over the target
                // means the state file is replaced in one step; the finally block removes the
                // temporary file if the move did not happen.
                string temporaryState = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryState, cacheJson);
                    File.Move(temporaryState, statePath, true);
                }
                finally
                {
                    if (File.Exists(temporaryState))
                    {
                        File.Delete(temporaryState);
                    }
                }
            }
            // The plan carries the archive identity so that PrepareAsync can detect an archive
            // that changed between the two calls.
            return new DataPackageUpdatePlan(remote.Identity, selected, messages, false, false, 0L);
        }, token);
    }

    /// <summary>
    /// Returns null when no component would be downgraded; otherwise returns a localized message
    /// with the downgrades joined by "; ". A missing local manifest is passed as null.
    /// </summary>
    private string? GetDowngradeMessage(JsonElement remote)
    {
        string localManifestPath = _paths.Resolve("Data/Components/component-manifest.json", false);
        // A local manifest over 1,000,000 bytes throws before it is read into memory.
        if (File.Exists(localManifestPath) && new FileInfo(localManifestPath).Length > 1_000_000)
        {
            throw new InvalidDataException("Installed Data manifest is too large.");
        }
        using JsonDocument? local = File.Exists(localManifestPath) ? JsonDocument.Parse(File.ReadAllText(localManifestPath)) : null;
        IReadOnlyList<string> downgrades = DataPackageVersionPolicy.FindDowngrades(remote, local?.RootElement);
        return downgrades.Count == 0
            ? null
            : LocalizationService.Get("DataArchiveOlder", string.Join("; ", downgrades));
    }

    /// <summary>
    /// Finds the single manifest entry, limits it to 1 to 1,000,000 bytes, and checks its schema
    /// and CUDA major version; the caller owns and disposes the returned document.
    /// </summary>
    private JsonDocument ReadPackageManifest(SharpCompress.Archives.IArchive archive)
    {
        var entry = archive.Entries.SingleOrDefault(entry =>
            !entry.IsDirectory &&
            string.Equals(DataPackagePaths.Normalize(entry.Key ?? ""), "Data/Components/component-manifest.json", StringComparison.Ordinal));
        if (entry is null || entry.Size is < 1 or > 1_000_000)
        {
            throw new InvalidDataException("Data manifest is missing or invalid.");
        }
        try
        {
            using Stream stream = entry.OpenEntryStream();
            JsonDocument manifest;
            // The signed path reads exactly Size bytes, confirms the stream has ended, and
            // compares the SHA-256 hash before parsing those same bytes, so the parsed content is
            // the content that was hashed.
            if (_signedFiles is not null)
            {
                SignedUpdateFile expected = _signedFiles["Data/Components/component-manifest.json"];
                if (expected.Size != entry.Size)
                {
                    throw new InvalidDataException("Invalid signed Data manifest size.");
                }
                // The earlier limit of 1,000,000 bytes keeps this int cast in range.
                byte[] manifestBytes = new byte[(int)entry.Size];
                stream.ReadExactly(manifestBytes);
                if (stream.ReadByte() != -1 || !expected.MatchesDigest(SHA256.HashData(manifestBytes)))
                {
                    throw new InvalidDataException("Data manifest does not match the signed release.");
                }
                manifest = JsonDocument.Parse(manifestBytes);
            }
            else
            {
                manifest = JsonDocument.Parse(stream);
            }
            // The document is disposed on any validation failure but returned undisposed on
            // success, because ownership then passes to the caller.
            bool verified = false;
            try
            {
                JsonElement root = manifest.RootElement;
                if (root.GetProperty("schemaVersion").GetInt32() != 1)
                {
                    throw new InvalidDataException("Unsupported Data schema.");
                }
                string toolkit = root.GetProperty("cuda").GetProperty("toolkit").GetString()!;
                // Only CUDA Toolkit versions with major number 13 are accepted.
                if (!Version.TryParse(toolkit, out Version? version) || version.Major != 13)
                {
                    throw new InvalidDataException("Unsupported CUDA Toolkit version in Data manifest.");
                }
                verified = true;
                return manifest;
            }
            finally
            {
                if (!verified)
                {
                    manifest.Dispose();
                }
            }
        }
        catch (Exception exception) when (
            exception is not InvalidDataException &&
            (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException))
        {
            throw new InvalidDataException("Invalid CUDA metadata in Data manifest.", exception);
        }
    }

    internal Task<PreparedDataUpdate> PrepareAsync(DataPackageUpdatePlan plan, IProgress<string>? progress, CancellationToken token)
    {
        return Task.Run(() =>
        {
            // Each call gets its own staging directory, and the catch below deletes it on any
            // failure, including cancellation.
            string directory = Path.Combine(_updates, "data-stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(directory)!);
                // Requires the plan's InstalledBytes plus 100,000,000 bytes of free space on the
                // staging drive.
                if (drive.AvailableFreeSpace < plan.InstalledBytes + 100_000_000L)
                {
                    throw new IOException("Not enough free space to prepare the Data update.");
                }
                string current = "";
                long lastReport = 0L;
                // Progress is throttled to at most one report every 200 ms, and current names the
                // entry being extracted.
                using var remote = RemoteArchiveStream.Open(_client, _uri, token, bytes =>
                {
                    if (Environment.TickCount64 - lastReport < 200L) { return; }
                    lastReport = Environment.TickCount64;
                    progress?.Report(Text(
                        $"VoiceType Data: {current}, получено {bytes / 1_000_000.0:0.0} MB",
                        $"VoiceType Data: {current}, received {bytes / 1_000_000.0:0.0} MB"));
                });
                if (remote.Identity != plan.Identity)
                {
                    throw new IOException("The Data archive changed after the check. Please check again.");
                }
                using var archive = SevenZipArchive.OpenArchive(remote);
                if (archive.IsSolid)
                {
                    throw new InvalidDataException("Solid Data package.");
                }
                using JsonDocument packageManifest = ReadPackageManifest(archive);
                string? downgrade = GetDowngradeMessage(packageManifest.RootElement);
                if (downgrade is not null)
                {
                    throw new InvalidDataException(downgrade);
                }

                var entries = archive.Entries
                    .Where(e => !e.IsDirectory)
                    .ToDictionary(e => DataPackagePaths.Normalize(e.Key ?? ""), e => e, StringComparer.Ordinal);
                for (int index = 0; index < plan.Entries.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    DataPackageEntry selected = plan.Entries[index];
                    // Every planned entry must still exist with the same size and CRC and must not
                    // be encrypted.
                    if (!entries.TryGetValue(selected.Key, out var entry) || entry.Size != selected.Size ||
                        (uint)entry.Crc != selected.Crc || entry.IsEncrypted)
                    {
                        throw new InvalidDataException("Changed package entry.");
                    }
                    current = Path.GetFileName(selected.Key);
                    remote.ReadAheadSize = entry.Size > 4_000_000L ? 2_000_000 : 0x4000;
                    using Stream stream = entry.OpenEntryStream();
                    // Payloads are named by their plan index with three digits (index 7 becomes
                    // 007.payload), so the files map back to plan.Entries order; the 256-entry
                    // limit fits within three digits.
                    using var file = File.Create(Path.Combine(directory, index.ToString("D3") + ".payload"));
                    // A SHA-256 hash is computed alongside the copy only when a signed catalog is
                    // present.
                    using var packageHash = _signedFiles is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    uint actualCrc = DataFileCrc.Copy(stream, file, selected.Size, token, packageHash);
                    // The data is flushed to disk before validation, so the checked length
                    // reflects what was written.
                    file.Flush(true);
                    if (file.Length != selected.Size || actualCrc != selected.Crc)
                    {
                        throw new InvalidDataException("Incomplete or damaged component: " + current);
                    }
                    if (packageHash is not null && !_signedFiles![selected.Key].MatchesDigest(packageHash.GetHashAndReset()))
                    {
                        throw new InvalidDataException("Component does not match the signed release: " + current);
                    }
                    // The payload file is closed before it is reopened below for content checks.
                    file.Close();
                    string payloadPath = Path.Combine(directory, index.ToString("D3") + ".payload");
                    if (selected.Key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal))
                    {
                        if (!selected.Key.EndsWith("Wiktionary-Sources.txt", StringComparison.Ordinal))
                        {
                            // Wiktionary word lists are checked by SupplementalDictionaryService,
                            // while the sources file must decode as strict UTF-8 and contain both
                            // license and source references.
                            SupplementalDictionaryService.ValidateDownloadedWords(payloadPath);
                        }
                        else
                        {
                            if (selected.Size > 16_000_000)
                            {
                                throw new InvalidDataException("Attribution is too large.");
                            }
                            string attribution = File.ReadAllText(payloadPath, new UTF8Encoding(false, true));
                            if (!attribution.Contains("creativecommons.org/licenses/by-sa/4.0/", StringComparison.Ordinal) ||
                                !attribution.Contains("ru.wiktionary.org/", StringComparison.Ordinal))
                            {
                                throw new InvalidDataException("Dictionary attribution is missing.");
                            }
                        }
                    }
                    // The staged manifest is parsed again and must use schema version 1.
                    if (selected.Key == "Data/Components/component-manifest.json")
                    {
                        if (selected.Size > 1_000_000)
                        {
                            throw new InvalidDataException("Data manifest is too large.");
                        }
                        using var manifest = JsonDocument.Parse(File.ReadAllText(payloadPath));
                        if (manifest.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
                        {
                            throw new InvalidDataException("Unsupported Data schema.");
                        }
                    }
                }
                // The caller now owns the staging directory and the payload files in it.
                return new PreparedDataUpdate(directory, plan);
            }
            catch
            {
                DeleteStage(directory, _updates);
                throw;
            }
        }, token);
    }

    internal static void DeleteStage(string directory, string updatesRoot)
    {
        DataUpdateStaging.DeleteStage(directory, updatesRoot);
    }

    /// <summary>
    /// Returns the English text as given; otherwise passes the Russian text through
    /// LocalizationService.Translate.
    /// </summary>
    internal static string Text(string russian, string english) => LocalizationService.IsEnglish
        ? english
        : LocalizationService.Translate(russian);

    /// <summary>
    /// Identity is the file snapshot, Crc is the file's CRC at that snapshot, and InstalledCrc is
    /// the package CRC last matched or accepted, or null when none is known.
    /// </summary>
    private sealed record CachedFile(string Identity, uint Crc, uint? InstalledCrc);
}
