using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// RequestedDeviceIndex echoes the caller's index, so the device name is remembered under the key
/// the main window reads. NativeDeviceIndex goes to NeMo, WhisperDeviceIndex to Whisper's GPU
/// device option.
/// </summary>
internal sealed record GpuWorkerDeviceSelection(
    int RequestedDeviceIndex,
    string DeviceName,
    int NativeDeviceIndex,
    int WhisperDeviceIndex);

internal static class GpuWorkerDeviceSelector
{
    /// <summary>
    /// Runs in the worker before any native runtime loads. CPU gets no device name and no native
    /// device. A CUDA ordinal is the detector index; a Vulkan runtime may order its devices
    /// differently, so its resolved native index wins when the parent found one.
    /// </summary>
    internal static GpuWorkerDeviceSelection Prepare(
        ComputeBackend backend,
        int requestedDeviceIndex,
        string? requestedDeviceName,
        int requestedNativeDeviceIndex)
    {
        if (backend == ComputeBackend.Cpu)
            return new GpuWorkerDeviceSelection(requestedDeviceIndex, string.Empty, -1, 0);

        var deviceName = string.IsNullOrWhiteSpace(requestedDeviceName)
            ? GpuDeviceDetector.GetSelectedDevice(backend, requestedDeviceIndex)?.Name ?? string.Empty
            : requestedDeviceName;
        var nativeIndex = backend == ComputeBackend.VulkanGpu && requestedNativeDeviceIndex >= 0
            ? requestedNativeDeviceIndex
            : requestedDeviceIndex;
        return new GpuWorkerDeviceSelection(requestedDeviceIndex, deviceName, nativeIndex, nativeIndex);
    }
}
