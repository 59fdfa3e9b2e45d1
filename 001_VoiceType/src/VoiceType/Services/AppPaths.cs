/*
 * Resolves every file and directory location the application uses from three roots: the
 * executable's folder, a per-user data folder and a machine-wide data folder. Test runs redirect
 * the two data roots into a temporary directory. Most paths are static properties computed once,
 * top to bottom, when the class is first touched, so an initializer may only read properties
 * declared above it. The model, CUDA and VAD storage locations are instead recomputed on every
 * read. EnsureDataDirectories creates the per-user folders, and ConfigureNativeLibrarySearchPath
 * reorders the process PATH so the chosen backend's native directories are searched first.
 */
using System.IO;
using VoiceType.Models;

namespace VoiceType.Services;

public static class AppPaths
{
    /// <summary>
    /// Declared first because the properties below and ResolveWhisperDirectory combine it; static
    /// initializers run in order, so moving it lower would make Path.Combine receive null and
    /// throw.
    /// </summary>
    public static string ApplicationDirectory { get; } = ResolveApplicationDirectory();
    /// <summary>
    /// ResolveCommonDataDirectory reads this value in test runs, so it must stay above
    /// CommonDataDirectory.
    /// </summary>
    public static string UserDataDirectory { get; } = ResolveUserDataDirectory();
    public static string CommonDataDirectory { get; } = ResolveCommonDataDirectory();
    public static string ConfigDirectory { get; } = Path.Combine(UserDataDirectory, "Config");
    public static string LogsDirectory { get; } = Path.Combine(UserDataDirectory, "Logs");
    public static string HistoryDirectory { get; } = Path.Combine(UserDataDirectory, "History");
    public static string RecordingsDirectory { get; } = Path.Combine(UserDataDirectory, "Recordings");
    public static string DictationHistoryFilePath { get; } = Path.Combine(HistoryDirectory, "dictations.json");
    public static string ModelsDirectory { get; } = Path.Combine(CommonDataDirectory, "Models");
    public static string BundledCudaDirectory { get; } = Path.Combine(ApplicationDirectory, "runtimes", "cuda");

    /// <summary>
    /// Evaluated on each read and not cached, so a relocation made while running is seen by the
    /// next caller.
    /// </summary>
    public static StorageDirectoryResolution ModelsLocation =>
        RelocatedStorageResolver.ResolveSpeechModels(ModelsDirectory, CommonDataDirectory);

    public static string EffectiveModelsDirectory => ModelsLocation.EffectiveDirectory;

    public static StorageDirectoryResolution BundledCudaLocation =>
        RelocatedStorageResolver.ResolveCudaRuntime(BundledCudaDirectory, CommonDataDirectory);

    public static string EffectiveBundledCudaDirectory => BundledCudaLocation.EffectiveDirectory;

    public static StorageDirectoryResolution VadLocation => ResolveVadLocation();

    /// <summary>
    /// Uses the resolved VAD location unless that location reports no unavailable target, holds no
    /// model file, and the folder shipped beside the executable does hold one; in that case the
    /// bundled folder is returned for both directory arguments. Example: nothing under the common
    /// data folder but the model in ApplicationDirectory\Data\Vad means the model loads from the
    /// application folder.
    /// </summary>
    private static StorageDirectoryResolution ResolveVadLocation()
    {
        StorageDirectoryResolution current = RelocatedStorageResolver.ResolveVoiceActivity(VadDirectory, CommonDataDirectory);
        string bundledDirectory = Path.Combine(ApplicationDirectory, "Data", "Vad");
        bool currentModelExists = File.Exists(Path.Combine(current.EffectiveDirectory, "ggml-silero-v6.2.0.bin"));
        return current.UnavailableTarget is null && !currentModelExists
            && File.Exists(Path.Combine(bundledDirectory, "ggml-silero-v6.2.0.bin"))
            ? new StorageDirectoryResolution(bundledDirectory, bundledDirectory, false, false)
            : current;
    }
    public static string EffectiveVadDirectory => VadLocation.EffectiveDirectory;
    /// <summary>
    /// Each read re-runs ResolveVadLocation and its file checks.
    /// </summary>
    public static string VadModelPath => Path.Combine(EffectiveVadDirectory, "ggml-silero-v6.2.0.bin");

