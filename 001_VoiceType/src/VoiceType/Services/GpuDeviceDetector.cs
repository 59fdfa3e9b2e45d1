/*
 * Keeps one cached device list per GPU backend under a shared lock. It also stores the last
 * reported device name in a text file per backend and index, so a name can be shown before
 * detection runs. Lookups fall back to the first detected device when the requested index is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VoiceType.Models;

namespace VoiceType.Services;

public static class GpuDeviceDetector
{
    private static readonly object SyncRoot = new();
    private static IReadOnlyList<GpuDeviceInfo>? _cudaDevices;
    private static IReadOnlyList<GpuDeviceInfo>? _vulkanDevices;

    /// <summary>
    /// Any read error falls back to a generic label; file content is returned as it stands.
    /// </summary>
    public static string GetPassiveDisplayName(ComputeBackend backend, int index)
    {
        try
        {
            var path = Path.Combine(AppPaths.UserDataDirectory, $"gpu-name-{backend}-{index}.txt");
            if (File.Exists(path)) return File.ReadAllText(path);
        }
        catch { }
        return backend == ComputeBackend.NvidiaGpu ? "NVIDIA GPU (CUDA)" : "GPU (Vulkan)";
    }

    /// <summary>Stores the device name so that after a restart it can be shown without waiting for the native runtime to load.</summary>
    public static void RememberDevice(RecognitionWorkerResult result)
    {
        if (string.IsNullOrWhiteSpace(result.GpuDeviceName)) return;
        try
        {
            var path = Path.Combine(AppPaths.UserDataDirectory, $"gpu-name-{result.Backend}-{result.GpuDeviceIndex}.txt");
            // Rewrites only when the stored name differs.
            if (!File.Exists(path) || File.ReadAllText(path) != result.GpuDeviceName)
                File.WriteAllText(path, result.GpuDeviceName);
        }
        catch { }
    }

    public static IReadOnlyList<GpuDeviceInfo> GetDevices(ComputeBackend backend, bool refresh = false)
    {
        lock (SyncRoot)
        {
            // refresh or an empty cache runs the detector and stores its result; any other backend
            // gets an empty list.
            return backend switch
            {
                ComputeBackend.NvidiaGpu => refresh || _cudaDevices is null ? _cudaDevices = CudaDeviceDetector.GetDevices() : _cudaDevices,
                ComputeBackend.VulkanGpu => refresh || _vulkanDevices is null ? _vulkanDevices = VulkanDeviceDetector.GetDevices() : _vulkanDevices,
                _ => Array.Empty<GpuDeviceInfo>()
            };
        }
    }

    public static GpuDeviceInfo? GetSelectedDevice(ComputeBackend backend, int requestedIndex)
    {
        var devices = GetDevices(backend);
        // With devices 0 and 1 and a request for 5, device 0 is returned; with no devices, null.
        return devices.FirstOrDefault(device => device.Index == requestedIndex) ?? devices.FirstOrDefault();
    }

    /// <summary>
    /// Falls back to 0 when no device exists.
    /// </summary>
    public static int NormalizeDeviceIndex(ComputeBackend backend, int requestedIndex)
        => GetSelectedDevice(backend, requestedIndex)?.Index ?? 0;
}
