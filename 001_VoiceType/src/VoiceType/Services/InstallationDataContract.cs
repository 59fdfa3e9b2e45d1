using System.IO;
using System.Text.Json;

namespace VoiceType.Services;

/// <summary>
/// What an installation folder must hold for this build to run: a component manifest of the
/// supported schema, for the CUDA 13 toolkit and a NeMo runtime this build can drive, and the CPU
/// runtimes of both recognition engines. The voice-activity model is checked by loading it.
/// </summary>
internal static class InstallationDataContract
{
    internal static readonly string[] RequiredRuntimeFiles =
        ["runtimes/whisper/cpu/whisper.dll", "runtimes/nemo-speech/cpu/nemo_speech_asr_c.dll"];

    /// <summary>
    /// Only the two runtime versions NemoSpeechRecognizer lays out its configuration for.
    /// </summary>
    internal static bool SupportsRuntimeVersion(string version) =>
        version is NemoSpeechRecognizer.RequiredRuntimeVersion or NemoSpeechRecognizer.CurrentRuntimeVersion;

    internal static void Verify(string installationDirectory)
    {
        string manifestPath = Path.Combine(installationDirectory, "Data", "Components", "component-manifest.json");
        // The manifest is size-capped before parsing, as everywhere else it is read.
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1_000_000)
            throw new FileNotFoundException("Не найден манифест компонентов VoiceType Data.", manifestPath);
        try
        {
            using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            JsonElement root = manifest.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != InstallationHealthCheck.SupportedDataSchema
                || !Version.TryParse(root.GetProperty("cuda").GetProperty("toolkit").GetString(), out Version? cuda)
                || cuda.Major != CudaRuntimeSelector.SupportedCudaMajorVersion
                || !SupportsRuntimeVersion(root.GetProperty("libraries").GetProperty("nemoSpeechCpp").GetString() ?? ""))
                throw new InvalidDataException("VoiceType Data не подходят к этой версии программы.");
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("Манифест компонентов VoiceType Data повреждён.", exception);
        }
        foreach (string file in RequiredRuntimeFiles)
        {
            if (!File.Exists(Path.Combine(installationDirectory, file.Replace('/', Path.DirectorySeparatorChar))))
                throw new FileNotFoundException("Не найден компонент VoiceType Data: " + file, file);
        }
    }
}
