/*
 * Picks one native Whisper runtime (CPU, CUDA or Vulkan), loads it into the process and sends
 * Whisper.net's "libwhisper" imports to it. The public entry points treat an unusable GPU in
 * different ways: recognition quietly falls back to CPU, the benchmark throws, and the worker
 * retries device detection before it throws. Each of them ends in ConfigureRuntime. That method
 * loads the ggml dependencies from the runtime's folder, loads the main library last, installs the
 * resolver once, and records the choice in RuntimeOptions and _effectiveBackend. The static fields
 * are process-wide state, and once a library is loaded no other runtime path can be configured.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VoiceType.Models;
using Whisper.net.LibraryLoader;

namespace VoiceType.Services;

/// <summary>
/// Выбирает нативную runtime-библиотеку Whisper на основе настроек и выполняет
/// надёжный fallback на CPU, если GPU недоступен (драйвер, библиотека, VRAM).
/// </summary>
public static class WhisperRuntimeConfigurator
{
    /// <summary>
    /// Load order for optional dependencies in the runtime's folder. Names missing from that folder
    /// are skipped, and each one that is found is loaded before the main library.
    /// </summary>
    private static readonly string[] NativeDependencyOrder =
    [
        "ggml-base-whisper.dll",
        "ggml-cpu-whisper.dll",
        "ggml-blas-whisper.dll",
        "ggml-metal-whisper.dll",
        "ggml-cuda-whisper.dll",
        "ggml-vulkan-whisper.dll",
        "ggml-whisper.dll"
    ];
    /// <summary>
    /// Handles of the dependencies loaded so far. Nothing in this class frees them, so they stay
    /// loaded for the life of the process.
    /// </summary>
    private static readonly List<nint> NativeDependencyHandles = [];
    private static ComputeBackend? _effectiveBackend;
    private static string? _configuredLibraryPath;
    /// <summary>
    /// Non-zero once the main library is loaded. It blocks a second runtime from loading, and the
    /// resolver returns it for "libwhisper".
    /// </summary>
    private static nint _configuredLibraryHandle;
    /// <summary>
    /// Guards the single SetDllImportResolver call, because .NET rejects a second resolver for the
    /// same assembly.
    /// </summary>
    private static bool _resolverConfigured;

    /// <summary>Последний успешно настроенный режим для этапа распознавания.</summary>
    public static ComputeBackend EffectiveBackend => _effectiveBackend ?? ComputeBackend.Cpu;

    /// <summary>
    /// Подготавливает runtime к распознаванию. Без выбранного GPU или при
    /// недоступности NVIDIA CUDA и Vulkan принудительно переходит в CPU-режим, чтобы
    /// речевой результат не терялся из-за нативного сбоя GPU-библиотеки.
    /// </summary>
    public static ComputeBackend PrepareForRecognition(ComputeBackend backend)
    {
        // && binds tighter than ||, so the test reads (NVIDIA and no usable CUDA) or (Vulkan and
        // no usable Vulkan). For example, NvidiaGpu on a machine with no detected NVIDIA device
        // becomes Cpu, while Cpu passes through unchanged.
        var effective = backend;
        if (backend == ComputeBackend.NvidiaGpu && !IsCudaRuntimeAvailable() ||
            backend == ComputeBackend.VulkanGpu && !IsVulkanRuntimeAvailable())
        {
            effective = ComputeBackend.Cpu;
        }

        ConfigureRuntime(effective);
        return effective;
    }

    /// <summary>Третий этап первого запуска использует тот backend, который действительно загружается в процесс.</summary>
    public static void ConfigureForBenchmark(ComputeBackend backend)
    {
        // Unlike PrepareForRecognition, the benchmark never falls back: a GPU choice with no
        // detected device throws. Only device detection is checked here; a missing library file is
        // reported later by ConfigureRuntime.
        if (backend == ComputeBackend.NvidiaGpu &&
            GpuDeviceDetector.GetDevices(ComputeBackend.NvidiaGpu).Count == 0)
        {
            throw new InvalidOperationException(
                "NVIDIA CUDA недоступна: не найдено совместимое устройство, драйвер или runtime-библиотека.");
        }

        if (backend == ComputeBackend.VulkanGpu &&
            GpuDeviceDetector.GetDevices(ComputeBackend.VulkanGpu).Count == 0)
        {
            throw new InvalidOperationException(
                "Vulkan недоступен: не найдено совместимое GPU, драйвер или runtime-библиотека.");
        }

        ConfigureRuntime(backend);
    }

    /// <summary>
    /// Третий этап проверяет переносимый Vulkan backend даже в mixed-GPU системе.
    /// Распознавание остаётся с auto, но WhisperFactory создаётся только в своей one-shot subprocess-команде.
    /// </summary>
    internal static void ConfigureForVulkanProbe()
    {
        ConfigureRuntime(ComputeBackend.VulkanGpu);
    }

    /// <summary>
    /// Настройки выбираются всегда, но дочерний процесс распознавания может запуститься
    /// до появления GPU-драйвера в PATH. Для GPU-режима выполняется короткий ограниченный
    /// повтор обнаружения; после его успешного завершения WhisperFactory сможет выбрать устройство.
    /// </summary>
    public static async Task ConfigureForRecognitionWorkerAsync(ComputeBackend backend, CancellationToken cancellationToken = default)
    {
        if (backend == ComputeBackend.Cpu)
        {
            ConfigureRuntime(backend);
            return;
        }

        // Tries detection up to five times with four 300 ms pauses between tries, so a GPU that
        // appears within about 1.2 s plus detection time is still used. From the second attempt
        // on, the detector gets true as its second argument. Cancellation is checked before each
        // attempt and also ends a pending delay.
        const int maxAttempts = 5;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var deviceAvailable = backend switch
            {
                ComputeBackend.NvidiaGpu => GpuDeviceDetector.GetDevices(ComputeBackend.NvidiaGpu, attempt > 1).Count > 0,
                ComputeBackend.VulkanGpu => GpuDeviceDetector.GetDevices(ComputeBackend.VulkanGpu, attempt > 1).Count > 0,
                _ => false
            };
            if (deviceAvailable)
            {
                ConfigureRuntime(backend);
                return;
            }

            if (attempt < maxAttempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(300), cancellationToken);
            }
        }

        // Reached only when no attempt found a device; the worker then fails instead of running on
        // CPU.
        var message = backend switch
        {
            ComputeBackend.NvidiaGpu => "NVIDIA CUDA недоступна: видеокарта не ответила после повторного обнаружения, либо отсутствует драйвер или runtime-библиотека.",
            ComputeBackend.VulkanGpu => "Vulkan недоступен: GPU не ответил после повторного обнаружения, либо отсутствует драйвер или runtime-библиотека.",
            _ => "CPU-runtime Whisper недоступен."
        };
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Maps the requested backend to a label; any value other than Cpu and VulkanGpu is shown as
    /// CUDA.
    /// </summary>
    public static string GetConfiguredDisplayName(ComputeBackend backend) => backend switch
    {
        ComputeBackend.Cpu => "Процессор (CPU)",
        ComputeBackend.VulkanGpu => "AMD / Intel Vulkan",
        _ => "NVIDIA CUDA"
    };

    public static string GetActiveDisplayName()
    {
        // Prefers RuntimeOptions.LoadedLibrary, which ConfigureRuntime sets, and falls back to
        // _effectiveBackend, which reads "not chosen yet" before any configuration.
        if (RuntimeOptions.LoadedLibrary is { } loaded)
        {
            return loaded switch
            {
                RuntimeLibrary.Cuda => "NVIDIA CUDA",
                RuntimeLibrary.Cuda12 => "NVIDIA CUDA 12",
                RuntimeLibrary.Vulkan => "Vulkan GPU",
                RuntimeLibrary.Cpu => "процессор CPU",
                RuntimeLibrary.CpuNoAvx => "процессор CPU (без AVX)",
                _ => RuntimeOptions.LoadedLibrary.ToString() ?? "неизвестно"
            };
        }

        return _effectiveBackend switch
        {
            ComputeBackend.NvidiaGpu => "NVIDIA CUDA",
            ComputeBackend.VulkanGpu => "Vulkan GPU",
            ComputeBackend.Cpu => "процессор CPU",
            _ => "ещё не выбран"
        };
    }

    /// <summary>
    /// Uses the same priority as GetActiveDisplayName but returns the RuntimeLibrary enum name,
    /// e.g. "Vulkan"; with nothing configured it returns "Unknown".
    /// </summary>
    public static string? GetActiveRuntimeIdentifier()
        => RuntimeOptions.LoadedLibrary?.ToString()
        ?? _effectiveBackend switch
        {
            ComputeBackend.NvidiaGpu => RuntimeLibrary.Cuda.ToString(),
            ComputeBackend.VulkanGpu => RuntimeLibrary.Vulkan.ToString(),
            ComputeBackend.Cpu => RuntimeLibrary.Cpu.ToString(),
            _ => "Unknown"
        };

    private static void ConfigureRuntime(ComputeBackend backend)
    {
        AppPaths.ConfigureNativeLibrarySearchPath(backend);
        var libraryPath = AppPaths.GetWhisperLibraryPath(backend);
        // Throws FileNotFoundException carrying the path when the runtime file is absent, before
        // any library is loaded or any option is changed.
        if (!File.Exists(libraryPath))
        {
            throw new FileNotFoundException(
                "Нативная библиотека Whisper для режима " + backend + " не найдена.", libraryPath);
        }

        // Зависимости ggml загружаются строго по порядку из каталога выбранного runtime,
        // а основная библиотека грузится последней и регистрируется через DllImportResolver.
        LoadOrganizedNativeRuntime(libraryPath);
        // LibraryPath is cleared, the library order is narrowed to the single chosen runtime, and
        // LoadedLibrary is set, so Whisper.net's options match the library already loaded. The
        // actual name lookup is answered by the resolver.
        RuntimeOptions.LibraryPath = null;
        RuntimeOptions.RuntimeLibraryOrder = backend switch
        {
            ComputeBackend.Cpu => new List<RuntimeLibrary> { RuntimeLibrary.Cpu },
            ComputeBackend.VulkanGpu => new List<RuntimeLibrary> { RuntimeLibrary.Vulkan },
            _ => new List<RuntimeLibrary> { RuntimeLibrary.Cuda }
        };
        RuntimeOptions.LoadedLibrary = backend switch
        {
            ComputeBackend.Cpu => RuntimeLibrary.Cpu,
            ComputeBackend.VulkanGpu => RuntimeLibrary.Vulkan,
            _ => RuntimeLibrary.Cuda
        };
        // Set only after loading succeeds, so EffectiveBackend keeps its previous value (or Cpu)
        // if any step above throws.
        _effectiveBackend = backend;
    }

    private static void LoadOrganizedNativeRuntime(string libraryPath)
    {
        // The full path is compared case-insensitively, so calling again with the same runtime
        // returns early. A different runtime in the same process throws; for example, CPU after
        // CUDA fails.
        var fullPath = Path.GetFullPath(libraryPath);
        if (_configuredLibraryHandle != IntPtr.Zero)
        {
            if (!fullPath.Equals(_configuredLibraryPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("В одном процессе нельзя переключить уже загруженный Whisper runtime.");
            }

            return;
        }

        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidDataException("Не удалось определить каталог Whisper runtime.");
        foreach (var dependency in NativeDependencyOrder)
        {
            var dependencyPath = Path.Combine(directory, dependency);
            if (File.Exists(dependencyPath))
            {
                // NativeLibrary.Load throws if a file that exists cannot be loaded. Earlier
                // handles then stay in the list and _configuredLibraryHandle stays zero.
                NativeDependencyHandles.Add(NativeLibrary.Load(dependencyPath));
            }
        }

        // If the main Load below throws, the handle stays zero, so a later call starts over and
        // adds the dependency handles to the list again.
        _configuredLibraryPath = fullPath;
        _configuredLibraryHandle = NativeLibrary.Load(fullPath);
        ConfigureDllImportResolver();
    }

    private static void ConfigureDllImportResolver()
    {
        if (_resolverConfigured)
        {
            return;
        }

        // The resolver answers only for "libwhisper" and returns the stored handle. For any other
        // name it returns IntPtr.Zero, which lets .NET fall back to its default probing. It reads
        // the field on every call, so a Whisper import while the handle is zero throws
        // DllNotFoundException.
        NativeLibrary.SetDllImportResolver(typeof(RuntimeOptions).Assembly, (libraryName, _, _) =>
        {
            if (!string.Equals(libraryName, "libwhisper", StringComparison.OrdinalIgnoreCase))
            {
                return IntPtr.Zero;
            }

            if (_configuredLibraryHandle == IntPtr.Zero)
            {
                throw new DllNotFoundException("Нативная библиотека Whisper ещё не загружена.");
            }

            return _configuredLibraryHandle;
        });
        _resolverConfigured = true;
    }

    /// <summary>
    /// A backend counts as available only when a device is detected and its runtime file loads. The
    /// backend's search path is set first so that the trial load runs with it.
    /// </summary>
    private static bool IsCudaRuntimeAvailable(bool refreshDevices = false)
    {
        AppPaths.ConfigureNativeLibrarySearchPath(ComputeBackend.NvidiaGpu);
        var devices = GpuDeviceDetector.GetDevices(ComputeBackend.NvidiaGpu, refreshDevices);
        return devices.Count > 0 && CanLoadRuntimeLibrary(ComputeBackend.NvidiaGpu);
    }

    private static bool IsVulkanRuntimeAvailable(bool refreshDevices = false)
    {
        AppPaths.ConfigureNativeLibrarySearchPath(ComputeBackend.VulkanGpu);
        var devices = GpuDeviceDetector.GetDevices(ComputeBackend.VulkanGpu, refreshDevices);
        return devices.Count > 0 && CanLoadRuntimeLibrary(ComputeBackend.VulkanGpu);
    }

    private static bool CanLoadRuntimeLibrary(ComputeBackend backend)
    {
        var libraryPath = AppPaths.GetWhisperLibraryPath(backend);
        if (!File.Exists(libraryPath))
        {
            return false;
        }

        // Trial load whose handle is freed at once: a passing check leaves nothing loaded and
        // shows only that the file could be loaded.
        if (!NativeLibrary.TryLoad(libraryPath, out nint handle))
        {
            return false;
        }

        try
        {
            return true;
        }
        finally
        {
            NativeLibrary.Free(handle);
        }
    }
}
