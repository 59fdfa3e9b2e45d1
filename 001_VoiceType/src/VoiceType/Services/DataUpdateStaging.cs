/*
 * DeleteStage removes a data-stage directory only when it sits directly under the updates root. It
 * refuses to touch stages that still hold a transaction.json. DataUpdateJob is the record
 * serialized to a stage's job.json.
 */
using System.IO;

namespace VoiceType.Services;

internal static class DataUpdateStaging
{
    internal static void DeleteStage(string directory, string updatesRoot)
    {
        var path = Path.GetFullPath(directory);
        // The path must be an immediate child of updatesRoot, and its name must start with
        // "data-stage-"; any other path throws instead of being deleted.
        if (Path.GetDirectoryName(path) != Path.GetFullPath(updatesRoot).TrimEnd(Path.DirectorySeparatorChar)
            || !Path.GetFileName(path).StartsWith("data-stage-", StringComparison.Ordinal))
        {
            throw new IOException("Unsafe stage cleanup.");
        }
        // A missing directory, or one that is a reparse point, is left alone without error.
        if (!Directory.Exists(path)
            || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            return;
        }
        if (File.Exists(Path.Combine(path, "transaction.json")))
        {
            throw new IOException("Recovery data must be retained.");
        }
        var helper = Path.Combine(path, "VoiceType.exe");
        if (File.Exists(helper))
        {
            File.Delete(helper);
        }
        Directory.Delete(path, true);
    }
}

/// <summary>
/// Read back from job.json by the worker. ParentPid and ParentStarted together identify the process
/// to wait for, and Release, when present, is stored after commit.
/// </summary>
internal sealed record DataUpdateJob(
    string InstallRoot,
    string CommonRoot,
    string UpdatesRoot,
    int ParentPid,
    long ParentStarted,
    string Version,
    bool English,
    IReadOnlyList<DataPackageEntry> Entries,
    string? InterfaceLanguage = null,
    byte[]? Release = null);
