/*
 * Loads a NeMo-Speech.cpp native library for the chosen compute backend, checks its reported ABI
 * version and creates a native recognizer for a Parakeet model file. The constructor binds every
 * native export to a delegate, fills the native config structs in unmanaged memory and keeps that
 * memory and the recognizer handle until Dispose. RecognizeAsync reads a mono WAV file into float
 * samples, copies them into unmanaged memory and passes them to the native recognizer with
 * per-call options. It then returns the first transcript, trimmed, and frees every per-call
 * buffer.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.Wave;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed class NemoSpeechRecognizer : IDisposable
{
    /// <summary>
    /// RequiredRuntimeVersion is the one version for which the recognizer config is passed with a
    /// smaller reported size in the constructor; CurrentRuntimeVersion is not read in this class.
    /// </summary>
    public const string RequiredRuntimeVersion = "0.2.0";
    internal const string CurrentRuntimeVersion = "0.3.0";
    private const int Ok = 0;

    [DllImport("kernel32", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string pathName);

    /// <summary>
    /// Delegates the version check to InstallationDataContract, so the list of accepted runtime
    /// versions is kept in that class.
    /// </summary>
    internal static bool SupportsRuntimeVersion(string version) =>
        InstallationDataContract.SupportsRuntimeVersion(version);

    private readonly nint _library;
    private readonly DestroyDelegate _destroy;
    private readonly RecognizeF32Delegate _recognize;
    private readonly RecognitionOptionsDefaultDelegate _defaultOptions;
    private readonly ResultTranscriptDelegate _transcript;
    private readonly ResultDestroyDelegate _destroyResult;
    private readonly LastErrorDelegate _lastError;
    /// <summary>
    /// Native recognizer handle set by create; a non-zero value is what tells the constructor's
    /// finally block to keep the config memory alive.
    /// </summary>
    private readonly nint _recognizer;
    /// <summary>
    /// These four unmanaged blocks are freed only by Dispose after a successful create, or by the
    /// constructor when create fails.
    /// </summary>
    private readonly nint _modelPathPointer;
    private readonly nint _backendConfigPointer;
    private readonly nint _modelConfigPointer;
    private readonly nint _recognizerConfigPointer;
    private bool _disposed;

    /// <summary>
    /// Throws before loading anything if the model or the library file is missing; after
    /// NativeLibrary.Load, any exception frees the library again.
    /// </summary>
    public NemoSpeechRecognizer(string modelPath, ComputeBackend backend, int nativeGpuDeviceIndex)
    {
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("Файл модели Parakeet не найден.", modelPath);

        var runtimeDirectory = AppPaths.GetNemoSpeechDirectory(backend);
        var libraryPath = Path.Combine(runtimeDirectory, "nemo_speech_asr_c.dll");
        if (!File.Exists(libraryPath))
            throw new FileNotFoundException("Нативная библиотека NeMo-Speech.cpp не найдена.", libraryPath);

        // Runs before NativeLibrary.Load so that the library's own native dependencies resolve
        // from the runtime directory (and the CUDA directory for NVIDIA).
        PrepareNativeSearchPath(runtimeDirectory, backend);
        _library = NativeLibrary.Load(libraryPath);
        try
        {
            var create = Export<CreateDelegate>("nemo_speech_asr_create");
            _destroy = Export<DestroyDelegate>("nemo_speech_asr_destroy");
            _recognize = Export<RecognizeF32Delegate>("nemo_speech_asr_recognize_f32");
            _defaultOptions = Export<RecognitionOptionsDefaultDelegate>("nemo_speech_asr_recognition_options_default");
            _transcript = Export<ResultTranscriptDelegate>("nemo_speech_asr_result_transcript");
            _destroyResult = Export<ResultDestroyDelegate>("nemo_speech_asr_result_destroy");
            _lastError = Export<LastErrorDelegate>("nemo_speech_asr_last_error");

            var versionPointer = Export<VersionDelegate>("nemo_speech_asr_version")();
            var version = Marshal.PtrToStringUTF8(versionPointer) ?? string.Empty;
            // Keeps only the last space-separated token of the native version string, so
            // "NeMo-Speech.cpp 0.3.0" becomes "0.3.0"; an empty string gives an empty Version and
            // fails the check below.
            Version = version.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            if (!SupportsRuntimeVersion(Version))
                throw new NotSupportedException($"NeMo-Speech.cpp {Version}: unsupported ASR ABI.");

            _modelPathPointer = Marshal.StringToCoTaskMemUTF8(modelPath);
            _backendConfigPointer = Marshal.AllocHGlobal(Marshal.SizeOf<BackendConfig>());
            _modelConfigPointer = Marshal.AllocHGlobal(Marshal.SizeOf<ModelConfig>());
            _recognizerConfigPointer = Marshal.AllocHGlobal(Marshal.SizeOf<RecognizerConfig>());
            try
            {
                Marshal.StructureToPtr(new BackendConfig
                {
                    Size = (nuint)Marshal.SizeOf<BackendConfig>(),
                    Gpu = backend == ComputeBackend.Cpu ? -1 : nativeGpuDeviceIndex
                }, _backendConfigPointer, false);
                Marshal.StructureToPtr(new ModelConfig
                {
                    Size = (nuint)Marshal.SizeOf<ModelConfig>(),
                    Path = _modelPathPointer,
                    Name = nint.Zero
                }, _modelConfigPointer, false);
                Marshal.StructureToPtr(new RecognizerConfig
                {
                    Size = (nuint)(Marshal.SizeOf<RecognizerConfig>() -
                        (Version == RequiredRuntimeVersion ? nint.Size : 0)),
                    Backend = _backendConfigPointer,
                    Model = _modelConfigPointer
                }, _recognizerConfigPointer, false);

                var status = create(_recognizerConfigPointer, out _recognizer);
                if (status != Ok || _recognizer == nint.Zero)
                    throw new InvalidOperationException(BuildError("Не удалось загрузить модель Parakeet", status));
            }
            finally
            {
                // On success _recognizer is non-zero and the blocks stay allocated for Dispose; on
                // failure they are freed here before the catch frees the library.
                if (_recognizer == nint.Zero)
                {
                    Marshal.FreeHGlobal(_backendConfigPointer);
                    Marshal.FreeHGlobal(_modelConfigPointer);
                    Marshal.FreeHGlobal(_recognizerConfigPointer);
                    Marshal.FreeCoTaskMem(_modelPathPointer);
                }
            }
        }
        catch
        {
            NativeLibrary.Free(_library);
            throw;
        }
    }

    /// <summary>
    /// Field order and types must match the native model config layout because the struct is copied
    /// byte for byte with StructureToPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ModelConfig
    {
        public nuint Size;
        public nint Path;
        public nint Name;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateDelegate(nint config, out nint recognizer);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyDelegate(nint recognizer);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint LastErrorDelegate();

    public string Version { get; }

    public string RuntimeName => "NeMo-Speech.cpp " + Version;

    /// <summary>
    /// All work runs synchronously on the calling thread, and the result is wrapped in an already
    /// completed Task.
    /// </summary>
    public Task<string> RecognizeAsync(
        string audioPath,
        string languageCode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (samples, sampleRate) = ReadMonoSamples(audioPath);
        cancellationToken.ThrowIfCancellationRequested();
        // The code "auto", matched case-insensitively, is sent as a null pointer; any other code
        // is copied as a UTF-8 string and freed in the finally block.
        var language = languageCode.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? nint.Zero
            : Marshal.StringToCoTaskMemUTF8(languageCode);
        // The checked multiplication throws OverflowException rather than allocating a wrapped
        // size for very long recordings.
        var samplesPointer = Marshal.AllocHGlobal(checked(samples.Length * sizeof(float)));
        Marshal.Copy(samples, 0, samplesPointer, samples.Length);
        var optionsPointer = Marshal.AllocHGlobal(Marshal.SizeOf<RecognitionOptions>());
        var resultPointer = nint.Zero;
        try
        {
            // Starting from the runtime's own defaults leaves every field not set here, Size
            // included, at the value the runtime chose.
            var options = _defaultOptions();
            options.LanguageCode = language;
            options.EnableAutomaticPunctuation = 1;
            options.MaxAlternatives = 1;
            Marshal.StructureToPtr(options, optionsPointer, false);
            var status = _recognize(
                _recognizer,
                optionsPointer,
                samplesPointer,
                (nuint)samples.Length,
                sampleRate,
                out resultPointer);
            if (status != Ok || resultPointer == nint.Zero)
                throw new InvalidOperationException(BuildError("Parakeet не смог распознать аудио", status));

            // Alternative 0 is read because MaxAlternatives was set to 1.
            var transcriptPointer = _transcript(resultPointer, 0);
            var text = Marshal.PtrToStringUTF8(transcriptPointer)?.Trim() ?? string.Empty;
            // A cancellation that arrives during native recognition discards the finished text;
            // the finally block still releases the result and buffers.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(text);
        }
        finally
        {
            // The native result is released through its own destroy export before the
            // managed-allocated buffers are freed.
            if (resultPointer != nint.Zero)
                _destroyResult(resultPointer);
            Marshal.FreeHGlobal(optionsPointer);
            Marshal.FreeHGlobal(samplesPointer);
            if (language != nint.Zero)
                Marshal.FreeCoTaskMem(language);
        }
    }

    /// <summary>
    /// Sequential layout mirrors the native options struct; reordering or resizing any field would
    /// shift every later field the runtime reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RecognitionOptions
    {
        public nuint Size;
        public nint RequestId;
        public nint LanguageCode;
        public byte InterimResults;
        public byte EnableWordTimeOffsets;
        public byte EnableAutomaticPunctuation;
        public byte VerbatimTranscripts;
        public byte ProfanityFilter;
        public int StopHistoryEouMs;
        public nint SpeechContexts;
        public nuint SpeechContextCount;
        public int MaxAlternatives;
        public byte EnableSpeakerDiarization;
        public int MaxSpeakerCount;
    }

    /// <summary>
    /// Rejects anything but one channel, then converts to float samples through NAudio's sample
    /// provider. The buffer is sized from duration times rate, for example 2.5 s at 16000 Hz gives
    /// 40000 slots. Math.Max keeps at least one slot for a zero-length file. Reading stops when the
    /// buffer is full or a read returns 0, and the array is shrunk to the count actually read.
    /// </summary>
    private static (float[] Samples, int SampleRate) ReadMonoSamples(string audioPath)
    {
        using var reader = new WaveFileReader(audioPath);
        if (reader.WaveFormat.Channels != 1)
            throw new InvalidDataException("Для Parakeet требуется одноканальная WAV-запись.");
        var provider = reader.ToSampleProvider();
        var buffer = new float[Math.Max(1,
            checked((int)Math.Ceiling(reader.TotalTime.TotalSeconds * provider.WaveFormat.SampleRate)))];
        var count = 0;
        while (count < buffer.Length)
        {
            var read = provider.Read(buffer.AsSpan(count));
            if (read == 0)
                break;
            count += read;
        }
        if (count == 0)
            return (Array.Empty<float>(), provider.WaveFormat.SampleRate);
        if (count != buffer.Length)
            Array.Resize(ref buffer, count);
        return (buffer, provider.WaveFormat.SampleRate);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate RecognitionOptions RecognitionOptionsDefaultDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RecognizeF32Delegate(
        nint recognizer,
        nint options,
        nint samples,
        nuint sampleCount,
        int sampleRate,
        out nint result);

    /// <summary>
    /// Only Backend and Model are filled in; every other pointer stays zero, and the Size field
    /// tells the runtime how much of this layout is present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RecognizerConfig
    {
        public nuint Size;
        public nint Backend;
        public nint Model;
        public nint Streaming;
        public nint Decoder;
        public nint Vad;
        public nint Endpointing;
        public nint Postproc;
        public nint Diar;
        public nint Batching;
        public nint Salm;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResultDestroyDelegate(nint result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ResultTranscriptDelegate(nint result, nuint alternative);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint VersionDelegate();

    [StructLayout(LayoutKind.Sequential)]
    private struct BackendConfig
    {
        public nuint Size;
        public int Gpu;
    }

    /// <summary>
    /// Puts the given directories at the front of the process PATH and drops any existing PATH
    /// entries equal to them, compared case-insensitively. For example, PATH "C:\a;RT" with runtime
    /// directory "rt" becomes "rt;C:\a". SetDllDirectory then adds the runtime directory to the
    /// Windows DLL search order.
    /// </summary>
    private static void PrepareNativeSearchPath(string runtimeDirectory, ComputeBackend backend)
    {
        var directories = backend == ComputeBackend.NvidiaGpu
            ? new[] { runtimeDirectory, AppPaths.CudaDirectory }
            : new[] { runtimeDirectory };
        var current = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process) ?? string.Empty;
        var entries = current.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !directories.Contains(item, StringComparer.OrdinalIgnoreCase));
        Environment.SetEnvironmentVariable(
            "PATH",
            string.Join(';', directories.Concat(entries)),
            EnvironmentVariableTarget.Process);
        SetDllDirectory(runtimeDirectory);
    }

    /// <summary>
    /// Resolves a named export from the loaded library and wraps it in a delegate of type T;
    /// NativeLibrary.GetExport throws when the name is absent.
    /// </summary>
    private T Export<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    /// <summary>
    /// Prefers the runtime's last error text; when it is null or blank, the message ends with the
    /// numeric status instead.
    /// </summary>
    private string BuildError(string prefix, int status)
    {
        var message = Marshal.PtrToStringUTF8(_lastError());
        return string.IsNullOrWhiteSpace(message) ? $"{prefix} (код {status})." : $"{prefix}: {message}";
    }

    /// <summary>
    /// Later calls return at once because of _disposed. The native recognizer is destroyed before
    /// the config memory it was created from is freed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_recognizer != nint.Zero)
            _destroy(_recognizer);
        if (_backendConfigPointer != nint.Zero)
            Marshal.FreeHGlobal(_backendConfigPointer);
        if (_modelConfigPointer != nint.Zero)
            Marshal.FreeHGlobal(_modelConfigPointer);
        if (_recognizerConfigPointer != nint.Zero)
            Marshal.FreeHGlobal(_recognizerConfigPointer);
        if (_modelPathPointer != nint.Zero)
            Marshal.FreeCoTaskMem(_modelPathPointer);
    }
}