    /// <summary>
    /// Any backend other than NvidiaGpu and VulkanGpu, including Cpu, maps to the cpu subfolder;
    /// the returned directory is not checked for existence.
    /// </summary>
    public static string GetNemoSpeechDirectory(ComputeBackend backend)
    {
        string component = backend switch
        {
            ComputeBackend.NvidiaGpu => "cuda",
            ComputeBackend.VulkanGpu => "vulkan",
            _ => "cpu"
        };
        return Path.Combine(ApplicationDirectory, "runtimes", "nemo-speech", component);
    }
    public static string SettingsFilePath { get; } = Path.Combine(ConfigDirectory, "VoiceType.ini");
    /// <summary>
    /// These locations are used only at start-up in AppSettingsService: the adjacent INI is copied,
    /// and the two JSON files are read and then deleted.
    /// </summary>
    public static string LegacyAdjacentSettingsFilePath { get; } = Path.Combine(ApplicationDirectory, "VoiceType.ini");
    public static string LegacySettingsFilePath { get; } = Path.Combine(ApplicationDirectory, "Data", "Config", "settings.json");
    public static string UserProfileLegacySettingsFilePath { get; } = Path.Combine(ConfigDirectory, "settings.json");
    public static string UpdatesDirectory { get; } = Path.Combine(UserDataDirectory, "Updates");
    internal static string ComponentDownloadsDirectory { get; } = Path.Combine(UpdatesDirectory, "Components");
    public static string BenchmarkWorkDirectory { get; } = Path.Combine(UserDataDirectory, "BenchmarkResults");
    public static string LastBenchmarkReportPath { get; } = Path.Combine(BenchmarkWorkDirectory, "last-benchmark.json");
    public static string BenchmarkAudioPath { get; } = Path.Combine(ApplicationDirectory, "Data", "Benchmark", "benchmark-ru.wav");
    /// <summary>
    /// Declared below VadLocation, which reads it; no static initializer reads VadLocation, so it
    /// always sees this value already set.
    /// </summary>
    public static string VadDirectory { get; } = Path.Combine(CommonDataDirectory, "Data", "Vad");
    public static string SharedDictionariesDirectory { get; } = Path.Combine(CommonDataDirectory, "Data", "Dictionaries");
    public static string BundledDictionariesDirectory { get; } = Path.Combine(ApplicationDirectory, "Data", "Dictionaries");
    public static string UserDictionariesDirectory { get; } = Path.Combine(UserDataDirectory, "Dictionaries");
    public static string CustomDictionaryPath { get; } = Path.Combine(UserDictionariesDirectory, "CustomDictionary.txt");

