using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public class RecognitionTests : IDisposable {
    private readonly string _directory = Directory.CreateTempSubdirectory("VoiceType-Tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void Imported_wav_at_another_rate_and_channel_count_becomes_a_new_16k_mono_wav() {
        var source = Path.Combine(_directory, "stereo.wav");
        // One second of 44.1 kHz stereo float audio, with 0.5 on the left channel and 0.1 on the
        // right.
        using (var writer = new WaveFileWriter(source, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2))) {
            for (var frame = 0; frame < 44_100; frame++)
                writer.WriteSamples([0.5f, 0.1f], 0, 2);
        }

        var converted = ImportedAudioConverter.ConvertToWave(source, CancellationToken.None);
        try {
            Assert.NotEqual(source, converted);
            using var reader = new WaveFileReader(converted);
            Assert.Equal((16_000, 16, 1), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
            // One second at 16 kHz is 16,000 samples. The range allows 200 samples either way.
            Assert.InRange(reader.SampleCount, 15_800, 16_200);
            // 16-bit mono takes 2 bytes per sample, so byte 16,000 is sample 8,000, half a second
            // in.
            reader.Position = 8_000 * 2;
            var middle = new float[1];
            reader.ToSampleProvider().Read(middle);
            // The channels are averaged: (0.5 + 0.1) / 2.
            Assert.InRange(middle[0], 0.29f, 0.31f);
        }
        finally {
            File.Delete(converted);
        }
    }

    [Fact]
    public void Import_refuses_an_unsupported_type_and_undecodable_content() {
        var text = Path.Combine(_directory, "notes.txt");
        File.WriteAllText(text, "not audio");
        Assert.False(ImportedAudioConverter.IsSupported(text));
        // An unsupported type throws NotSupportedException. A supported extension whose content is
        // not audio throws InvalidDataException.
        Assert.Throws<NotSupportedException>(() => ImportedAudioConverter.ConvertToWave(text, CancellationToken.None));

        var broken = Path.Combine(_directory, "broken.wav");
        File.WriteAllText(broken, "not a riff header");
        Assert.Throws<InvalidDataException>(() => ImportedAudioConverter.ConvertToWave(broken, CancellationToken.None));
    }

    [Fact]
    public void Model_is_ready_only_when_complete_and_a_partial_download_reports_its_size() {
        ModelManager.SetStorageDirectory(_directory);
        var manager = new ModelManager(SpeechModel.CompactTurboQ5);
        Assert.Equal(Path.Combine(_directory, "ggml-large-v3-turbo-q5_0.bin"), manager.ModelPath);

        // An unfinished download sits beside the model with a ".download" suffix. It counts only
        // toward PartialDownloadSize.
        File.WriteAllBytes(manager.ModelPath + ".download", new byte[1234]);
        Assert.Equal(1234, manager.PartialDownloadSize);
        Assert.False(manager.IsModelReady);

        using (var model = File.Create(manager.ModelPath))
            model.SetLength(manager.Descriptor.MinimumSizeBytes - 1);
        Assert.False(manager.IsModelReady);
        using (var model = File.OpenWrite(manager.ModelPath))
            model.SetLength(manager.Descriptor.MinimumSizeBytes);
        Assert.True(manager.IsModelReady);
    }

    [Fact]
    public void Voice_activity_model_shipped_beside_the_program_is_used_after_a_move_to_an_empty_folder() {
        string bundled = Path.Combine(AppPaths.ApplicationDirectory, "Data", "Vad", "ggml-silero-v6.2.0.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
        File.WriteAllBytes(bundled, [1]);
        try {
            // Voice-activity storage is registered at an empty folder, yet the path must still
            // resolve to the copy beside the program.
            RelocatedStorageResolver.Register(AppPaths.CommonDataDirectory, RelocatedStorageResolver.VoiceActivityId, _directory);
            Assert.Equal(bundled, AppPaths.VadModelPath);
        } finally {
            // Both files are removed here so later tests start without them.
            File.Delete(bundled);
            File.Delete(Path.Combine(AppPaths.CommonDataDirectory, "storage-locations.json"));
        }
    }

    [Fact]
    public async Task Download_resumes_from_the_partial_file_and_is_refused_on_a_wrong_hash() {
        var content = RandomNumberGenerator.GetBytes(300_000);
        using var server = new FileServer(content);
        var sha = Convert.ToHexString(SHA256.HashData(content));

        var partial = Path.Combine(_directory, "model.bin.download");
        // The first 100,000 of 300,000 bytes are already on disk. The single request must
        // therefore ask only for the rest, with an open-ended range.
        File.WriteAllBytes(partial, content[..100_000]);
        await ResumableComponentDownload.ReceiveAsync(new ComponentDownloadSource(server.Uri, content.Length, sha), partial, null, CancellationToken.None);
        Assert.Equal(content, File.ReadAllBytes(partial));
        Assert.Equal("bytes=100000-", Assert.Single(server.Ranges));

        var refused = Path.Combine(_directory, "refused.bin.download");
        // A hash that does not match the received bytes throws InvalidDataException and leaves no
        // partial file.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResumableComponentDownload.ReceiveAsync(
            new ComponentDownloadSource(server.Uri, content.Length, new string('0', 64)), refused, null, CancellationToken.None));
        Assert.False(File.Exists(refused));
    }

    /// <summary>
    /// Known closing and credit lines are flagged. Nine repeats of one word in 6 seconds are
    /// flagged. A real sentence passes at 4 seconds but is flagged when squeezed into half a
    /// second.
    /// </summary>
    [Theory]
    [InlineData("Продолжение следует...", 5, true)]
    [InlineData("Субтитры сделал DimaTorzok", 5, true)]
    [InlineData("да да да да да да да да да", 6, true)]
    [InlineData("Завтра в десять утра созвон с командой, подготовь отчёт.", 4, false)]
    [InlineData("Завтра в десять утра созвон с командой, подготовь отчёт.", 0.5, true)]
    public void Hallucination_rules(string text, double speechSeconds, bool expected) {
        Assert.Equal(expected, TranscriptHallucinationFilter.IsLikelyHallucination(text, TimeSpan.FromSeconds(speechSeconds)));
    }

    /// <summary>
    /// Memory is given in decimal gigabytes. With 6 GB dedicated, an 8 GB budget and nothing in
    /// use, all three installed models fit. With 3 GB of a 6 GB budget already in use, LargeV3Turbo
    /// drops out. Zero dedicated memory leaves only Parakeet, and nothing on the whisper-only list.
    /// The processor gets no GPU fallbacks.
    /// </summary>
    [Theory]
    [InlineData(ComputeBackend.NvidiaGpu, false, 6.0, 8.0, 0.0, "LargeV3Turbo CompactTurboQ5 ParakeetTdt06BV3")]
    [InlineData(ComputeBackend.NvidiaGpu, false, 8.0, 6.0, 3.0, "CompactTurboQ5 ParakeetTdt06BV3")]
    [InlineData(ComputeBackend.VulkanGpu, true, 3.5, 6.0, 0.0, "CompactTurboQ5")]
    [InlineData(ComputeBackend.NvidiaGpu, false, 0.0, 6.0, 0.0, "ParakeetTdt06BV3")]
    [InlineData(ComputeBackend.NvidiaGpu, true, 0.0, 6.0, 0.0, "")]
    [InlineData(ComputeBackend.Cpu, false, 8.0, 8.0, 0.0, "")]
    public void Gpu_fallbacks_are_the_installed_models_that_fit_the_memory_budget(
        ComputeBackend backend, bool whisperOnly, double dedicatedGb, double budgetGb, double usageGb, string expected) {
        var memory = new GpuMemoryBudget((ulong)(dedicatedGb * 1e9), (ulong)(budgetGb * 1e9), (ulong)(usageGb * 1e9));
        // LargeV3 is not installed, so it never appears even where it would fit.
        bool Installed(SpeechModel model) => model != SpeechModel.LargeV3;
        var choices = whisperOnly
            ? AutomaticSpeechModelSelector.EnumerateWhisperGpuFallbacks(backend, 1, memory, Installed)
            : AutomaticSpeechModelSelector.EnumerateGpuFallbacks(backend, 1, memory, Installed);
        Assert.Equal(expected, string.Join(" ", choices.Select(choice => choice.Model)));
        // Every fallback keeps the backend and device index it was asked for.
        Assert.All(choices, choice => Assert.Equal((backend, 1), (choice.Backend, choice.DeviceIndex)));
    }

    [Fact]
    public void Prompt_tokenizer_counts_tokens_from_the_model_vocabulary() {
        var model = Path.Combine(_directory, "ggml-tiny.bin");
        string[] vocabulary = ["a", "b", "ab", " a", " ab", "c", " ", ",", "!", " П", "ривет"];
        using (var writer = new BinaryWriter(File.Create(model))) {
            // The model header comes first. The vocabulary follows as a count and then
            // length-prefixed UTF-8 tokens.
            writer.Write(0x67676d6cu);
            foreach (var value in new[] { vocabulary.Length, 1500, 384, 6, 4, 448, 384, 6, 4, 80, 1 })
                writer.Write(value);
            writer.Write(1);
            writer.Write(2);
            writer.Write(0f);
            writer.Write(0f);
            writer.Write(vocabulary.Length);
            foreach (var token in vocabulary) {
                var bytes = Encoding.UTF8.GetBytes(token);
                writer.Write((uint)bytes.Length);
                writer.Write(bytes);
            }
        }

        var tokenizer = WhisperPromptTokenizer.ForModel(model);
        Assert.Equal(224, tokenizer.ContextCapacity);
        // " ab" is one token (longest match); " c" is " " + "c"; "," one; " Привет!~" is " П" +
        // "ривет" + "!", with the unknown "~" skipped.
        Assert.Equal(7, tokenizer.CountTokens(" ab c, Привет!~"));

        var gguf = Path.Combine(_directory, "parakeet.gguf");
        // A GGUF file is refused with InvalidDataException rather than read as a vocabulary.
        File.WriteAllBytes(gguf, [.. "GGUF"u8, .. new byte[60]]);
        Assert.Throws<InvalidDataException>(() => WhisperPromptTokenizer.ForModel(gguf));
    }

    /// <summary>
    /// The processor gets no device (index -1, no name, native -1) and whisper index 0. For NVIDIA,
    /// the native index becomes the requested index. For Vulkan, a native 0 is kept for both
    /// indexes, while -1 falls back to the requested index.
    /// </summary>
    [Theory]
    [InlineData(ComputeBackend.Cpu, -1, "", -1, -1, "", -1, 0)]
    [InlineData(ComputeBackend.NvidiaGpu, 1, "NVIDIA GeForce RTX 4060", 5, 1, "NVIDIA GeForce RTX 4060", 1, 1)]
    [InlineData(ComputeBackend.VulkanGpu, 1, "AMD Radeon RX 7600", 0, 1, "AMD Radeon RX 7600", 0, 0)]
    [InlineData(ComputeBackend.VulkanGpu, 1, "AMD Radeon RX 7600", -1, 1, "AMD Radeon RX 7600", 1, 1)]
    public void Worker_device_selection(ComputeBackend backend, int index, string name, int native,
        int expectedIndex, string expectedName, int expectedNative, int expectedWhisper) {
        var selection = GpuWorkerDeviceSelector.Prepare(backend, index, name, native);
        Assert.Equal(new GpuWorkerDeviceSelection(expectedIndex, expectedName, expectedNative, expectedWhisper), selection);
    }
}
