/*
 * Declares the record that describes one data package entry and a helper that fingerprints files
 * on disk.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed record DataPackageEntry(
    string Key, long Size, uint Crc, DateTime? Modified, string? Target,
    string OriginalIdentity, uint? OriginalCrc = null);

internal static class DataFileIdentity
{
    /// <summary>
    /// Returns "ticks:length" from the last UTC write time, or "missing" for an absent file.
    /// </summary>
    internal static string Get(string path)
    {
        var file = new FileInfo(path);
        return file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : "missing";
    }
}
