/*
 * Works out which GPU runtime packages are missing, then downloads, verifies and installs them.
 * CheckCudaLibraries and GetMissingBackend build GpuDownloadPackage records, each naming a source
 * archive, a destination prefix and optionally the exact file names wanted. InstallAsync downloads
 * each package into a cache and extracts the matching entries into a private stage. Each entry is
 * checked against the installed release's signed catalog. The files are then either handed to the
 * machine updater or, for CUDA files whose storage was moved, written directly through a
 * DataUpdateTransaction, and the stage is removed either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VoiceType.Models;

namespace VoiceType.Services;

internal static class GpuComponentDownloads
{
    internal static readonly Version CudaToolkitVersion = new(13, 5, 0);
    /// <summary>
    /// Handed unchanged to CudaRuntimeSelector.HasCurrentBundledRuntime, which decides from it
    /// whether the local CUDA files are current.
    /// </summary>
    private static readonly Version[] CudaFileVersions =
    [
        new(6, 14, 11, 13100), new(6, 14, 11, 13100), new(6, 14, 11, 13050)
    ];
    private const string NvidiaUrl = "https://developer.download.nvidia.com/compute/cuda/redist/";
    private const string NemoUrl = "https://github.com/NVIDIA/NeMo-Speech.cpp/releases/download/v0.3.0/";
    private const string NuGetUrl = "https://api.nuget.org/v3-flatcontainer/";
    /// <summary>
    /// Each entry pairs an archive, its expected byte count and check value with the catalog prefix
    /// runtimes/cuda/ and the exact DLL names to take; ExtractAsync fails unless the catalog lists
    /// exactly that many of them.
    /// </summary>
    private static readonly GpuDownloadPackage[] CudaLibraries =
    [
        new(
            new ComponentDownloadSource(new Uri($"{NvidiaUrl}cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-13.5.37-archive.zip"), 2_742_330, "ef9747b13bd2c2c199a5f2756b56c94d0b5acf04556ce95ef4649122ee9b752a"),
            "runtimes/cuda/", ["cudart64_13.dll"]),
        new(
            new ComponentDownloadSource(new Uri($"{NvidiaUrl}libcublas/windows-x86_64/libcublas-windows-x86_64-13.10.0.20-archive.zip"), 426_404_439, "468d90ff5680fd08fd9130e6e443c6e0c934f2f98b6ae4189960b9d9039e8969"),
            "runtimes/cuda/", ["cublas64_13.dll", "cublasLt64_13.dll"])
    ];

    /// <summary>
    /// ToolkitReady and FilesReady are checked independently, and Packages is empty exactly when
    /// FilesReady is true, otherwise both CUDA archives. A null toolkitRoots uses the selector's
    /// default overload instead of explicit roots.
    /// </summary>
    internal static (bool ToolkitReady, bool FilesReady, IReadOnlyList<GpuDownloadPackage> Packages) CheckCudaLibraries(
        string applicationDirectory, string localDirectory, IEnumerable<string>? toolkitRoots = null)
    {
        var toolkitReady = toolkitRoots is null
            ? CudaRuntimeSelector.HasInstalledToolkitAtLeast(applicationDirectory, CudaToolkitVersion)
            : CudaRuntimeSelector.HasInstalledToolkitAtLeast(applicationDirectory, CudaToolkitVersion, toolkitRoots);
        var filesReady = CudaRuntimeSelector.HasCurrentBundledRuntime(localDirectory, CudaFileVersions);
        return (toolkitReady, filesReady, filesReady ? Array.Empty<GpuDownloadPackage>() : CudaLibraries);
    }

    /// <summary>
    /// Whisper on NvidiaGpu also needs AppPaths.CudaRuntime to be available; Parakeet on NvidiaGpu
    /// instead needs the cuBLAS DLLs in its own folder, and Vulkan needs only the files.
    /// </summary>
    internal static bool IsBackendReady(SpeechRecognitionEngine engine, ComputeBackend device)
        => HasBackendFiles(AppPaths.ApplicationDirectory, engine, device) &&
           (device != ComputeBackend.NvidiaGpu || engine != SpeechRecognitionEngine.Whisper || AppPaths.CudaRuntime.IsAvailable);

    /// <summary>
    /// Any device other than NvidiaGpu maps to vulkan: Whisper with NvidiaGpu gives
    /// "runtimes/whisper/cuda/", Parakeet with any other device "runtimes/nemo-speech/vulkan/".
    /// </summary>
    private static string BackendDirectory(SpeechRecognitionEngine engine, ComputeBackend device)
        => "runtimes/" + (engine == SpeechRecognitionEngine.Parakeet ? "nemo-speech/" : "whisper/") + (device == ComputeBackend.NvidiaGpu ? "cuda/" : "vulkan/");
    private static bool HasBackendFiles(string applicationDirectory, SpeechRecognitionEngine engine, ComputeBackend device)
    {
        var nvidia = device == ComputeBackend.NvidiaGpu;
        var path = Path.Combine(applicationDirectory, BackendDirectory(engine, device));
        var files = engine == SpeechRecognitionEngine.Parakeet
            ? new[] { "nemo_speech_asr_c.dll", "nemo_speech_asr.dll", "nemo_speech_speechlm.dll", "llama-common.dll", "llama.dll", "ggml.dll", "ggml-base.dll", "ggml-cpu.dll", nvidia ? "ggml-cuda.dll" : "ggml-vulkan.dll" }
            : new[] { "whisper.dll", "ggml-whisper.dll", "ggml-base-whisper.dll", "ggml-cpu-whisper.dll", nvidia ? "ggml-cuda-whisper.dll" : "ggml-vulkan-whisper.dll" };
        // The last listed name depends on the device, so a folder holding only the Vulkan build
        // does not count for CUDA, and the reverse.
        return files.All(name => File.Exists(Path.Combine(path, name))) &&
            (!nvidia || engine != SpeechRecognitionEngine.Parakeet ||
             (File.Exists(Path.Combine(path, "cublas64_13.dll")) && File.Exists(Path.Combine(path, "cublasLt64_13.dll"))));
    }
    internal static GpuDownloadPackage? GetMissingBackend(string applicationDirectory, SpeechRecognitionEngine engine, ComputeBackend device)
    {
        if (HasBackendFiles(applicationDirectory, engine, device))
            return null;
        // Parakeet arms are tested first, so the third arm only catches Whisper on NvidiaGpu and
        // the discard arm Whisper on any other device.
        var source = (engine, device) switch
        {
            (SpeechRecognitionEngine.Parakeet, ComputeBackend.NvidiaGpu) => new ComponentDownloadSource(new Uri($"{NemoUrl}nemo-speech-0.3.0-windows-x86_64-cuda.zip"), 508_625_181, "d0d32ae1bf6ee0534767a47b2aa0e9e2ff6fe39643465c0baae9301d04f6ed42"),
            (SpeechRecognitionEngine.Parakeet, _) => new ComponentDownloadSource(new Uri($"{NemoUrl}nemo-speech-0.3.0-windows-x86_64-vulkan.zip"), 22_417_032, "72b3b8b41bfe2be0320eff4e9d310594e4f99deefcde4a157799a039656963ce"),
            (_, ComputeBackend.NvidiaGpu) => new ComponentDownloadSource(new Uri($"{NuGetUrl}whisper.net.runtime.cuda.windows/1.9.1/whisper.net.runtime.cuda.windows.1.9.1.nupkg"), 142_586_522, "3b765c9690c114825af1e9fd48e8f2e6f8b798c314d29e27e09640da479dfceb"),
            _ => new ComponentDownloadSource(new Uri($"{NuGetUrl}whisper.net.runtime.vulkan/1.9.1/whisper.net.runtime.vulkan.1.9.1.nupkg"), 36_867_136, "25fbea771d8aaffc4588a1d6aa1345a7bbc74912a8ada895d1695bbacfc1135a")
        };
        // A null file list makes ExtractAsync take every catalog file under this backend's prefix.
        return new GpuDownloadPackage(source, BackendDirectory(engine, device), null);
    }

    /// <summary>
    /// Returns true only when files went to the machine updater after confirmRestart accepted;
    /// false for an empty list, a declined restart, or when every file went to the relocated CUDA
    /// folder.
    /// </summary>
    internal static async Task<bool> InstallAsync(IReadOnlyList<GpuDownloadPackage> packages, IProgress<ModelDownloadProgress> progress, Func<bool> confirmRestart, CancellationToken token)
    {
        if (packages.Count == 0) return false;
        // The installed release supplies the signed catalog for verification and is also passed to
        // InstallComponentsAsync.
        var release = await MachineUpdateClient.ReadInstalledReleaseAsync(token);
        var cache = AppPaths.ComponentDownloadsDirectory;
        // A fresh GUID-named stage per call keeps separate runs from sharing extracted files.
        var stage = Path.Combine(cache, "data-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Shared across all packages: maps each catalog key to its extracted file, and its count
        // names the next stage file.
        var allPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var total = packages.Sum(package => package.Source.Bytes);
            long finished = 0;
            foreach (var package in packages)
            {
                // offset is captured per package so reports are cumulative; with both CUDA
                // archives, 1,000 bytes into the second reports 2,742,330 + 1,000 of 429,146,769.
                var offset = finished;
                var cached = Path.Combine(cache, package.CacheName);
                await ResumableComponentDownload.ReceiveAsync(package.Source, cached, new Progress<ModelDownloadProgress>(p => progress.Report(new ModelDownloadProgress(offset + p.DownloadedBytes, total))), token);
                await ExtractAsync(package, cached, stage, release.Catalog, allPaths, token);
                finished += package.Source.Bytes;
            }
            var storageLocation = AppPaths.BundledCudaLocation;
            var cuda = allPaths.Where(item => item.Key.StartsWith("runtimes/cuda/", StringComparison.Ordinal)).ToArray();
            // An unavailable CUDA storage location aborts before anything is installed, but only
            // if this run produced CUDA files.
            if (cuda.Length > 0 && storageLocation.UnavailableTarget is { } missing)
                throw new IOException(LocalizationService.Get("ComponentDownloadStorageUnavailable", missing));
            var relocated = !string.Equals(storageLocation.EffectiveDirectory, AppPaths.BundledCudaDirectory, StringComparison.OrdinalIgnoreCase);
            // When relocated, CUDA files are kept from the updater because InstallRelocatedCuda
            // writes them itself; otherwise every staged file goes to the updater.
            var systemPaths = allPaths.Where(item => !relocated || !item.Key.StartsWith("runtimes/cuda/", StringComparison.Ordinal)).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            // Declining returns before anything is written and before the cache is cleared, so the
            // downloaded archives remain.
            if (systemPaths.Count > 0 && !confirmRestart()) return false;
            if (relocated && cuda.Length > 0)
                await Task.Run(() => InstallRelocatedCuda(stage, cuda, storageLocation.EffectiveDirectory, token), token);
            if (systemPaths.Count > 0) await MachineUpdateClient.InstallComponentsAsync(release, systemPaths, true, token);
            // Cached archives are deleted only after a successful install.
            foreach (var package in packages) TryDelete(Path.Combine(cache, package.CacheName));
            return systemPaths.Count > 0;
        }
        finally { DataUpdateStaging.DeleteStage(stage, cache); }
    }

    private static async Task ExtractAsync(GpuDownloadPackage package, string archivePath, string stage, SignedUpdateCatalog catalog, Dictionary<string, string> staged, CancellationToken token)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        // Catalog keys match the package by ordinal prefix and, when a file list is given, by
        // case-insensitive file name.
        var signedFiles = catalog.Files.Where(file => file.Key.StartsWith(package.Destination, StringComparison.Ordinal)
            && (package.Files is null || package.Files.Contains(Path.GetFileName(file.Key), StringComparer.OrdinalIgnoreCase))).ToArray();
        // No match, or a fixed list whose count differs from the catalog matches, means archive
        // and release disagree, so the install stops.
        if (signedFiles.Length == 0 || package.Files is not null && package.Files.Length != signedFiles.Length)
            throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIntegrity"));
        foreach (var signed in signedFiles)
        {
            // An entry is chosen by file name and exact uncompressed length, ignoring its folder
            // in the archive; more than one match makes SingleOrDefault throw
            // InvalidOperationException.
            var entry = zip.Entries.SingleOrDefault(item => item.Length == signed.Size && item.Name.Equals(Path.GetFileName(signed.Key), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIntegrity"));
            // Names follow staged.Count across all packages: 000.extracted, then 001.extracted,
            // and so on.
            var target = Path.Combine(stage, staged.Count.ToString("D3") + ".extracted");
            { await using var content = entry.Open(); await using var output = File.Create(target); await content.CopyToAsync(output, token); }
            // The preceding block has closed the write streams, so length and digest are checked
            // on the bytes actually written to disk.
            await using var input = File.OpenRead(target);
            if (input.Length != signed.Size || !signed.MatchesDigest(await SHA256.HashDataAsync(input, token)))
                throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIntegrity"));
            // Add throws if two packages supply the same catalog key.
            staged.Add(signed.Key, target);
        }
    }

    /// <summary>
    /// Copies each staged CUDA file to a payload, records sizes, checksums and its destination's
    /// current state, and applies them all in one DataUpdateTransaction.
    /// </summary>
    private static void InstallRelocatedCuda(string stage, KeyValuePair<string, string>[] files, string directory, CancellationToken token)
    {
        var entries = new List<DataPackageEntry>();
        // Rechecked on every call and also handed to the transaction, so a storage location that
        // changes mid-install stops it; keys are flattened to their file name.
        string ResolveTargetPath(string key)
        {
            if (!string.Equals(AppPaths.EffectiveBundledCudaDirectory, directory, StringComparison.OrdinalIgnoreCase))
                throw new IOException(LocalizationService.Get("ComponentDownloadStorageUnavailable", directory));
            return Path.Combine(directory, Path.GetFileName(key));
        }
        foreach (var (key, file) in files)
        {
            token.ThrowIfCancellationRequested();
            var destination = ResolveTargetPath(key);
            // Payload names use entries.Count, so 000.payload and onward sit beside the .extracted
            // files without colliding.
            var payload = Path.Combine(stage, entries.Count.ToString("D3") + ".payload");
            File.Copy(file, payload);
            entries.Add(new DataPackageEntry(key, new FileInfo(payload).Length, DataFileCrc.Compute(payload, token), null,
                destination, DataFileIdentity.Get(destination),
                File.Exists(destination) ? DataFileCrc.Compute(destination, token) : null));
        }
        // Apply, Commit and backup cleanup run in this order; a cleanup error is only logged.
        using var transaction = new DataUpdateTransaction(stage, ResolveTargetPath);
        transaction.Apply(entries);
        transaction.Commit();
        transaction.CleanupCommittedBackups(error => AppLogger.WriteRecognitionError(error));
    }
    /// <summary>
    /// Only IO and access errors are swallowed, leaving the file in place.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
