using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// A speech engine's own Vulkan runtime may number the GPUs differently from the Vulkan loader
/// list the settings show. A one-shot child process loads the engine's runtime and prints its
/// device names in order, and the parent maps a device name to that runtime's index. The child
/// keeps the runtime out of the main process, which may hold only one Whisper runtime.
/// </summary>
public static class VulkanRuntimeDeviceProbe
{
    public const string Switch = "--vulkan-device-probe";
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// One probe per engine and process, kept even when it failed, because the lookup runs on the
    /// UI thread.
    /// </summary>
    private static readonly ConcurrentDictionary<SpeechRecognitionEngine, string[]> DeviceNames = new();

    public static bool IsInvocation(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Child side: <c>--vulkan-device-probe Whisper|Parakeet</c>. Prints one device name per line;
    /// returns 0 on success, 1 when the runtime cannot be loaded and 2 for bad arguments.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 2 || !Enum.TryParse<SpeechRecognitionEngine>(args[1], true, out var engine))
            return 2;
        try
        {
            string runtimePath;
            if (engine == SpeechRecognitionEngine.Whisper)
            {
                WhisperRuntimeConfigurator.ConfigureForVulkanProbe();
                runtimePath = Path.Combine(AppPaths.VulkanWhisperDirectory, "ggml-vulkan-whisper.dll");
            }
            else
            {
                runtimePath = Path.Combine(AppPaths.GetNemoSpeechDirectory(ComputeBackend.VulkanGpu), "ggml-vulkan.dll");
            }

            var runtime = NativeLibrary.Load(runtimePath);
            var getCount = Marshal.GetDelegateForFunctionPointer<GetDeviceCount>(
                NativeLibrary.GetExport(runtime, "ggml_backend_vk_get_device_count"));
            var getDescription = Marshal.GetDelegateForFunctionPointer<GetDeviceDescription>(
                NativeLibrary.GetExport(runtime, "ggml_backend_vk_get_device_description"));
            var output = new StringBuilder();
            var description = new byte[256];
            var count = getCount();
            for (var index = 0; index < count; index++)
            {
                Array.Clear(description);
                getDescription(index, description, (nuint)description.Length);
                var terminator = Array.IndexOf(description, (byte)0);
                output.Append(Encoding.UTF8.GetString(description, 0, terminator >= 0 ? terminator : description.Length).Trim()).Append('\n');
            }
            using var stdout = Console.OpenStandardOutput();
            stdout.Write(Encoding.UTF8.GetBytes(output.ToString()));
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Parent side. Names are compared after normalisation; without exactly one match, or when the
    /// probe fails or times out, the fallback index is returned.
    /// </summary>
    public static int ResolveNativeDeviceIndex(SpeechRecognitionEngine engine, string deviceName, int fallbackIndex)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return fallbackIndex;
        var wanted = GpuMemoryBudgetProbe.NormalizeName(deviceName);
        var matches = DeviceNames.GetOrAdd(engine, ProbeDeviceNames)
            .Select((name, index) => (Name: GpuMemoryBudgetProbe.NormalizeName(name), Index: index))
            .Where(device => device.Name == wanted)
            .ToArray();
        return matches.Length == 1 ? matches[0].Index : fallbackIndex;
    }

    private static string[] ProbeDeviceNames(SpeechRecognitionEngine engine)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? throw new InvalidOperationException("Не найден VoiceType.exe."),
                WorkingDirectory = AppPaths.ApplicationDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Under the dotnet host the application assembly goes first, as for the recognition
            // worker.
            if (Path.GetFileNameWithoutExtension(startInfo.FileName).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VoiceType.dll"));
            startInfo.ArgumentList.Add(Switch);
            startInfo.ArgumentList.Add(engine.ToString());
            using var process = Process.Start(startInfo);
            if (process is null)
                return [];
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(ProbeTimeout))
            {
                RecognitionWorkerClient.TryTerminate(process);
                return [];
            }
            // Empty lines are kept so every name stays at its runtime index.
            return process.ExitCode == 0
                ? output.GetAwaiter().GetResult().TrimEnd('\n').Split('\n', StringSplitOptions.TrimEntries)
                : [];
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            return [];
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetDeviceCount();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetDeviceDescription(int device, [Out] byte[] description, nuint size);
}
