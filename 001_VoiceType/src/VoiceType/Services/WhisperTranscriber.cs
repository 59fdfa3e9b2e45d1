/*
 * Runs one Whisper.net transcription of an audio file and returns the text built from its
 * segments. TranscribeAsync creates a factory and processor for each call, with GPU settings,
 * decoding options and a language-dependent prompt. It then streams the segments, drops likely
 * silence, passes each remaining text through FormatSegment and joins the results with single
 * spaces.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace VoiceType.Services;

public sealed class WhisperTranscriber
{
    private const string RussianPrompt = "Здравствуйте! Это точная расшифровка русской речи: слова записаны кириллицей, а предложения оформлены с правильной пунктуацией.";
    private const string EnglishPrompt = "Hello! This is an accurate speech transcript with correct capitalization and punctuation.";

    public async Task<string> TranscribeAsync(
        string modelPath,
        string audioPath,
        string languageCode,
        string customDictionaryPrompt,
        Models.ComputeBackend backend,
        int gpuDeviceIndex,
        CancellationToken cancellationToken,
        bool translateToEnglish = false)
    {
        // The factory is created and disposed within each call. For Cpu, GPU use is off and the
        // device index is forced to 0; otherwise gpuDeviceIndex is passed through. The thread
        // count below is half the logical processors clamped to 1..16: 1 core gives 1, 12 give 6
        // and 48 give 16.
        using var factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions
        {
            UseGpu = backend != Models.ComputeBackend.Cpu,
            GpuDevice = backend == Models.ComputeBackend.Cpu ? 0 : gpuDeviceIndex
        });

        // Лучевой поиск с нулевой температурой; вероятности сегментов нужны для отсева тишины ниже.
        var builder = factory.CreateBuilder()
            .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 16))
            .WithBeamSearchSamplingStrategy()
            .WithTemperature(0)
            .WithNoSpeechThreshold(0.60f)
            .WithProbabilities();

        // Translation passes the language code as given, with no prompt. "auto" detects the
        // language and uses only the custom dictionary as the prompt. Any other code gets a fixed
        // style prompt for "ru" or "en", followed by the dictionary.
        if (translateToEnglish)
        {
            builder.WithLanguage(languageCode).WithTranslate();
        }
        else if (languageCode == "auto")
        {
            builder.WithLanguageDetection();
            if (!string.IsNullOrWhiteSpace(customDictionaryPrompt))
            {
                builder.WithPrompt(customDictionaryPrompt);
            }
        }
        else
        {
            var languagePrompt = languageCode switch
            {
                "ru" => RussianPrompt,
                "en" => EnglishPrompt,
                _ => string.Empty
            };
            // Example: "de" with the dictionary "Kubernetes" gives "" + " Kubernetes", trimmed to
            // "Kubernetes". "de" with no dictionary gives an empty prompt, which is not set.
            var initialPrompt = string.IsNullOrWhiteSpace(customDictionaryPrompt)
                ? languagePrompt
                : $"{languagePrompt} {customDictionaryPrompt}".Trim();

            builder.WithLanguage(languageCode);
            if (initialPrompt.Length > 0)
            {
                builder.WithPrompt(initialPrompt);
            }
        }

        using var processor = builder.Build();

        await using var stream = File.OpenRead(audioPath);

        var result = new StringBuilder();
        // Segments are consumed as the processor yields them. The builder's no-speech threshold is
        // 0.60, but this loop drops only segments at 0.65 or higher, so a segment arriving with
        // 0.62 is kept.
        await foreach (var segment in processor.ProcessAsync(stream, cancellationToken))
        {
            // Сегменты с высокой вероятностью отсутствия речи пропускаются.
            if (segment.NoSpeechProbability >= 0.65f)
            {
                continue;
            }

            var text = FormatSegment(segment.Text);
            if (text.Length > 0)
            {
                // A single space is added only between non-empty texts, so skipped or blank
                // segments leave no double spaces.
                if (result.Length > 0) result.Append(' ');
                result.Append(text);
            }
        }

        // Returns an empty string when no segment survives.
        return result.ToString().Trim();
    }

    /// <summary>
    /// Collapses whitespace, capitalizes the first letter and terminates the segment
    /// with a period when it ends with a letter or digit.
    /// </summary>
    internal static string FormatSegment(string text)
    {
        var normalized = Regex.Replace(text.Trim(), @"\s+", " ");
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var chars = normalized.ToCharArray();
        // Skips leading non-letters such as dashes or digits: "— ok?" becomes "— Ok?" and "3
        // apples" becomes "3 Apples". ToUpperInvariant keeps the result independent of the current
        // culture.
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]))
            {
                chars[i] = char.ToUpperInvariant(chars[i]);
                break;
            }
        }
        normalized = new string(chars);

        // Example: "  hello   world " ends as "Hello world.", while "— Ok?" and "Ok…" get no
        // period because they end in punctuation.
        if (char.IsLetterOrDigit(normalized[^1]))
        {
            normalized += ".";
        }

        return normalized;
    }
}