    /// <summary>
    /// Creates only the per-user folders; CreateDirectory does nothing for an existing folder and
    /// also creates missing parents, so repeated calls have no further effect.
    /// </summary>
    public static void EnsureDataDirectories()
    {
        Directory.CreateDirectory(UserDataDirectory);
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(HistoryDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
        Directory.CreateDirectory(BenchmarkWorkDirectory);
        Directory.CreateDirectory(UserDictionariesDirectory);
    }

    /// <summary>
    /// Strips any directory and extension before the lookup, so "C:\x\ru.dic" and "ru.txt" both ask
    /// the store for "ru".
    /// </summary>
    public static string GetDictionaryPath(string fileName) =>
        SharedDictionaryStore.Default.GetDictionaryPath(Path.GetFileNameWithoutExtension(fileName));

    /// <summary>
    /// Resolved once at type initialization, so a whisper.dll placed in runtimes\whisper later is
    /// picked up only after a restart.
    /// </summary>
    public static string CpuWhisperDirectory { get; } = ResolveWhisperDirectory(ComputeBackend.Cpu);
    public static string CudaWhisperDirectory { get; } = ResolveWhisperDirectory(ComputeBackend.NvidiaGpu);
    public static string VulkanWhisperDirectory { get; } = ResolveWhisperDirectory(ComputeBackend.VulkanGpu);

    /// <summary>
    /// Maps the backend the same way as ConfigureNativeLibrarySearchPath, so the library path and
    /// the PATH entries name the same folder; the file itself is not checked.
    /// </summary>
    public static string GetWhisperLibraryPath(ComputeBackend backend)
    {
        string directory = backend switch
        {
            ComputeBackend.NvidiaGpu => CudaWhisperDirectory,
            ComputeBackend.VulkanGpu => VulkanWhisperDirectory,
            _ => CpuWhisperDirectory
        };
        return Path.Combine(directory, "whisper.dll");
    }

    /// <summary>
    /// Unlike the location properties above, the CUDA selection is made once; its initializer reads
    /// BundledCudaDirectory and CommonDataDirectory, both declared earlier.
    /// </summary>
    public static CudaRuntimeSelection CudaRuntime { get; } =
        CudaRuntimeSelector.Select(ApplicationDirectory, EffectiveBundledCudaDirectory);
    public static string CudaDirectory => CudaRuntime.Directory;

    /// <summary>
    /// Puts the backend's existing directories at the front of this process's PATH and drops their
    /// later copies; PATH stays untouched when none of them exists. Example: NvidiaGpu, no whisper
    /// cuda folder, CudaDirectory C:\cuda existing, PATH "C:\a;;C:\cuda;c:\CUDA" gives
    /// "C:\cuda;C:\a".
    /// </summary>
    public static void ConfigureNativeLibrarySearchPath(ComputeBackend backend)
    {
        string[] preferredDirectories = backend switch
        {
            ComputeBackend.NvidiaGpu => [CudaWhisperDirectory, CudaDirectory],
            ComputeBackend.VulkanGpu => [VulkanWhisperDirectory],
            _ => [CpuWhisperDirectory]
        };
        // Distinct keeps a folder that appears twice in the list from being added twice.
        string[] existingPreferredDirectories = preferredDirectories
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (existingPreferredDirectories.Length == 0)
        {
            return;
        }

        // Entries are compared as whole strings ignoring case, so "C:\cuda\" with a trailing
        // separator stays alongside "C:\cuda"; only the process-level variable is changed.
        string[] entries = (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process)
            ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IEnumerable<string> remainingEntries = entries.Where(directory => !existingPreferredDirectories.Contains(directory, StringComparer.OrdinalIgnoreCase));
        string path = string.Join(';', existingPreferredDirectories.Concat(remainingEntries));
        Environment.SetEnvironmentVariable("PATH", path, EnvironmentVariableTarget.Process);
    }

    /// <summary>
    /// Preference order: the folder passed to a health-check invocation, then the running
    /// executable's folder, then AppContext.BaseDirectory. The dotnet host is skipped because under
    /// "dotnet VoiceType.dll" ProcessPath names the host, not the app; trailing separators are
    /// trimmed so combined paths compare consistently.
    /// </summary>
    private static string ResolveApplicationDirectory()
    {
        string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        if (InstallationHealthCheck.IsInvocation(args))
        {
            // args[1] is the second argument after the executable; only the primary separator is
            // trimmed here.
            return Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
        }

        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) &&
            !string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            string? processDirectory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(processDirectory))
            {
                return processDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// In a test run with a configured directory, accepts it only when its parent is a folder
    /// starting with VoiceType-Tests- directly under the temp path, and throws for any other
    /// location. Example: temp C:\T\ accepts C:\T\VoiceType-Tests-1\User but throws for C:\T\User
    /// or C:\T\VoiceType-Tests-1\a\User.
    /// </summary>
    private static string ResolveUserDataDirectory()
    {
        if (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name == "VoiceType.Tests" &&
            AppContext.GetData("VoiceType.Tests.UserDataDirectory") is string testData)
        {
            string full = Path.GetFullPath(testData);
            string? parent = Path.GetDirectoryName(full);
            bool dedicated = parent is not null &&
                Path.GetDirectoryName(parent) == Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) &&
                Path.GetFileName(parent).StartsWith("VoiceType-Tests-", StringComparison.Ordinal);
            return dedicated ? full : throw new InvalidOperationException("Test user data must stay in its dedicated temporary directory.");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VoiceType");
    }

    /// <summary>
    /// A test run whose user data is redirected keeps the common data beside it, in the same
    /// dedicated temporary directory, so a test cannot write into the machine's shared folder.
    /// </summary>
    private static string ResolveCommonDataDirectory() =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name == "VoiceType.Tests" &&
        AppContext.GetData("VoiceType.Tests.UserDataDirectory") is string
            ? Path.Combine(Path.GetDirectoryName(UserDataDirectory)!, "CommonData")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VoiceType");

    /// <summary>
    /// Prefers runtimes\whisper\&lt;backend&gt; when it contains whisper.dll; otherwise returns a
    /// per-backend folder under runtimes without checking that it exists.
    /// </summary>
    private static string ResolveWhisperDirectory(ComputeBackend backend)
    {
        string component = backend switch
        {
            ComputeBackend.NvidiaGpu => "cuda",
            ComputeBackend.VulkanGpu => "vulkan",
            _ => "cpu"
        };

        string currentDirectory = Path.Combine(ApplicationDirectory, "runtimes", "whisper", component);
        if (File.Exists(Path.Combine(currentDirectory, "whisper.dll")))
        {
            return currentDirectory;
        }

        return backend switch
        {
            ComputeBackend.NvidiaGpu => Path.Combine(ApplicationDirectory, "runtimes", "cuda", "win-x64"),
            ComputeBackend.VulkanGpu => Path.Combine(ApplicationDirectory, "runtimes", "vulkan", "win-x64"),
            _ => Path.Combine(ApplicationDirectory, "runtimes", "win-x64")
        };
    }
}
