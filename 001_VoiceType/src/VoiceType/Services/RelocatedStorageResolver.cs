/*
 * Resolves where a speech-recognition component's files actually live when its logical folder may
 * have been moved. Each public Resolve* call delegates to Resolve with its own file check. Resolve
 * prefers an entry in the storage-locations.json registry, then a symbolic link on the logical
 * folder, then the logical folder itself if the files are there. Otherwise it scans recovery
 * candidates taken from the link target, the registry and marker files on local drives. Register
 * and Unregister edit that shared registry through a temporary file and a move.
 */
using System.IO;
using System.Text.Json;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Берет реальную папку из реестра размещений или восстанавливает перемещенный
/// компонент по переносимому маркеру, спрятанному на самом диске.
/// </summary>
public static class RelocatedStorageResolver
{
    /// <summary>
    /// Component ids are the keys stored in the registry. The folder names are appended under a
    /// discovered VoiceType data folder to build drive candidates.
    /// </summary>
    public const string SpeechModelsId = "speech-models";
    public const string VoiceActivityId = "voice-activity";
    public const string CudaRuntimeId = "cuda-runtime";
    public const string SpeechModelsFolderName = "SpeechModels";
    public const string VoiceActivityFolderName = "VoiceActivity";
    public const string CudaRuntimeFolderName = "CUDA";

    /// <summary>
    /// Both names are relative. The registry sits in commonDataDirectory, and the marker sits in a
    /// NeuralModels\VoiceType or NeuroModels\VoiceType folder at a drive root.
    /// </summary>
    private const string RegistryFileName = "storage-locations.json";
    private const string StorageMarkerFileName = ".voicetype-storage";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// With modelFileName set, only the existence of that one file counts and its size is ignored.
    /// Without it, any catalog model of at least its minimum size counts.
    /// </summary>
    public static StorageDirectoryResolution ResolveSpeechModels(
        string logicalDirectory,
        string commonDataDirectory,
        string? modelFileName = null,
        bool allowDriveDiscovery = true) =>
        Resolve(
            SpeechModelsId,
            logicalDirectory,
            commonDataDirectory,
            SpeechModelsFolderName,
            // Неполный seed не должен объявлять диск "реальным хранилищем" и отнимать
            // путь у текущей папки. Поиск идет только по ready-позициям известных папок.
            modelFileName is null
                ? ContainsSpeechModel
                : directory => File.Exists(Path.Combine(directory, modelFileName)),
            allowDriveDiscovery);

    public static StorageDirectoryResolution ResolveVoiceActivity(
        string logicalDirectory,
        string commonDataDirectory,
        bool allowDriveDiscovery = true) =>
        Resolve(
            VoiceActivityId,
            logicalDirectory,
            commonDataDirectory,
            VoiceActivityFolderName,
            directory => File.Exists(Path.Combine(directory, "ggml-silero-v6.2.0.bin")),
            allowDriveDiscovery);

    public static StorageDirectoryResolution ResolveCudaRuntime(
        string logicalDirectory,
        string commonDataDirectory,
        bool allowDriveDiscovery = true) =>
        Resolve(
            CudaRuntimeId,
            logicalDirectory,
            commonDataDirectory,
            CudaRuntimeFolderName,
            directory => CudaRuntimeSelector.RequiredFileNames.All(
                fileName => File.Exists(Path.Combine(directory, fileName))),
            allowDriveDiscovery);

