using System.IO;

namespace VoiceType.Services;

/// <summary>
/// Maps release keys to files under one installation folder and one common data folder. Models,
/// voice activity and the bundled CUDA runtime follow moved storage through
/// RelocatedStorageResolver. The roots are given rather than read from AppPaths, because the
/// data-update worker runs from a copy of the program inside the stage.
/// </summary>
internal sealed class DataPackagePaths
{
    /// <summary>
    /// In the order of GpuComponentDownloads' CUDA file versions.
    /// </summary>
    internal static readonly string[] CudaRuntimeNames = ["cudart64_13.dll", "cublas64_13.dll", "cublasLt64_13.dll"];
    internal static readonly string[] WiktionaryNames = ["RussianSlang.txt", "RussianProfanity.txt", "Wiktionary-Sources.txt"];

    private readonly string commonRoot;
    private readonly bool allowDriveDiscovery;

    /// <summary>
    /// The third argument says whether moved storage that storage-locations.json does not record
    /// is looked for on marked drives; null keeps that search on, as AppPaths does. A nullable
    /// bool is the simplest type its uses (relocation and the optional-component lookup) need.
    /// </summary>
    internal DataPackagePaths(string applicationRoot, string commonRoot, bool? allowDriveDiscovery)
    {
        ApplicationRoot = Path.GetFullPath(applicationRoot);
        this.commonRoot = Path.GetFullPath(commonRoot);
        this.allowDriveDiscovery = allowDriveDiscovery ?? true;
    }

    /// <summary>
    /// Built on every access, since AppPaths' own initialisation reaches CudaRuntimeNames.
    /// </summary>
    internal static DataPackagePaths Current => new(AppPaths.ApplicationDirectory, AppPaths.CommonDataDirectory, null);

    internal string ApplicationRoot { get; }

    /// <summary>
    /// Archive entry names use either separator; keys use '/' and no leading separator.
    /// </summary>
    internal static string Normalize(string archiveKey) => archiveKey.Replace('\\', '/').TrimStart('/');

    internal string ResolveSigned(string key) => Resolve(key, allowDriveDiscovery);

    internal string Resolve(string key, bool allowDriveDiscovery)
    {
        string name = Path.GetFileName(key);
        return SignedPackagePaths.Classify(key) switch
        {
            SignedPackagePaths.Destination.Models => Path.Combine(RelocatedStorageResolver.ResolveSpeechModels(
                Path.Combine(commonRoot, "Models"), commonRoot, allowDriveDiscovery: allowDriveDiscovery).EffectiveDirectory, name),
            SignedPackagePaths.Destination.Vad => Path.Combine(RelocatedStorageResolver.ResolveVoiceActivity(
                Path.Combine(commonRoot, "Data", "Vad"), commonRoot, allowDriveDiscovery).EffectiveDirectory, name),
            SignedPackagePaths.Destination.CudaRuntime => Path.Combine(RelocatedStorageResolver.ResolveCudaRuntime(
                Path.Combine(ApplicationRoot, "runtimes", "cuda"), commonRoot, allowDriveDiscovery).EffectiveDirectory, name),
            _ => DefaultPath(key)
        };
    }

    /// <summary>
    /// True when the destination is not the key's own place under the two roots, that is, when
    /// its storage was moved.
    /// </summary>
    internal bool IsRelocated(string key, string destination) =>
        !Path.GetFullPath(destination).Equals(DefaultPath(key), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An optional component counts as chosen before when its file is present where it resolves.
    /// </summary>
    internal bool WasOptionalComponentInstalled(string key, bool allowDriveDiscovery = false) =>
        File.Exists(Resolve(key, allowDriveDiscovery));

    /// <summary>
    /// The same layout as SignedPackagePaths.ResolveProtected, under this instance's roots.
    /// </summary>
    private string DefaultPath(string key)
    {
        var destination = SignedPackagePaths.Classify(key);
        string root = destination is SignedPackagePaths.Destination.Models or SignedPackagePaths.Destination.Vad
            or SignedPackagePaths.Destination.Dictionaries ? commonRoot : ApplicationRoot;
        return Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar));
    }
}
