/*
 * Decides which signed release components must be downloaded, fetches and verifies them into a
 * staging folder, and can apply a plan made only of relocated files. CheckAsync reads the signed
 * component manifest, refuses downgrades, then compares each relevant local file's SHA-256 with
 * the signed digest, reusing a cache keyed by destination and file identity to avoid rehashing.
 * PrepareAsync takes that plan, checks it again against the release and the disk, downloads each
 * needed source once, and writes selected members as numbered payload files. InstallRelocated
 * applies a prepared relocated-only plan through a transaction. The plan carries file identities
 * from the check, so VerifyDestinations can reject files that changed between steps.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace VoiceType.Services;

// Installs only the selected, individually signed release members needed for the current feature state.
// The manifest and raw update files remain the integrity authority.
internal sealed class CatalogComponentUpdateService
{
    private const string ManifestKey = "Data/Components/component-manifest.json";
    private readonly HttpClient client;
    private readonly SignedUpdateCatalog catalog;
    private readonly DataPackagePaths paths;
    private readonly string updatesDirectory;
    private readonly bool useMachineService;
    /// <summary>
    /// Given the manifest's CUDA toolkit version, returns true when a suitable toolkit is already
    /// installed; then every runtimes/cuda/ file is left out of the plan.
    /// </summary>
    private readonly Func<Version, bool> installedCudaSatisfies;

    public CatalogComponentUpdateService(
        HttpClient client,
        SignedUpdateCatalog catalog,
        DataPackagePaths paths,
        string updatesDirectory,
        bool useMachineService,
        Func<Version, bool>? installedCudaSatisfies = null)
    {
        this.client = client;
        this.catalog = catalog;
        this.paths = paths;
        this.updatesDirectory = updatesDirectory;
        this.useMachineService = useMachineService;
        // The default checks for the toolkit under the application root through
        // CudaRuntimeSelector.
        this.installedCudaSatisfies = installedCudaSatisfies ?? (version =>
            CudaRuntimeSelector.HasInstalledToolkitAtLeast(paths.ApplicationRoot, version));
    }

    /// <summary>
    /// JSON map from destination path to its last seen identity, digest and last verified release
    /// digest.
    /// </summary>
    private string CachePath => Path.Combine(updatesDirectory, "catalog-component-state.json");

    /// <summary>
    /// Runs on the thread pool. A downgrade returns an empty plan carrying only the downgrade
    /// message, with the flag set that the final return leaves false.
    /// </summary>
    internal Task<DataPackageUpdatePlan> CheckAsync(bool updatingApplication, IProgress<string>? progress, CancellationToken token) => Task.Run(() =>
    {
        var missing = new List<string>();
        var entries = new List<DataPackageEntry>();
        var relocated = new List<DataPackageEntry>();
        using var manifest = ReadManifest();
        if (GetDowngradeMessage(manifest.RootElement) is { } downgradeMessage)
        {
            return new DataPackageUpdatePlan(
                catalog.Version,
                Array.Empty<DataPackageEntry>(),
                new[] { downgradeMessage },
                false,
                true);
        }
        // ReadManifest has already checked that this version parses, so Parse cannot fail here.
        Version cudaVersion = Version.Parse(manifest.RootElement.GetProperty("cuda").GetProperty("toolkit").GetString()!);
        bool cudaInstalled = installedCudaSatisfies(cudaVersion);
        var required = new HashSet<string>(catalog.RequiredFiles, StringComparer.Ordinal);
        var cache = ReadCache();
        var cacheNext = new Dictionary<string, LocalFile>(StringComparer.OrdinalIgnoreCase);
        var previousManagedHashes = ReadInstalledFileHashes();

        foreach (var file in catalog.Files)
        {
            token.ThrowIfCancellationRequested();
            string key = file.Key;
            // Skips the executable, CUDA runtime files when a toolkit already satisfies the
            // manifest, and optional files that are neither required nor recorded as installed.
            if (key == "VoiceType.exe"
                || (cudaInstalled && key.StartsWith("runtimes/cuda/", StringComparison.Ordinal))
                || (!required.Contains(key) && !paths.WasOptionalComponentInstalled(key)))
            {
                continue;
            }

            string destination = paths.ResolveSigned(key);
            // Relocation only counts when the machine service is in use; otherwise relocated files
            // are handled like any other entry.
            bool isRelocated = useMachineService && paths.IsRelocated(key, destination);
            // A relocated target whose folder is gone becomes a user message instead of an entry.
            if (isRelocated && !Directory.Exists(Path.GetDirectoryName(destination)))
            {
                missing.Add(LocalizationService.Get("ComponentDownloadStorageUnavailable", Path.GetDirectoryName(destination)!));
                continue;
            }

            var info = new FileInfo(destination);
            string identity = DataFileIdentity.Get(destination);
            // An absent file skips the whole comparison and becomes an entry whose original
            // identity is "missing".
            if (identity != "missing")
            {
                LocalFile? previous = cache.GetValueOrDefault(destination);
                string? digest;
                // An unchanged identity reuses the cached digest, so unchanged files are not
                // hashed on later checks.
                if (previous?.Identity == identity && !string.IsNullOrEmpty(previous.Digest))
                {
                    digest = previous.Digest;
                }
                else if (info.Length == file.Size || key.StartsWith("Data/Dictionaries/", StringComparison.Ordinal))
                {
                    // A different size is already authoritative evidence that the file changed.
                    progress?.Report(LocalizationService.Get("UiCheckingData", Path.GetFileName(key)));
                    using var stream = File.OpenRead(destination);
                    digest = Convert.ToHexString(SHA256.HashDataAsync(stream, token).GetAwaiter().GetResult());
                    // Hashing can take a while, so the identity is read again to make sure the
                    // digest belongs to the same file contents.
                    if (DataFileIdentity.Get(destination) != identity)
                    {
                        throw new IOException("A component changed during the check.");
                    }
                }
                else
                {
                    // An empty digest never matches in EqualsDigest, so the file counts as changed
                    // without being hashed.
                    digest = "";
                }

                bool valid = EqualsDigest(digest, file.Sha256);
                // Remembers which release digest the file last matched. A file that matched
                // release A and was then edited keeps A here, which lets the dictionary rules
                // below tell user edits from old release copies.
                string? lastVerifiedReleaseDigest = valid ? file.Sha256 : previous?.LastVerifiedReleaseDigest;
                // A local digest equal to the hash in the installed signed release envelope counts
                // as an untouched release file, even without a cached match.
                if (previousManagedHashes.TryGetValue(key, out string? managedPrevious)
                    && EqualsDigest(digest, managedPrevious))
                {
                    lastVerifiedReleaseDigest = managedPrevious;
                }
                cacheNext[destination] = new LocalFile(identity, digest, lastVerifiedReleaseDigest);
                if (valid)
                {
                    continue;
                }
                // A Wiktionary word list that no longer matches any verified release digest was
                // edited locally, so it is kept and the user is told.
                if (key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal)
                    && !IsAttribution(key)
                    && !EqualsDigest(digest, lastVerifiedReleaseDigest))
                {
                    missing.Add(LocalizationService.Get("UiEditedWordListRetained", Path.GetFileName(key)));
                    continue;
                }
                // Replacing a user-managed main dictionary that is newer than the release file is refused.
                if (key.StartsWith("Data/Dictionaries/", StringComparison.Ordinal)
                    && !key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal)
                    && !EqualsDigest(digest, lastVerifiedReleaseDigest)
                    && file.ModifiedUtc is { } cloudTime
                    && info.LastWriteTimeUtc > cloudTime)
                {
                    // An edited main dictionary whose timestamp is newer than the release file is
                    // left alone with no message.
                    continue;
                }
            }

            // Crc stays 0 until PrepareAsync computes it. The identity is recorded so later steps
            // can detect changes.
            var entry = new DataPackageEntry(key, file.Size, 0, file.ModifiedUtc, destination, identity);
            if (isRelocated)
            {
                relocated.Add(entry);
            }
            else
            {
                entries.Add(entry);
            }
        }

        // When no Wiktionary word list is being updated, an existing attribution file is not
        // replaced. A missing attribution is still installed.
        if (!entries.Any(entry => entry.Key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal)
                && !IsAttribution(entry.Key)))
        {
            entries.RemoveAll(entry => IsAttribution(entry.Key) && entry.OriginalIdentity != "missing");
        }

        // The cache is written even when the plan is empty, so the next check can reuse these
        // digests.
        SaveCache(cacheNext);
        // Relocated files form the plan only when there are no normal entries and the application
        // itself is not being updated. For example, 0 entries, 2 relocated and no app update gives
        // a relocated-only plan.
        bool useRelocatedOnly = entries.Count == 0 && !updatingApplication && relocated.Count > 0;
        var actionable = useRelocatedOnly ? relocated : entries;
        // Counts whole source sizes: an archive that supplies one needed member is counted at its
        // full download size.
        long downloadBytes = SelectSources(actionable.Select(entry => entry.Key)).Sum(source => source.Size);
        return new DataPackageUpdatePlan(catalog.Version, actionable, missing, useRelocatedOnly, false, downloadBytes);
    }, token);

    internal async Task<PreparedDataUpdate> PrepareAsync(DataPackageUpdatePlan plan, IProgress<string>? progress, CancellationToken token)
    {
        // Rejects plans made for another release, empty plans and plans that block the
        // application.
        if (plan.Identity != catalog.Version
            || plan.Entries.Count == 0
            || plan.BlocksApplication)
        {
            throw new InvalidDataException("The selected components do not match the release.");
        }

        using var manifest = ReadManifest();
        if (GetDowngradeMessage(manifest.RootElement) is { } downgradeMessage)
        {
            throw new InvalidDataException(downgradeMessage);
        }
        VerifyDestinations(plan);

        // Each key maps to its position in the plan, and payload files are named from it. The
        // third entry, for example, is written to "002.payload".
        var indexes = plan.Entries.Select((entry, index) => (entry.Key, index)).ToDictionary(item => item.Key, item => item.index, StringComparer.Ordinal);
        SignedComponentSource[] sources = SelectSources(indexes.Keys).ToArray();
        // Only archive sources (those with named members) are stored next to the extracted files,
        // so the largest archive sets the temporary overhead.
        long largestArchive = sources.Where(source => source.Members.Values.Any(member => member != null)).Select(source => source.Size).DefaultIfEmpty(0).Max();
        string stage = Path.Combine(updatesDirectory, "data-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            // Needs room for every payload plus one archive plus a margin of 100,000,000 bytes.
            if (new DriveInfo(Path.GetPathRoot(stage)!).AvailableFreeSpace < plan.InstalledBytes + largestArchive + 100000000)
            {
                throw new IOException("Not enough free space to prepare the component update.");
            }
            if (indexes.TryGetValue(ManifestKey, out int manifestIndex))
            {
                // The manifest is written from the already verified catalog bytes, not downloaded.
                await File.WriteAllBytesAsync(Payload(stage, manifestIndex), catalog.ComponentManifest!, token);
            }

            var files = catalog.Files.ToDictionary(file => file.Key, StringComparer.Ordinal);
            foreach (SignedComponentSource source in sources)
            {
                token.ThrowIfCancellationRequested();
                KeyValuePair<string, string>[] members = source.Members
                    .Where(pair => indexes.ContainsKey(pair.Key)).ToArray();
                // A source with one selected member and no member name is the file itself, so it
                // downloads straight to its payload path.
                bool rawMember = members.Length == 1 && members[0].Value is null;
                // Download each source once, authenticate it, then keep or extract its selected members.
                string artifactPath = rawMember ? Payload(stage, indexes[members[0].Key]) : Path.Combine(stage, "source.zip");
                var reporter = new DownloadProgress(progress, Path.GetFileName(new Uri(source.Url).AbsolutePath));
                // The download is checked against the source's signed size and SHA-256 before any
                // member is used.
                await ResumableComponentDownload.ReceiveAsync(
                    new ComponentDownloadSource(new Uri(source.Url), source.Size, source.Sha256),
                    artifactPath, reporter, token, client);
                if (!rawMember)
                {
                    using (ZipArchive zip = ZipFile.OpenRead(artifactPath))
                    {
                        foreach ((string key, string? member) in members)
                        {
                            await ExtractAsync(zip, member!, files[key], Payload(stage, indexes[key]), token);
                        }
                    }
                    File.Delete(artifactPath);
                }
            }

            var validated = new List<DataPackageEntry>();
            foreach (DataPackageEntry entry in plan.Entries)
            {
                token.ThrowIfCancellationRequested();
                // One entry is added per pass, so validated.Count equals the entry's index and
                // matches the payload name chosen from indexes.
                string payload = Payload(stage, validated.Count);
                if (entry.Key.StartsWith("Data/Dictionaries/Wiktionary/", StringComparison.Ordinal))
                {
                    ValidateWiktionary(entry.Key, payload);
                }
                // CRCs for the payload and the current target are computed when the files are
                // installed in this process. With the machine service they are computed only for
                // relocated-only plans.
                if (!useMachineService || plan.RelocatedOnly)
                {
                    validated.Add(entry with
                    {
                        Crc = DataFileCrc.Compute(payload, token),
                        OriginalCrc = entry.OriginalIdentity == "missing" ? null : DataFileCrc.Compute(entry.Target, token)
                    });
                }
                else
                {
                    validated.Add(entry);
                }
            }
            // Checked again because the download may have taken long enough for targets to change.
            VerifyDestinations(plan);
            return new PreparedDataUpdate(stage, plan with { Entries = validated });
        }
        catch
        {
            // On any failure, including cancellation, the stage folder is removed before the
            // exception is rethrown.
            DataUpdateStaging.DeleteStage(stage, updatesDirectory);
            throw;
        }
    }

    internal void InstallRelocated(PreparedDataUpdate prepared)
    {
        // Refuses unless the machine service is in use, the plan is relocated-only and every entry
        // still resolves to a relocated path.
        if (!useMachineService || !prepared.Plan.RelocatedOnly
            || prepared.Plan.Entries.Any(entry => !paths.IsRelocated(entry.Key, paths.ResolveSigned(entry.Key))))
        {
            throw new InvalidDataException("The update contains a protected component.");
        }
        using var transaction = new DataUpdateTransaction(prepared.Directory, paths.ResolveSigned);
        // Apply, Commit and then backup cleanup must run in this order. Cleanup errors are only
        // logged, because the files are already committed.
        transaction.Apply(prepared.Plan.Entries, null);
        transaction.Commit();
        transaction.CleanupCommittedBackups(error => AppLogger.WriteRecognitionError(error));
    }

    /// <summary>
    /// Returns a document the caller must dispose. It needs a signed manifest, the component
    /// sources and the required-file list, schema 1 and a CUDA major version the runtime selector
    /// supports.
    /// </summary>
    private JsonDocument ReadManifest()
    {
        if (catalog.ComponentManifest is null || catalog.ComponentSources is null || catalog.RequiredFiles is null)
        {
            throw new InvalidDataException("The release has no signed component download information.");
        }

        var document = JsonDocument.Parse(catalog.ComponentManifest);
        try
        {
            JsonElement root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != 1
                || !Version.TryParse(root.GetProperty("cuda").GetProperty("toolkit").GetString(), out Version? cuda)
                || cuda.Major != CudaRuntimeSelector.SupportedCudaMajorVersion)
            {
                throw new InvalidDataException("Unsupported component manifest.");
            }
            return document;
        }
        catch
        {
            // The document is disposed only on failure. On success ownership passes to the caller.
            document.Dispose();
            throw;
        }
    }


    private string? GetDowngradeMessage(JsonElement remote)
    {
        // A missing current manifest is a first component installation, not a downgrade.
        string manifestPath = paths.ResolveSigned(ManifestKey);
        // Reading of the installed manifest is capped at 1,000,000 bytes.
        if (File.Exists(manifestPath) && new FileInfo(manifestPath).Length > 1_000_000)
        {
            throw new InvalidDataException("Installed component manifest is too large.");
        }
        using JsonDocument? current = File.Exists(manifestPath)
            ? JsonDocument.Parse(File.ReadAllBytes(manifestPath))
            : null;
        // All downgrades are joined into one message, separated by semicolons.
        IReadOnlyList<string> downgrades = DataPackageVersionPolicy.FindDowngrades(remote, current?.RootElement);
        return downgrades.Count == 0
            ? null
            : LocalizationService.Get("DataArchiveOlder", string.Join("; ", downgrades));
    }

    private void VerifyDestinations(DataPackageUpdatePlan plan)
    {
        foreach (DataPackageEntry entry in plan.Entries)
        {
            string destination = paths.ResolveSigned(entry.Key);
            // Fails if the key now resolves elsewhere, the file's identity moved on since the
            // check, a relocated folder disappeared, or the file's relocation status no longer
            // matches the plan.
            if (!destination.Equals(entry.Target, StringComparison.OrdinalIgnoreCase)
                || DataFileIdentity.Get(destination) != entry.OriginalIdentity
                || (plan.RelocatedOnly && !Directory.Exists(Path.GetDirectoryName(destination)))
                || (useMachineService && paths.IsRelocated(entry.Key, destination) != plan.RelocatedOnly))
            {
                throw new IOException("A component changed after the check.");
            }
        }
    }

    private IEnumerable<SignedComponentSource> SelectSources(IEnumerable<string> keys)
    {
        var selected = keys.ToHashSet(StringComparer.Ordinal);
        // Lazy. It selects every source that supplies at least one requested key, and a source is
        // included once no matter how many of its members match.
        return catalog.ComponentSources!.Where(source => source.Members.Keys.Any(selected.Contains));
    }

    private Dictionary<string, LocalFile> ReadCache()
    {
        try
        {
            // A missing, oversized or unreadable cache gives an empty map, which only means more
            // files get hashed.
            return File.Exists(CachePath) && new FileInfo(CachePath).Length < 1_000_000
                ? JsonSerializer.Deserialize<Dictionary<string, LocalFile>>(File.ReadAllBytes(CachePath)) ?? new()
                : new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Digest is empty when a size mismatch skipped hashing.
    /// </summary>
    private sealed record LocalFile(string Identity, string Digest, string? LastVerifiedReleaseDigest);

    private void SaveCache(Dictionary<string, LocalFile> files)
    {
        string temp = CachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(updatesDirectory);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(files);
            // An unchanged cache is not rewritten.
            if (File.Exists(CachePath) && new FileInfo(CachePath).Length == bytes.Length
                && bytes.AsSpan().SequenceEqual(File.ReadAllBytes(CachePath)))
            {
                return;
            }
            // Writing to a temporary file and then moving it over the cache means readers never
            // see a half-written file.
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, CachePath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        finally
        {
            // Removes the temporary file if the move never happened.
            try { File.Delete(temp); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private Dictionary<string, string> ReadInstalledFileHashes()
    {
        string manifest = Path.Combine(paths.ApplicationRoot, "Data", "Components", "VoiceType-Release.json");
        try
        {
            // Reads the signed release envelope under the application root and checks it with
            // SignedUpdateCatalog.Verify. It returns key-to-SHA-256 pairs, or an empty map when
            // the file is missing, too large or fails to verify.
            if (!File.Exists(manifest) || new FileInfo(manifest).Length > SignedUpdateCatalog.MaximumEnvelopeSize) { return new(StringComparer.Ordinal); }
            return SignedUpdateCatalog.Verify(File.ReadAllBytes(manifest), "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxkG+6k7JmJajzqYCml3nR+tdepU0m3XH+HdObJ07xzcZE1HSfbMBTJ6y5BxrHmqb2mRp/yRatCZGRQecBkBpncgxh9cAKq21McdQod+j+uItxz/StpYsnMddG4Azsf/VmC36p1qdq9IAJtCVf4vaeYCjht0ubkLzfTIY42uWKEVGMBNLD0EKy9DtiQyTblJOTl0ugch7mSJgraDICFBnX2kq/J/QnX+M8U8kA9hgKGYzYAt2bhB633E4w2NKqiEBEX2YPuLLSqUIad8j9g/ZuQtGSYXLXd+UF+kZRmPJ0kbo6ANoP03p5cewGtXtc5oJjNfbuml5W1Sb7OvZt4nglYrZU2ca52uuVm95iU2UtAJ30JEdpgN+NKVTfVcqLCLJlb6Pyh4ZrKubdWeDNxQ5O4zL99kYMYK3iBh1mWx+UgvCwNVMB7EWa4OAShGbHUgPA1D3LRgkMA1xUTf1X07qi0fcxcX2kAfY/ANKdzSYoFBmAORRqakF2byySYRtQollAgMBAAE=").Files
                .ToDictionary(file => file.Key, file => file.Sha256, StringComparer.Ordinal);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or System.Security.Cryptography.CryptographicException or FormatException) { return new(StringComparer.Ordinal); }
    }

    private static async Task ExtractAsync(ZipArchive zip, string member, SignedUpdateFile file, string path, CancellationToken token)
    {
        // Matches by the signed size and by full path when the member name contains '/', otherwise
        // by file name alone. If no entry matches, the error names the missing key.
        ZipArchiveEntry entry = zip.Entries.SingleOrDefault(item => item.Length == file.Size
            && (member.Contains('/') ? item.FullName : item.Name).Equals(member, StringComparison.Ordinal))
            ?? throw new InvalidDataException("The downloaded package is missing " + file.Key);
        await using Stream source = entry.Open();
        await using FileStream output = File.Create(path);
        await source.CopyToAsync(output, token);
        // The output is closed first so the reopened stream reads exactly what was written.
        await output.DisposeAsync();
        await using FileStream extracted = File.OpenRead(path);
        // The extracted bytes must match the signed size and digest of the individual file, not
        // only of the archive.
        if (extracted.Length != file.Size
            || !file.MatchesDigest(await SHA256.HashDataAsync(extracted, token)))
        {
            throw new InvalidDataException("The extracted component differs from the signed release: " + file.Key);
        }
    }

    /// <summary>
    /// Null or empty digests never match, even each other. Hex case is ignored.
    /// </summary>
    private static bool EqualsDigest(string? left, string? right) => !string.IsNullOrEmpty(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    private static bool IsAttribution(string key) => key.Equals("Data/Dictionaries/Wiktionary/Wiktionary-Sources.txt", StringComparison.Ordinal);
    /// <summary>
    /// Word lists go to SupplementalDictionaryService. The attribution file must fit within
    /// 16,000,000 bytes, be valid UTF-8, and mention both the license address and the dictionary
    /// source address checked below.
    /// </summary>
    private static void ValidateWiktionary(string key, string path)
    {
        if (!IsAttribution(key))
        {
            SupplementalDictionaryService.ValidateDownloadedWords(path);
            return;
        }
        if (new FileInfo(path).Length > 16_000_000) { throw new InvalidDataException("Attribution is too large."); }
        // The strict decoder throws on invalid bytes instead of replacing them.
        string text = File.ReadAllText(path, new UTF8Encoding(false, true));
        if (!text.Contains("creativecommons.org/licenses/by-sa/4.0/") || !text.Contains("ru.wiktionary.org/"))
        {
            throw new InvalidDataException("Dictionary attribution is missing.");
        }
    }

    /// <summary>
    /// Three-digit names, for example 7 gives "007.payload".
    /// </summary>
    private static string Payload(string directory, int index) => Path.Combine(directory, index.ToString("D3") + ".payload");

    /// <summary>
    /// Turns byte progress into localized text, at most once every 200 ms, except that the final
    /// report always goes through.
    /// </summary>
    private sealed class DownloadProgress : IProgress<ModelDownloadProgress>
    {
        private readonly IProgress<string>? progress;
        private readonly string name;
        private long _lastReport;

        public DownloadProgress(IProgress<string>? progress, string name)
        {
            this.progress = progress;
            this.name = name;
            // Starting 200 ms in the past lets the first report through at once.
            _lastReport = Environment.TickCount64 - 200;
        }

        public void Report(ModelDownloadProgress value)
        {
            long now = Environment.TickCount64;
            if (now - _lastReport < 200 && value.DownloadedBytes != value.TotalBytes)
            {
                return;
            }
            _lastReport = now;
            // Shows megabytes with one decimal, for example 12,345,678 bytes gives "12.3".
            progress?.Report(LocalizationService.Get("UiDataDownloadProgress", name, (value.DownloadedBytes / 1_000_000.0).ToString("0.0")));
        }
    }
}
