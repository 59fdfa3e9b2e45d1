/*
 * Snapshots the settings in effect when the session started, so saved settings can be compared
 * against them later. RequiresRestart returns true when the interface language (compared
 * case-insensitively), the backend, the model or the GPU index for the session's backend differs.
 */
using System;

namespace VoiceType.Models;

internal sealed class SessionSettings
{
    public SessionSettings(AppSettings settings)
    {
        InterfaceLanguage = settings.InterfaceLanguage;
        ComputeBackend = settings.ComputeBackend;
        SpeechModel = settings.SpeechModel;
        CudaGpuDeviceIndex = settings.CudaGpuDeviceIndex;
        VulkanGpuDeviceIndex = settings.VulkanGpuDeviceIndex;
    }

    internal string InterfaceLanguage { get; }

    internal ComputeBackend ComputeBackend { get; }

    internal SpeechModel SpeechModel { get; }

    private int CudaGpuDeviceIndex { get; }

    private int VulkanGpuDeviceIndex { get; }

    /// <summary>
    /// Backends other than NvidiaGpu and VulkanGpu have no device index here, so they map to 0.
    /// </summary>
    internal int GetGpuDeviceIndex(ComputeBackend backend)
    {
        return backend switch
        {
            ComputeBackend.NvidiaGpu => CudaGpuDeviceIndex,
            ComputeBackend.VulkanGpu => VulkanGpuDeviceIndex,
            _ => 0
        };
    }

    internal bool RequiresRestart(AppSettings saved)
    {
        // Only the session backend's index is compared, so changing just the other GPU backend's
        // index does not require a restart.
        return !string.Equals(InterfaceLanguage, saved.InterfaceLanguage, StringComparison.OrdinalIgnoreCase)
               || ComputeBackend != saved.ComputeBackend
               || SpeechModel != saved.SpeechModel
               || GetGpuDeviceIndex(ComputeBackend) != saved.GetGpuDeviceIndex(ComputeBackend);
    }
}