    /// <summary>
    /// Adds or replaces this component's entry and leaves the other entries as read. The whole
    /// dictionary is serialized to a uniquely named temp file and then moved over the registry.
    /// </summary>
    public static void Register(string commonDataDirectory, string componentId, string physicalDirectory)
    {
        var normalized = Normalize(physicalDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Directory.CreateDirectory(commonDataDirectory);
        var registryPath = Path.Combine(commonDataDirectory, RegistryFileName);
        var records = ReadRegistry(registryPath);
        records[componentId] = normalized;

        // Никогда не переписываем storage-locations.json на месте. Это та же папка,
        // которую одновременно проверяют все процессы сразу после входа в Windows.
        var temporaryPath = registryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(records, JsonOptions));
            File.Move(temporaryPath, registryPath, overwrite: true);
        }
        finally
        {
            try
            {
                // Reached after a failed write or move, or harmlessly after a successful move when
                // the temp name no longer exists.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch
            {
                // Временный файл уже заменен или недоступен. Новый путь безопаснее оставить.
            }
        }
    }

    /// <summary>
    /// If the component has no entry, the method returns without creating the folder or writing
    /// anything.
    /// </summary>
    public static void Unregister(string commonDataDirectory, string componentId)
    {
        var registryPath = Path.Combine(commonDataDirectory, RegistryFileName);
        var records = ReadRegistry(registryPath);
        if (!records.Remove(componentId)) return;

        Directory.CreateDirectory(commonDataDirectory);
        // Like Register, the registry is replaced by a move, so no reader sees a half-written file.
        var temporaryPath = registryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(records, JsonOptions));
        File.Move(temporaryPath, registryPath, overwrite: true);
    }

    /// <summary>
    /// The returned record holds the logical path, the effective path, the link flag, the fallback
    /// flag and an optional unavailable target. The first matching rule wins, so a registry entry
    /// overrides even a valid link or a populated logical folder.
    /// </summary>
    private static StorageDirectoryResolution Resolve(
        string componentId,
        string logicalDirectory,
        string commonDataDirectory,
        string targetFolderName,
        Func<string, bool> containsExpectedFiles,
        bool allowDriveDiscovery)
    {
        var normalizedLogical = Normalize(logicalDirectory);
        var linkTarget = TryGetLinkTarget(normalizedLogical);
        var records = ReadRegistry(Path.Combine(commonDataDirectory, RegistryFileName));
        var registeredTarget = records.GetValueOrDefault(componentId);

        // A registered path is used without checking its contents. It is flagged as a fallback
        // whenever it differs from the logical path, ignoring case. It is reported as unavailable
        // only when the folder is missing.
        if (!string.IsNullOrWhiteSpace(registeredTarget))
        {
            var effective = Normalize(registeredTarget);
            return new StorageDirectoryResolution(
                normalizedLogical,
                effective,
                linkTarget is not null,
                !effective.Equals(normalizedLogical, StringComparison.OrdinalIgnoreCase),
                Directory.Exists(effective) ? null : effective);
        }

        // The link itself redirects access, so the effective path stays the logical one. If
        // Directory.Exists fails through a dangling link, the link target is reported as
        // unavailable.
        if (linkTarget is not null)
        {
            return new StorageDirectoryResolution(
                normalizedLogical,
                normalizedLogical,
                true,
                false,
                Directory.Exists(normalizedLogical) ? null : linkTarget);
        }

        // A logical folder that already has the expected files is never replaced by a drive scan.
        if (containsExpectedFiles(normalizedLogical))
            return new StorageDirectoryResolution(normalizedLogical, normalizedLogical, false, false);
        if (!allowDriveDiscovery)
            return new StorageDirectoryResolution(normalizedLogical, normalizedLogical, false, false);

        // Remembers the link target, or else the first candidate without the files. It is reported
        // only when no candidate has the files.
        var firstUnavailable = linkTarget;
        foreach (var candidate in EnumerateRecoveryCandidates(
                     componentId,
                     commonDataDirectory,
                     targetFolderName,
                     linkTarget))
        {
            if (!containsExpectedFiles(candidate))
            {
                firstUnavailable ??= candidate;
                continue;
            }

            // The first candidate holding the expected files is used and marked as a fallback,
            // even though no link exists.
            return new StorageDirectoryResolution(normalizedLogical, candidate, false, true);
        }

        return new StorageDirectoryResolution(
            normalizedLogical,
            normalizedLogical,
            linkTarget is not null,
            false,
            firstUnavailable);
    }

    /// <summary>
    /// Yields candidates lazily and drops duplicates, ignoring case. The order is the link target,
    /// then the registry entry, then marked drive folders. For example, if
    /// D:\NeuralModels\VoiceType\.voicetype-storage exists and targetFolderName is SpeechModels,
    /// the method yields D:\NeuralModels\VoiceType\SpeechModels.
    /// </summary>
    private static IEnumerable<string> EnumerateRecoveryCandidates(
        string componentId,
        string commonDataDirectory,
        string targetFolderName,
        string? linkTarget)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(linkTarget))
        {
            var normalized = Normalize(linkTarget);
            if (seen.Add(normalized)) yield return normalized;
        }

        var records = ReadRegistry(Path.Combine(commonDataDirectory, RegistryFileName));
        if (records.TryGetValue(componentId, out var recordedTarget)
            && !string.IsNullOrWhiteSpace(recordedTarget))
        {
            var normalized = Normalize(recordedTarget);
            if (seen.Add(normalized)) yield return normalized;
        }

        foreach (var drive in GetReadyLocalDrives())
        {
            foreach (var appFolder in new[] { "NeuralModels", "NeuroModels" })
            {
                var data = Path.Combine(drive.RootDirectory.FullName, appFolder, "VoiceType");
                if (!File.Exists(Path.Combine(data, StorageMarkerFileName))) continue;

                var candidate = Normalize(Path.Combine(data, targetFolderName));
                if (seen.Add(candidate)) yield return candidate;
            }
        }
    }

    /// <summary>
    /// A drive whose IsReady or DriveType throws is dropped. ToArray runs inside the try, so
    /// enumeration errors also yield an empty list.
    /// </summary>
    private static IEnumerable<DriveInfo> GetReadyLocalDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(drive =>
                {
                    try
                    {
                        return drive.IsReady
                               && drive.DriveType is DriveType.Removable or DriveType.Fixed;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or the JSON literal null, gives an empty
    /// dictionary. Callers therefore treat a bad registry as having no entries.
    /// </summary>
    private static Dictionary<string, string> ReadRegistry(string registryPath)
    {
        try
        {
            var json = File.ReadAllText(registryPath);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A relative target is resolved against the link's parent. For example, C:\Data\SpeechModels
    /// pointing to ..\Other becomes C:\Data\..\Other, which normalizes to C:\Other. Any error,
    /// including a non-link folder, gives null.
    /// </summary>
    private static string? TryGetLinkTarget(string logicalDirectory)
    {
        try
        {
            var info = new DirectoryInfo(logicalDirectory);
            var raw = info.LinkTarget;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            return Normalize(Path.IsPathRooted(raw)
                ? raw
                : Path.Combine(info.Parent?.FullName ?? string.Empty, raw));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True if any catalog model file exists with at least its minimum size. This prevents a
    /// partial download from counting as a complete store. IO errors give false.
    /// </summary>
    private static bool ContainsSpeechModel(string directory)
    {
        try
        {
            return SpeechModelCatalog.All.Any(model =>
            {
                var info = new FileInfo(Path.Combine(directory, model.FileName));
                return info.Exists && info.Length >= model.MinimumSizeBytes;
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes D:\X\ and D:\X equal so the case-insensitive comparisons and the seen set treat them
    /// as one path.
    /// </summary>
    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}

public sealed record StorageDirectoryResolution(
    string LogicalDirectory,
    string EffectiveDirectory,
    bool IsSymbolicLink,
    bool UsesFallbackLocation,
    string? UnavailableTarget = null)
{
    /// <summary>
    /// True for a link, a fallback, or any difference between the logical and effective paths.
    /// </summary>
    public bool IsRelocated =>
        IsSymbolicLink
        || UsesFallbackLocation
        || !LogicalDirectory.Equals(EffectiveDirectory, StringComparison.OrdinalIgnoreCase);
}
