/*
 * Reads a GPU's video memory budget from DXGI by matching adapter descriptions against a given
 * device name. It creates a DXGI factory and walks its adapters through raw COM method-table
 * calls. For the single adapter whose normalized name matches, it queries IDXGIAdapter3 for
 * current budget and usage. A failure, an ambiguous name or a non-Windows host yields null instead
 * of a guess, and each COM pointer is released in a finally block.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace VoiceType.Services;

/// <summary>Read through public Windows interfaces only; no NVML or CUDA vendor library is loaded.</summary>
internal readonly record struct GpuMemoryBudget(ulong DedicatedBytes, ulong ProcessBudgetBytes, ulong ProcessUsageBytes)
{
    /// <summary>
    /// Clamps to zero when usage meets or exceeds the budget; a budget of 8 GiB with 3 GiB in use
    /// gives 5 GiB.
    /// </summary>
    internal ulong AvailableBudgetBytes => ProcessBudgetBytes > ProcessUsageBytes
        ? ProcessBudgetBytes - ProcessUsageBytes : 0;
}

internal static class GpuMemoryBudgetProbe
{
    // Public interface ids. Without IDXGIAdapter3 the probe gives up rather than falling back to a vendor DLL.
    private static readonly Guid Factory1Id = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Adapter3Id = new("645967a4-1392-4310-a798-8053ce3e93fd");
    /// <summary>
    /// The buffer must hold the 128-character name and the 8-byte value read at
    /// DedicatedBytesOffset: 272 + 8 = 280 bytes fits in 304.
    /// </summary>
    private const int AdapterDescriptionBytes = 304;
    private const int DescriptionCharacters = 128;
    private const int DedicatedBytesOffset = 272;

    /// <summary>
    /// Sequential layout matches the four 64-bit values the native call writes in order; only
    /// Budget and CurrentUsage are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DxgiMemoryInfo
    {
        internal ulong Budget;
        internal ulong CurrentUsage;
        internal ulong AvailableForReservation;
        internal ulong CurrentReservation;
    }

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid factoryId, out IntPtr factory);

    /// <summary>
    /// Each delegate takes the COM object pointer explicitly as its first argument, as a
    /// method-table call requires.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetAdapterDescription(IntPtr adapter, IntPtr description);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1(IntPtr factory, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int QueryVideoMemoryInfo(IntPtr adapter, uint nodeIndex, int segmentGroup, out DxgiMemoryInfo information);

    internal static GpuMemoryBudget? TryGet(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName) || !OperatingSystem.IsWindows()) return null;
        var factory = IntPtr.Zero;
        try
        {
            var iid = Factory1Id;
            if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return null;
            GpuMemoryBudget? matched = null;
            // At most 32 adapters are checked; a failing enumeration call ends the scan early.
            for (uint index = 0; index < 32; index++)
            {
                if (GetMethod<EnumAdapters1>(factory, 12).Invoke(factory, index, out var adapter) < 0) break;
                try
                {
                    // Adapters with no readable name or a different normalized name are skipped.
                    if (ReadDescription(adapter) is not var (description, dedicated) || !NamesMatch(description, deviceName)) continue;
                    if (matched is not null) return null; // A name that is not unique gives up: never guess which card is meant.
                    var iid3 = Adapter3Id;
                    // Each early return still passes through the finally blocks that release the
                    // adapter and the factory.
                    if (Marshal.QueryInterface(adapter, in iid3, out var adapter3) < 0) return null;
                    try
                    {
                        if (GetMethod<QueryVideoMemoryInfo>(adapter3, 14).Invoke(adapter3, 0, 0, out var memory) < 0)
                            return null;
                        matched = new GpuMemoryBudget(dedicated, memory.Budget, memory.CurrentUsage);
                    }
                    finally { Marshal.Release(adapter3); }
                }
                finally { if (adapter != IntPtr.Zero) Marshal.Release(adapter); }
            }
            return matched;
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException or SEHException or ArgumentException)
        {
            return null;
        }
        finally { if (factory != IntPtr.Zero) Marshal.Release(factory); }
    }

    private static (string Name, ulong Dedicated)? ReadDescription(IntPtr adapter)
    {
        var buffer = Marshal.AllocHGlobal(AdapterDescriptionBytes);
        try
        {
            if (GetMethod<GetAdapterDescription>(adapter, 8).Invoke(adapter, buffer) < 0) return null;
            // The name is read as a fixed 128 UTF-16 characters, so trailing nulls are trimmed
            // before whitespace.
            var name = Marshal.PtrToStringUni(buffer, DescriptionCharacters)?.TrimEnd('\0').Trim();
            return string.IsNullOrEmpty(name) ? null : (name, (ulong)Marshal.ReadInt64(buffer, DedicatedBytesOffset));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static bool NamesMatch(string first, string second) => NormalizeName(first) == NormalizeName(second);
    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "My Card-2 (x)" becomes "MYCARD2X".
    /// </summary>
    internal static string NormalizeName(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// An object's first pointer-sized word is its method table, and a slot is read at index ×
    /// IntPtr.Size, so slot 12 in a 64-bit process is at byte 96.
    /// </summary>
    private static T GetMethod<T>(IntPtr instance, int index) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), index * IntPtr.Size));
}
