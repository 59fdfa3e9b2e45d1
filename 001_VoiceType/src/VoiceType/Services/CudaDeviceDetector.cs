/*
 * Finds NVIDIA GPUs by loading the CUDA driver library at run time and calling its driver API
 * through delegates, so nothing links to CUDA statically. HasDriverLibrary is a cheap file check,
 * while GetDevices runs the real query and turns every failure into an empty list.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VoiceType.Models;

namespace VoiceType.Services;

public static class CudaDeviceDetector
{
    private const int CudaSuccess = 0;
    private const int DeviceNameBufferLength = 256;

    /// <summary>
    /// Only checks that the driver DLL exists in the Windows system directory without loading it.
    /// Any exception during the lookup yields false.
    /// </summary>
    public static bool HasDriverLibrary()
    {
        try
        {
            return File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"));
        }
        catch
        {
            return false;
        }
    }

    public static IReadOnlyList<GpuDeviceInfo> GetDevices()
    {
        if (!NativeLibrary.TryLoad("nvcuda.dll", out var driverModule))
            return [];

        try
        {
            var cuInit = Marshal.GetDelegateForFunctionPointer<CuInit>(
                NativeLibrary.GetExport(driverModule, "cuInit"));
            var cuDeviceGetCount = Marshal.GetDelegateForFunctionPointer<CuDeviceGetCount>(
                NativeLibrary.GetExport(driverModule, "cuDeviceGetCount"));
            var cuDeviceGetName = Marshal.GetDelegateForFunctionPointer<CuDeviceGetName>(
                NativeLibrary.GetExport(driverModule, "cuDeviceGetName"));

            // The short-circuit order matters: cuInit must succeed before devices are counted, and
            // a zero or negative count returns an empty list. A missing export above throws and is
            // caught below.
            if (cuInit(0) != CudaSuccess || cuDeviceGetCount(out var deviceCount) != CudaSuccess || deviceCount <= 0)
                return [];

            var devices = new List<GpuDeviceInfo>(deviceCount);
            for (var deviceOrdinal = 0; deviceOrdinal < deviceCount; deviceOrdinal++)
            {
                var name = new byte[DeviceNameBufferLength];
                // A device whose name query fails is skipped, so the list can have gaps, while
                // each entry keeps its real CUDA ordinal.
                if (cuDeviceGetName(name, name.Length, deviceOrdinal) != CudaSuccess)
                    continue;

                // The name ends at the first zero byte, or uses the whole buffer if none is found.
                // A blank name for ordinal 1 becomes "NVIDIA GPU 1".
                var terminator = Array.IndexOf(name, (byte)0);
                var nameLength = terminator >= 0 ? terminator : name.Length;
                var deviceName = Encoding.UTF8.GetString(name, 0, nameLength).Trim();
                devices.Add(new GpuDeviceInfo(
                    ComputeBackend.NvidiaGpu,
                    deviceOrdinal,
                    string.IsNullOrWhiteSpace(deviceName) ? $"NVIDIA GPU {deviceOrdinal}" : deviceName));
            }

            return devices;
        }
        catch
        {
            return [];
        }
        finally
        {
            NativeLibrary.Free(driverModule);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CuInit(uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CuDeviceGetCount(out int count);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CuDeviceGetName([Out] byte[] name, int length, int device);
}
