/*
 * Formats byte counts as decimal megabytes or gigabytes, and defines records for a
 * storage-maintenance result and for per-component local storage state, whose total size and
 * relocated count are recomputed from the component list on each access.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VoiceType.Services;

public static class StorageSizeFormatter
{
    public static string Format(long bytes)
    {
        // Uses decimal units rather than 1024: 1,500,000 bytes gives 1.50 MB and 2,500,000,000
        // gives 2.50 GB, with the decimal separator taken from the current culture.
        return bytes < 1_000_000_000
            ? (bytes / 1_000_000d).ToString("0.00", CultureInfo.CurrentCulture) + " MB"
            : (bytes / 1_000_000_000d).ToString("0.00", CultureInfo.CurrentCulture) + " GB";
    }
}

public sealed record LocalStorageMaintenanceResult(bool Success, string Message);

public sealed record LocalComponentsStorageState(
    IReadOnlyList<LocalStorageComponentState> Components)
{
    public long TotalBytes => Components.Sum(component => component.Bytes);

    public int RelocatedCount => Components.Count(component => component.IsRelocated);
}

public sealed record LocalStorageComponentState(
    string Id,
    string DisplayName,
    string LogicalDirectory,
    string PhysicalDirectory,
    bool IsRelocated,
    bool IsPresent,
    long Bytes,
    string Detail);
