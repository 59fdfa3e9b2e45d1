/*
 * Checks the relative, slash-separated keys of signed update files and maps each one to an install
 * location. Classify first validates the whole key and every segment, then matches a fixed list of
 * path shapes and extensions, and throws for anything else. ResolveProtected uses that result to
 * choose the common or program directory, joins the key with platform separators, and passes the
 * path to RequireProtectedPath before returning it. The records hold a file's expected size and
 * hex SHA-256 digest, and a component source's size, digest and members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VoiceType.Services;

internal static class SignedPackagePaths
{
    internal const string ApplicationKey = "VoiceType.exe";
    internal const string ComponentManifestKey = "Data/Components/component-manifest.json";

    internal enum Destination { Application, Models, Vad, Dictionaries, CudaRuntime }

    internal static Destination Classify(string key)
    {
        if (key.Length is < 1 or > 240) throw new InvalidDataException("Invalid signed file name.");
        var parts = key.Split('/');
        // Every segment must start with a letter or digit, so an empty segment from a stray slash
        // is rejected, and so are "." and ".." segments.
        if (parts.Any(part => !IsSafeName(part))) throw new InvalidDataException("Invalid signed file name.");
        if (key is ApplicationKey or ComponentManifestKey) return Destination.Application;
        if (parts is ["Models", var model] && HasExtension(model, ".bin", ".gguf", ".onnx", ".safetensors")) return Destination.Models;
        if (parts is ["Data", "Vad", var vad] && HasExtension(vad, ".bin", ".gguf", ".onnx")) return Destination.Vad;
        // One optional subfolder is allowed, so both "Data/Dictionaries/words.dic" and
        // "Data/Dictionaries/en/words.dic" match.
        if ((parts.Length == 3 || parts.Length == 4) && parts[0] == "Data" && parts[1] == "Dictionaries" && HasExtension(parts[^1], ".aff", ".dic", ".txt")) return Destination.Dictionaries;
        // This check comes before the general runtimes rule below, which sends
        // "runtimes/cuda/x.dll" to CudaRuntime and not to Application.
        if (parts is ["runtimes", "cuda", var nvidiaRuntime] && HasExtension(nvidiaRuntime, ".dll")) return Destination.CudaRuntime;
        if ((parts.Length == 3 || parts.Length == 4) && parts[0] == "runtimes" && HasExtension(parts[^1], ".dll")) return Destination.Application;
        if (parts is ["Data", "Benchmark", var benchmark] && HasExtension(benchmark, ".wav", ".txt")) return Destination.Application;
        if (parts.Length is >= 2 and <= 7 && parts[0] == "Licenses" && (parts[^1] is "LICENSE" or "NOTICE" || HasExtension(parts[^1], ".txt", ".md"))) return Destination.Application;
        throw new InvalidDataException("Unsupported signed component: " + key);
    }

    internal static string ResolveProtected(string key)
    {
        // Models, Vad and Dictionaries go under CommonDirectory, and every other destination goes
        // under ProgramDirectory.
        var root = Classify(key) is Destination.Models or Destination.Vad or Destination.Dictionaries
            ? MachineUpdateLocations.CommonDirectory : MachineUpdateLocations.ProgramDirectory;
        var path = Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar));
        MachineUpdateLocations.RequireProtectedPath(path);
        return path;
    }

    private static bool HasExtension(string file, params string[] allowed) => allowed.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);
    private static bool IsSafeName(string part)
    {
        if (part.Length is < 1 or > 128 || !char.IsAsciiLetterOrDigit(part[0]) || part.EndsWith('.') || part.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_'))
            return false;
        // Only the text before the first dot is compared, so "NUL.txt" is rejected, but
        // "COM10.dll" passes because its stem is five characters long.
        var upper = part.Split('.')[0].ToUpperInvariant();
        return upper is not ("CON" or "PRN" or "AUX" or "NUL") &&
            !((upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)) && upper.Length == 4 &&
              char.IsAsciiDigit(upper[3]));
    }
}

internal sealed record SignedUpdateFile(string Key, long Size, string Sha256, DateTime? ModifiedUtc = null)
{
    /// <summary>
    /// FromHexString throws if Sha256 is not valid hex, and FixedTimeEquals returns false when the
    /// lengths differ.
    /// </summary>
    internal bool MatchesDigest(ReadOnlySpan<byte> digest) => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(Sha256));
}

internal sealed record SignedComponentSource(string Url, long Size, string Sha256, IReadOnlyDictionary<string, string> Members);
