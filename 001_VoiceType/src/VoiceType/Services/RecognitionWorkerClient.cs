/*
 * TranscribeAsync handles one-off use: it prepares a session, transcribes one file, then disposes
 * the session. PrepareReusableAsync resolves the GPU device name and native device index and packs
 * them with the recognition settings into a request for a new session. TryTerminate kills a
 * process tree and ignores the errors it expects.
 */
using System.Diagnostics;
using System.IO.Pipes;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed class RecognitionWorkerClient
{
    public async Task<RecognitionWorkerResult> TranscribeAsync(
        SpeechRecognitionEngine engine,
        string modelPath,
        string audioPath,
        string languageCode,
        string customDictionaryPrompt,
        ComputeBackend backend,
        int gpuDeviceIndex,
        CancellationToken cancellationToken)
    {
        // The session is disposed in the finally block, so this also happens when transcription
        // throws or is cancelled.
        ReusableRecognitionWorkerSession session = await PrepareReusableAsync(
            engine,
            modelPath,
            languageCode,
            customDictionaryPrompt,
            backend,
            gpuDeviceIndex,
            cancellationToken);
        try
        {
            return await session.TranscribeAsync(audioPath, cancellationToken);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    public Task<ReusableRecognitionWorkerSession> PrepareReusableAsync(
        SpeechRecognitionEngine engine,
        string modelPath,
        string languageCode,
        string customDictionaryPrompt,
        ComputeBackend backend,
        int gpuDeviceIndex,
        CancellationToken cancellationToken,
        bool translateToEnglish = false)
    {
        // Cancellation is checked only here; the remaining work runs synchronously and is wrapped
        // with Task.FromResult.
        cancellationToken.ThrowIfCancellationRequested();
        // With Cpu no device is looked up, so the device name stays empty.
        GpuDeviceInfo? selectedDevice = backend == ComputeBackend.Cpu
            ? null
            : GpuDeviceDetector.GetSelectedDevice(backend, gpuDeviceIndex);
        string deviceName = selectedDevice?.Name ?? string.Empty;
        // For Vulkan, a probe maps the engine, device name and detected index to the native index.
        // Other backends use the detected index, falling back to the requested index when no
        // device is found.
        int nativeIndex = backend == ComputeBackend.VulkanGpu
            ? VulkanRuntimeDeviceProbe.ResolveNativeDeviceIndex(
                engine,
                deviceName,
                selectedDevice?.Index ?? gpuDeviceIndex)
            : selectedDevice?.Index ?? gpuDeviceIndex;
        return Task.FromResult(new ReusableRecognitionWorkerSession(
            new RecognitionWorkerRequest
            {
                Engine = engine,
                ModelPath = modelPath,
                LanguageCode = languageCode,
                CustomDictionaryPrompt = customDictionaryPrompt,
                Backend = backend,
                GpuDeviceIndex = gpuDeviceIndex,
                TranslateToEnglish = translateToEnglish,
                GpuDeviceName = deviceName,
                GpuNativeDeviceIndex = nativeIndex
            }));
    }

    /// <summary>
    /// Kills the process and its descendants if it is still running, ignoring
    /// InvalidOperationException and Win32Exception.
    /// </summary>
    internal static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
