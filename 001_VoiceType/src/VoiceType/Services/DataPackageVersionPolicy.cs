/*
 * Compares component versions in a remote Data manifest with the optional installed manifest, and
 * returns one readable line for each component whose remote version would be lower. Five libraries
 * are read from the "libraries" section, then Silero VAD from "vad" and the CUDA toolkit from
 * "cuda". ReadVersion returns null for a missing key, and AddIfDowngrade skips any pair with a
 * null side. So with no installed manifest, only the SharpCompress withdrawn-version rule and the
 * NeMo floor can produce an entry. Malformed version strings throw InvalidDataException instead of
 * being skipped.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VoiceType.Services;

internal static class DataPackageVersionPolicy
{
    private static readonly Version WithdrawnSharpCompress = new(1, 0, 0, 0);
    private static readonly Version SupportedSharpCompress = new(0, 50, 5, 0);

    internal static IReadOnlyList<string> FindDowngrades(JsonElement remote, JsonElement? installed)
    {
        var differences = new List<string>();
        foreach (var package in new[]
        {
            (Id: "whisperNet", Name: "Whisper.net"),
            (Id: "nemoSpeechCpp", Name: "NeMo-Speech.cpp"),
            (Id: "sharpCompress", Name: "SharpCompress"),
            (Id: "weCantSpellHunspell", Name: "WeCantSpell.Hunspell"),
            (Id: "nAudioWinMM", Name: "NAudio WinMM")
        })
        {
            var candidate = ReadVersion(remote, "libraries", package.Id);
            // When no installed manifest is given, current is null for every package, so ordinary
            // comparisons report nothing.
            var current = installed is { } info ? ReadVersion(info, "libraries", package.Id) : null;
            if (package.Id == "sharpCompress")
            {
                if (candidate == WithdrawnSharpCompress)
                {
                    differences.Add("SharpCompress: 1.0.0 [NuGet: deprecated/unlisted]");
                    continue;
                }
                // Moving from the withdrawn 1.0.0 to a 0.x release at or above 0.50.5 is accepted.
                // For example, installed 1.0.0 with remote 0.50.5 adds nothing. Installed 1.0.0
                // with remote 0.49.0 falls through and is listed as "SharpCompress: 0.49.0 <
                // 1.0.0".
                if (current == WithdrawnSharpCompress
                    && candidate?.Major == 0
                    && candidate >= SupportedSharpCompress)
                {
                    continue;
                }
            }
            if (package.Id == "nemoSpeechCpp")
            {
                var minimum = ParseVersion("0.2.0")!;
                // The installed NeMo version is floored at 0.2.0, so a remote 0.1.9 is reported as
                // "0.1.9 < 0.2.0" even when nothing is installed.
                if (current is null || current < minimum)
                {
                    current = minimum;
                }
                // Unlike the other components, a missing remote NeMo version is an error rather
                // than a silent skip.
                if (candidate is null)
                {
                    throw new InvalidDataException("NeMo version is missing from the Data manifest.");
                }
            }
            AddIfDowngrade(package.Name, candidate, current, differences);
        }
        AddIfDowngrade(
            "Silero VAD",
            ReadVersion(remote, "vad", "version"),
            installed is { } vadManifest ? ReadVersion(vadManifest, "vad", "version") : null,
            differences);
        AddIfDowngrade(
            "CUDA Toolkit",
            ReadVersion(remote, "cuda", "toolkit"),
            installed is { } cudaManifest ? ReadVersion(cudaManifest, "cuda", "toolkit") : null,
            differences);
        return differences;
    }

    private static void AddIfDowngrade(string name, Version? candidate, Version? current, List<string> differences)
    {
        if (candidate is not null && current is not null
            && candidate < current)
        {
            // ToString(3) prints major.minor.build only, so the revision is not shown in the
            // message.
            differences.Add($"{name}: {candidate.ToString(3)} < {current.ToString(3)}");
        }
    }

    private static Version? ReadVersion(
        JsonElement root,
        string section,
        string key)
    {
        // A missing section, a section that is not an object, or a missing key all mean "unknown"
        // (null), not an error.
        if (!root.TryGetProperty(section, out var sectionElement)
            || sectionElement.ValueKind != JsonValueKind.Object
            || !sectionElement.TryGetProperty(key, out var value))
        {
            return null;
        }
        // A key that is present must be a parsable version string; anything else aborts
        // FindDowngrades.
        if (value.ValueKind != JsonValueKind.String || ParseVersion(value.GetString()) is not { } version)
        {
            throw new InvalidDataException($"Invalid Data version: {section}.{key}");
        }
        return version;
    }

    private static Version? ParseVersion(string? text)
    {
        // Version.TryParse returns false for null or empty text, which gives null here.
        if (!Version.TryParse(text, out var version))
        {
            return null;
        }
        // Missing build and revision parts (-1) are normalised to 0. For example, "1.0" parses as
        // 1.0.-1.-1 and becomes 1.0.0.0. That makes it equal to WithdrawnSharpCompress and lets it
        // compare correctly with four-part versions.
        return new Version(
            version.Major,
            version.Minor,
            Math.Max(0, version.Build),
            Math.Max(0, version.Revision));
    }
}
