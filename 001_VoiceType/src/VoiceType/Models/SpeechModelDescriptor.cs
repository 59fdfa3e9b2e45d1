/*
 * Describes each downloadable speech-recognition model and lists the supported ones. Each
 * descriptor pairs an enum value with its engine, display and settings names, local file name,
 * size text, two byte counts, download URI and expected SHA-256 hex digest. In every entry,
 * MinimumSizeBytes is a little below DownloadSizeBytes. The catalog holds four entries in a fixed
 * order. Get looks a model up by value and falls back to the first entry, so it never returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceType.Models;

public sealed record SpeechModelDescriptor(
    SpeechModel Value,
    SpeechRecognitionEngine Engine,
    string DisplayName,
    string SettingsName,
    string FileName,
    string ApproximateSize,
    long MinimumSizeBytes,
    long DownloadSizeBytes,
    Uri DownloadUri,
    string Sha256);

public static class SpeechModelCatalog
{
    /// <summary>
    /// Order matters because the first entry is Get's fallback for any value without its own entry.
    /// </summary>
    public static IReadOnlyList<SpeechModelDescriptor> All { get; } =
    [
        new(
            SpeechModel.ParakeetTdt06BV3,
            SpeechRecognitionEngine.Parakeet,
            "NVIDIA Parakeet TDT 0.6B v3 Q8",
            "NVIDIA Parakeet TDT 0.6B v3 Q8 — быстрая (714 МБ)",
            "parakeet-tdt-0.6b-v3.q8_0.gguf",
            "714 МБ",
            710_000_000L,
            713_975_456L,
            new Uri("https://huggingface.co/nvidia/parakeet-tdt-0.6b-v3/resolve/main/parakeet-tdt-0.6b-v3.q8_0.gguf?download=true"),
            "e3880d0aaaaf2c308ea2c35016b2b895c423eb3fda924c1b463d1c19b7f4d32e"),
        new(
            SpeechModel.CompactTurboQ5,
            SpeechRecognitionEngine.Whisper,
            "Large v3 Turbo Q5",
            "Whisper Large v3 Turbo Q5 — компактная (574 МБ)",
            "ggml-large-v3-turbo-q5_0.bin",
            "574 МБ",
            570_000_000L,
            574_041_195L,
            new Uri("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin?download=true"),
            "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2"),
        new(
            SpeechModel.LargeV3Turbo,
            SpeechRecognitionEngine.Whisper,
            "Large v3 Turbo",
            "Whisper Large v3 Turbo — высокое качество (1,62 ГБ)",
            "ggml-large-v3-turbo.bin",
            "1,62 ГБ",
            1_600_000_000L,
            1_624_555_275L,
            new Uri("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo.bin?download=true"),
            "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69"),
        new(
            SpeechModel.LargeV3,
            SpeechRecognitionEngine.Whisper,
            "Large v3",
            "Whisper Large v3 — максимальное качество (3,10 ГБ)",
            "ggml-large-v3.bin",
            "3,10 ГБ",
            3_000_000_000L,
            3_095_033_483L,
            new Uri("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3.bin?download=true"),
            "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2")
    ];

    /// <summary>
    /// FirstOrDefault yields null when nothing matches, and ?? then picks All[0]. For example,
    /// Get(SpeechModel.Auto) returns the first entry.
    /// </summary>
    public static SpeechModelDescriptor Get(SpeechModel model) =>
        All.FirstOrDefault(item => item.Value == model) ?? All[0];
}
