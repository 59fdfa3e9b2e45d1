/*
 * Recognizes importable audio files by extension, and builds both the open-dialog filter and the
 * command-line file list from that one extension list.
 */
using System.IO;

namespace ZalvaRo.Windows.Core;

/// <summary>Audio import studio helpers.</summary>
public static class AudioFiles
{
    /// <summary>Supported audio file extensions.</summary>
    public static IReadOnlyList<string> Extensions { get; } =
        [".mp3", ".m4a", ".ogg", ".oga", ".opus", ".wav", ".aac",
         ".flac", ".wma", ".amr", ".3gp", ".weba", ".webm", ".mp4", ".mka"];

    /// <summary>Largest accepted file size.</summary>
    public const long MaxBytes = 100L * 1024 * 1024;

    public static bool IsSupported(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var extension = Path.GetExtension(path);
        // Path.GetExtension returns an empty string for names without an extension, which matches
        // no entry.
        return Extensions.Any(value => string.Equals(value, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Two filter entries: the audio extensions joined as "*.mp3;*.m4a;…", then an all-files entry.
    /// </summary>
    public static string DialogFilter =>
        $"فایل\u200Cهای صوتی|{string.Join(';', Extensions.Select(value => $"*{value}"))}|همه فایل\u200Cها|*.*";

    public static IReadOnlyList<string> PathsFromArgs(IEnumerable<string> args)
    {
        var paths = new List<string>();
        foreach (var raw in args)
        {
            // Switches are checked before trimming, so only raw arguments beginning with "--"
            // count as switches.
            if (raw.StartsWith("--", StringComparison.Ordinal)) continue;
            var value = raw.Trim().Trim('"');
            if (!IsSupported(value)) continue;
            // Duplicates are dropped case-insensitively, and the first occurrence keeps its place.
            if (paths.Contains(value, StringComparer.OrdinalIgnoreCase)) continue;
            paths.Add(value);
        }
        return paths;
    }
}
