using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Progress of one transfer. TotalBytes is null when the size is not known, and Percentage is
/// then 0.
/// </summary>
public readonly record struct ModelDownloadProgress(long DownloadedBytes, long? TotalBytes)
{
    public double Percentage => TotalBytes is > 0 ? DownloadedBytes * 100d / TotalBytes.Value : 0;
}

/// <summary>
/// Where one speech model lives and whether it is usable. Construction only looks the model up
/// in the catalog, so managers can be built freely in loops; every property reads the disk on
/// access.
/// </summary>
public sealed class ModelManager
{
    /// <summary>
    /// Process-wide storage root set by SetStorageDirectory; null means the effective models
    /// directory, which follows relocation.
    /// </summary>
    private static string? _storageDirectory;

    public ModelManager(SpeechModel model)
    {
        Descriptor = SpeechModelCatalog.Get(model);
    }

    public SpeechModelDescriptor Descriptor { get; }

    public string ModelPath => Path.Combine(GetStorageRootPath(), Descriptor.FileName);

    /// <summary>
    /// An unfinished download never sits at ModelPath, because the ready rule checks only a
    /// minimum size just under the full size.
    /// </summary>
    private string PartialDownloadPath => ModelPath + ".download";

    /// <summary>
    /// Size only, no hash: the check runs often and the files reach 3 GB.
    /// </summary>
    public bool IsModelReady
    {
        get
        {
            var file = new FileInfo(ModelPath);
            return file.Exists && file.Length >= Descriptor.MinimumSizeBytes;
        }
    }

    /// <summary>
    /// Bytes of an interrupted download that DownloadAsync resumes from; 0 when there is none.
    /// </summary>
    public long PartialDownloadSize
    {
        get
        {
            var file = new FileInfo(PartialDownloadPath);
            return file.Exists ? file.Length : 0;
        }
    }

    /// <summary>
    /// The relocated folder that is registered but missing, for example a disconnected drive;
    /// null when storage is available.
    /// </summary>
    public string? UnavailableRelocatedStorage => AppPaths.ModelsLocation.UnavailableTarget;

    public string? RelocatedStorageDirectory =>
        AppPaths.ModelsLocation is { IsRelocated: true } location ? location.EffectiveDirectory : null;

    public static string GetStorageRootPath() => _storageDirectory ?? AppPaths.EffectiveModelsDirectory;

    public static void SetStorageDirectory(string directory) => _storageDirectory = directory;

    /// <summary>
    /// Resumes into the partial file with HTTP ranges, checks size and SHA-256, and only then
    /// moves the file to ModelPath.
    /// </summary>
    public async Task DownloadAsync(IProgress<ModelDownloadProgress> progress, CancellationToken token)
    {
        if (UnavailableRelocatedStorage is { Length: > 0 } target)
            throw new IOException(LocalizationService.Get("ComponentDownloadStorageUnavailable", target));

        var modelPath = ModelPath;
        var partialPath = modelPath + ".download";
        await ResumableComponentDownload.ReceiveAsync(
            new ComponentDownloadSource(Descriptor.DownloadUri, Descriptor.DownloadSizeBytes, Descriptor.Sha256),
            partialPath,
            progress,
            token);
        File.Move(partialPath, modelPath, overwrite: true);
    }
}
