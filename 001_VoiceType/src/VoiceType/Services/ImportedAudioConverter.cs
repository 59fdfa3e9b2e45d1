using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NVorbis;

namespace VoiceType.Services;

/// <summary>
/// Turns a dropped audio file into a new temporary 16 kHz mono PCM16 WAV under the recordings
/// folder, the format both recognition engines read. The caller deletes the result; the source is
/// never touched.
/// </summary>
public static class ImportedAudioConverter
{
    private const int TargetSampleRate = 16_000;
    private static readonly string[] Extensions = [".wav", ".mp3", ".m4a", ".ogg", ".oga", ".opus"];

    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Throws NotSupportedException for an unknown extension, FileNotFoundException for a missing
    /// file and InvalidDataException for content that cannot be decoded.
    /// </summary>
    public static string ConvertToWave(string sourcePath, CancellationToken token)
    {
        if (!IsSupported(sourcePath))
            throw new NotSupportedException(LocalizationService.Get("AudioImportUnsupported"));

        Directory.CreateDirectory(AppPaths.RecordingsDirectory);
        var targetPath = Path.Combine(AppPaths.RecordingsDirectory, $"import-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.wav");
        try
        {
            var disposables = new List<IDisposable>();
            try
            {
                var decoded = OpenDecoder(sourcePath, disposables);
                if (decoded.WaveFormat.SampleRate != TargetSampleRate)
                    decoded = new WdlResamplingSampleProvider(decoded, TargetSampleRate);
                WriteMono(decoded, targetPath, token);
            }
            finally
            {
                foreach (var disposable in Enumerable.Reverse(disposables))
                    disposable.Dispose();
            }
            return targetPath;
        }
        catch (Exception exception)
        {
            TryDelete(targetPath);
            // Decoder failures come in many types, a truncated file among them; they all mean the
            // content could not be read.
            if (exception is OperationCanceledException or UnauthorizedAccessException or InvalidDataException ||
                exception is IOException and not EndOfStreamException)
                throw;
            throw new InvalidDataException(exception.Message, exception);
        }
    }

    private static ISampleProvider OpenDecoder(string path, List<IDisposable> disposables)
    {
        // Opening the file first gives a missing file its own FileNotFoundException for every
        // format.
        var source = File.OpenRead(path);
        disposables.Add(source);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".mp3" or ".m4a")
        {
            // Media Foundation, which is part of Windows, decodes MP3 and AAC.
            var media = new MediaFoundationReader(path);
            disposables.Add(media);
            return media.ToSampleProvider();
        }
        if (extension == ".wav")
        {
            var wave = new WaveFileReader(source);
            disposables.Add(wave);
            return wave.ToSampleProvider();
        }

        var container = new NVorbis.Ogg.ContainerReader(source, false);
        disposables.Add(container);
        if (!container.TryInit() || container.GetStreams().FirstOrDefault() is not { } packets)
            throw new InvalidDataException("No Ogg stream.");
        if (OggOpusSampleProvider.HasOpusHeader(packets))
        {
            var opus = new OggOpusSampleProvider(packets);
            disposables.Add(opus);
            return opus;
        }
        var vorbis = new StreamDecoder(packets);
        disposables.Add(vorbis);
        return new VorbisSampleProvider(vorbis);
    }

    /// <summary>
    /// Averages the channels of each frame and writes 16-bit samples.
    /// </summary>
    private static void WriteMono(ISampleProvider provider, string targetPath, CancellationToken token)
    {
        var channels = provider.WaveFormat.Channels;
        var buffer = new float[channels * 4096];
        var samples = new short[4096];
        using var writer = new WaveFileWriter(targetPath, new WaveFormat(TargetSampleRate, 16, 1));
        int read;
        while ((read = provider.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            var frames = read / channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < channels; channel++)
                    sum += buffer[frame * channels + channel];
                samples[frame] = (short)Math.Clamp(sum / channels * 32768f, short.MinValue, short.MaxValue);
            }
            writer.WriteSamples(samples, 0, frames);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // A leftover temporary file is harmless; the original error matters more.
        }
    }

    private sealed class VorbisSampleProvider(StreamDecoder decoder) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(decoder.SampleRate, decoder.Channels);

        public int Read(Span<float> buffer) => decoder.Read(buffer, 0, buffer.Length);
    }
}
