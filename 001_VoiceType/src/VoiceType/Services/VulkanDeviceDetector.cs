using System.Runtime.InteropServices;
using System.Text;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Lists Vulkan GPUs through the system Vulkan loader. The index is the device's position in the
/// loader's enumeration; software (CPU) devices are left out.
/// </summary>
public static class VulkanDeviceDetector
{
    private const int VkSuccess = 0;
    private const int InstanceCreateInfoType = 1;
    private const int CpuDeviceType = 4;
    /// <summary>
    /// VkPhysicalDeviceProperties is 824 bytes on 64-bit; deviceType sits at byte 16 and the
    /// 256-byte deviceName right after it.
    /// </summary>
    private const int PropertiesBytes = 1024;
    private const int DeviceTypeOffset = 16;
    private const int DeviceNameOffset = 20;
    private const int DeviceNameBufferLength = 256;

    [StructLayout(LayoutKind.Sequential)]
    private struct InstanceCreateInfo
    {
        internal int Type;
        internal IntPtr Next;
        internal uint Flags;
        internal IntPtr ApplicationInfo;
        internal uint EnabledLayerCount;
        internal IntPtr EnabledLayerNames;
        internal uint EnabledExtensionCount;
        internal IntPtr EnabledExtensionNames;
    }

    /// <summary>
    /// Never throws: a missing loader, no driver or any failed call gives an empty list.
    /// </summary>
    public static IReadOnlyList<GpuDeviceInfo> GetDevices()
    {
        if (!NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "vulkan-1.dll" : "libvulkan.so.1", out var loader))
            return [];

        var instance = IntPtr.Zero;
        var properties = IntPtr.Zero;
        try
        {
            var createInstance = Export<VkCreateInstance>(loader, "vkCreateInstance");
            var destroyInstance = Export<VkDestroyInstance>(loader, "vkDestroyInstance");
            var enumerateDevices = Export<VkEnumeratePhysicalDevices>(loader, "vkEnumeratePhysicalDevices");
            var getProperties = Export<VkGetPhysicalDeviceProperties>(loader, "vkGetPhysicalDeviceProperties");

            var createInfo = new InstanceCreateInfo { Type = InstanceCreateInfoType };
            if (createInstance(ref createInfo, IntPtr.Zero, out instance) != VkSuccess || instance == IntPtr.Zero)
                return [];
            try
            {
                uint count = 0;
                if (enumerateDevices(instance, ref count, null) != VkSuccess || count == 0)
                    return [];
                var handles = new IntPtr[count];
                if (enumerateDevices(instance, ref count, handles) != VkSuccess)
                    return [];

                properties = Marshal.AllocHGlobal(PropertiesBytes);
                var devices = new List<GpuDeviceInfo>();
                for (var index = 0; index < count; index++)
                {
                    getProperties(handles[index], properties);
                    if (Marshal.ReadInt32(properties, DeviceTypeOffset) == CpuDeviceType)
                        continue;
                    var name = new byte[DeviceNameBufferLength];
                    Marshal.Copy(properties + DeviceNameOffset, name, 0, name.Length);
                    var terminator = Array.IndexOf(name, (byte)0);
                    var deviceName = Encoding.UTF8.GetString(name, 0, terminator >= 0 ? terminator : name.Length).Trim();
                    devices.Add(new GpuDeviceInfo(
                        ComputeBackend.VulkanGpu,
                        index,
                        string.IsNullOrWhiteSpace(deviceName) ? $"Vulkan GPU {index}" : deviceName));
                }
                return devices;
            }
            finally
            {
                destroyInstance(instance, IntPtr.Zero);
            }
        }
        catch
        {
            return [];
        }
        finally
        {
            if (properties != IntPtr.Zero)
                Marshal.FreeHGlobal(properties);
            NativeLibrary.Free(loader);
        }
    }

    private static T Export<T>(IntPtr library, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int VkCreateInstance(ref InstanceCreateInfo createInfo, IntPtr allocator, out IntPtr instance);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void VkDestroyInstance(IntPtr instance, IntPtr allocator);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int VkEnumeratePhysicalDevices(IntPtr instance, ref uint count, [Out] IntPtr[]? devices);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void VkGetPhysicalDeviceProperties(IntPtr device, IntPtr properties);
}
