/*
 * Maps each forward-slash key in a signed update package to the single destination category it may
 * go to, then turns it into a full path. Classify checks every segment with IsSafeName and matches
 * fixed folder patterns in order, throwing InvalidDataException for anything else.
 * ResolveProtected puts models, VAD and dictionary files under the common directory and all others
 * under the program directory. It then passes the result to
 * MachineUpdateLocations.RequireProtectedPath.
 */
using System.IO;

namespace VoiceType.Services;

/// <summary>
/// Restricts verified update contents to the files the release can contain.
/// </summary>
internal static class SignedPackagePaths
{
    internal const string ApplicationKey = "VoiceType.exe";
    internal const string ComponentManifestKey = "Data/Components/component-manifest.json";

    internal static Destination Classify(string key)
    {
        int length = key.Length;
        if (length < 1 || length > 240) throw new InvalidDataException("Invalid signed file name.");
        string[] parts = key.Split('/');
        // An empty segment from a leading, trailing or doubled slash fails IsSafeName, as do . and
        // .., because a segment must start with a letter or digit.
        if (parts.Any(part => !IsSafeName(part))) throw new InvalidDataException("Invalid signed file name.");
        if (key == ApplicationKey || key == ComponentManifestKey) return Destination.Application;
        // Exactly two segments, e.g. Models/base.gguf.
        if (parts is [ "Models", var model] && HasExtension(model, ".bin", ".gguf", ".onnx", ".safetensors")) return Destination.Models;
        if (parts is [ "Data", "Vad", var vad] && HasExtension(vad, ".bin", ".gguf", ".onnx")) return Destination.Vad;
        // Three or four segments allow one optional subfolder, e.g.
        // Data/Dictionaries/ru/ru_RU.dic.
        if ((parts.Length is 3 or 4) && parts[0] == "Data" && parts[1] == "Dictionaries" &&
            HasExtension(parts[^1], ".aff", ".dic", ".txt")) return Destination.Dictionaries;
        // Checked before the general runtimes rule, so runtimes/cuda/x.dll maps to CudaRuntime,
        // not Application.
        if (parts is [ "runtimes", "cuda", var cudaDll] && HasExtension(cudaDll, ".dll")) return Destination.CudaRuntime;
        if ((parts.Length is 3 or 4) && parts[0] == "runtimes" && HasExtension(parts[^1], ".dll"))
            return Destination.Application;
        if (parts is [ "Data", "Benchmark", var benchmarkName] && HasExtension(benchmarkName, ".wav", ".txt"))
            return Destination.Application;
        if (parts.Length is >= 2 and <= 7 && parts[0] == "Licenses")
        {
            string name = parts[^1];
            // LICENSE and NOTICE must match exactly and case-sensitively; other names need a .txt
            // or .md extension.
            if (name == "LICENSE" || name == "NOTICE" || HasExtension(parts[^1], ".txt", ".md")) return Destination.Application;
        }
        throw new InvalidDataException("Unsupported signed component: " + key);
    }
    internal static string ResolveProtected(string key)
    {
        // Models, VAD files and dictionaries live in the shared data directory so several
        // installations do not each need a separately extracted copy.
        var destination = Classify(key);
        string baseDir = (destination == Destination.Models || destination == Destination.Vad || destination == Destination.Dictionaries)
            ? MachineUpdateLocations.CommonDirectory
            : MachineUpdateLocations.ProgramDirectory;
        string path = Path.Combine(baseDir, key.Replace('/', Path.DirectorySeparatorChar));
        MachineUpdateLocations.RequireProtectedPath(path);
        return path;
    }

    private static bool HasExtension(string file, params string[] allowed) =>
        allowed.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);

    private static bool IsSafeName(string part)
    {
        int length = part.Length;
        if (length is < 1 or > 128 || !char.IsAsciiLetterOrDigit(part[0]) || part.EndsWith('.') ||
            part.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_')))
            return false;
        // The text before the first dot is compared with reserved device names, so aux.txt is
        // refused too.
        string rootName = part.Split('.')[0].ToUpperInvariant();
        if (rootName is "CON" or "PRN" or "AUX" or "NUL") return false;
        // Refuses four-character roots COM or LPT followed by a digit, e.g. COM1.dll; COMX passes.
        return rootName.Length != 4 || !rootName.StartsWith("COM", StringComparison.Ordinal) && !rootName.StartsWith("LPT", StringComparison.Ordinal) || !char.IsAsciiDigit(rootName[3]);
    }

    internal enum Destination
    {
        Application,
        Models,
        Vad,
        Dictionaries,
        CudaRuntime,
    }
}
