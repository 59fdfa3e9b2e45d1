using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Picks the compute backend on the first start, and again whenever the saved GPU backend has no
/// device any more: CUDA when an NVIDIA device is present, else Vulkan, else the processor. It
/// runs before AppSettingsService.Session is first read, so the session sees the choice.
/// </summary>
public static class InitialComputeBackendSelector
{
    public static void EnsureAvailableSelection(AppSettingsService settingsService)
    {
        var current = settingsService.Current;
        if (current.ComputeBackendAutoSelectionCompleted && IsAvailable(current.ComputeBackend))
            return;

        var backend = IsAvailable(ComputeBackend.NvidiaGpu) ? ComputeBackend.NvidiaGpu
            : IsAvailable(ComputeBackend.VulkanGpu) ? ComputeBackend.VulkanGpu
            : ComputeBackend.Cpu;
        settingsService.Save(current with
        {
            ComputeBackend = backend,
            ComputeBackendAutoSelectionCompleted = true,
            CudaGpuDeviceIndex = GpuDeviceDetector.NormalizeDeviceIndex(ComputeBackend.NvidiaGpu, current.CudaGpuDeviceIndex),
            VulkanGpuDeviceIndex = GpuDeviceDetector.NormalizeDeviceIndex(ComputeBackend.VulkanGpu, current.VulkanGpuDeviceIndex)
        });
    }

    private static bool IsAvailable(ComputeBackend backend)
        => backend == ComputeBackend.Cpu || GpuDeviceDetector.GetDevices(backend).Count > 0;
}
