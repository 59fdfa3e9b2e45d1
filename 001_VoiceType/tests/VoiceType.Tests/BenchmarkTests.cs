using System.Globalization;
using System.Text.Json;
using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public class BenchmarkTests
{
    /// <summary>
    /// This is a CPU scenario with no device index or name. The failure theory replaces both using
    /// a `with` expression.
    /// </summary>
    private static readonly BenchmarkScenario Cpu =
        new(ComputeBackend.Cpu, SpeechModelCatalog.Get(SpeechModel.CompactTurboQ5), -1, "");

    /// <summary>
    /// Invariant culture makes the expected texts use a dot as the decimal separator, as in "2.00"
    /// and "19.0 %".
    /// </summary>
    public BenchmarkTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void Worker_result_file_becomes_a_row_with_median_spread_and_text_match()
    {
        var service = new BenchmarkService();
        var reference = BenchmarkService.ReferenceText;
        // The Е-to-Ё replacement runs after upper-casing. The match must ignore case, dots and ё
        // against е for this run to score 100.
        var shouted = reference.ToUpperInvariant().Replace(".", "").Replace("Е", "Ё");
        // What the worker writes: five measured runs; one misses a word, one differs only in case,
        // punctuation and ё.
        var json = JsonSerializer.Serialize(new BenchmarkWorkerResult
        {
            Success = true,
            Backend = ComputeBackend.Cpu,
            LoadedRuntime = "Cpu",
            RuntimeSetupMilliseconds = 300,
            ModelLoadMilliseconds = 700,
            WarmupMilliseconds = 3000,
            RecognitionMilliseconds = 2100,
            PeakWorkingSetBytes = 512L * 1024 * 1024,
            Iterations =
            [
                new() { Number = 1, RecognitionMilliseconds = 2000, Transcript = reference },
                new() { Number = 2, RecognitionMilliseconds = 2400, Transcript = reference },
                new() { Number = 3, RecognitionMilliseconds = 2100, Transcript = shouted },
                new() { Number = 4, RecognitionMilliseconds = 2200, Transcript = reference.Replace(" контрольная", "") },
                new() { Number = 5, RecognitionMilliseconds = 2000, Transcript = reference }
            ]
        }, new JsonSerializerOptions { WriteIndented = true });

        // Sorted times are 2000, 2000, 2100, 2200 and 2400 ms, so the median is 2.1 s and the
        // range is 2.00–2.40 s. Spread is (2400 − 2000) / 2100 ≈ 19.0 %. Text match is (4 × 100 +
        // 95) / 5 = 99.0 %. Run 3 is the only run at the median, and its transcript is the one
        // kept.
        var result = service.CreateResult(Cpu, json);

        Assert.True(result.Success);
        Assert.InRange(service.AudioDurationSeconds, 5, 15);
        Assert.Equal(2.1, result.RecognitionSeconds, 6);
        Assert.Equal("2.00–2.40 с", result.RecognitionRangeText);
        Assert.Equal("19.0 %", result.SpreadText);
        Assert.Equal(service.AudioDurationSeconds / 2.1, result.SpeedFactor, 6);
        Assert.Equal(new double[] { 100, 100, 100, 95, 100 }, result.Runs.Select(run => Math.Round(run.TextMatchPercent, 6)));
        Assert.Equal("99.0 %", result.TextMatchText);
        Assert.Equal(shouted, result.Transcript);
    }

    /// <summary>
    /// The cases are: the worker's own message appended to the backend name, a per-backend default
    /// when there is none, an empty message on CPU read from camelCase names, and a JSON null
    /// document.
    /// </summary>
    [Theory]
    [InlineData(ComputeBackend.NvidiaGpu, """{"Success":false,"ErrorMessage":"no device"}""", "CUDA-тест недоступен: no device")]
    [InlineData(ComputeBackend.VulkanGpu, """{"Success":false}""", "Vulkan-тест недоступен: совместимая видеокарта или Vulkan-драйвер не найдены.")]
    [InlineData(ComputeBackend.Cpu, """{"success":false,"errorMessage":""}""", "CPU-тест завершился с ошибкой.")]
    [InlineData(ComputeBackend.Cpu, "null", "Не удалось прочитать результат бенчмарка.")]
    public void Failed_worker_result_becomes_a_failure_row(ComputeBackend backend, string json, string message)
    {
        var result = new BenchmarkService().CreateResult(Cpu with { Backend = backend, GpuDeviceIndex = 1, GpuDeviceName = "GPU" }, json);

        Assert.False(result.Success);
        Assert.Equal(message, result.StatusText);
        Assert.Equal("GPU", result.GpuDeviceText);
        Assert.Equal(0.0, result.SpeedFactor);
        Assert.Equal("—", result.SpreadText);
    }

    [Fact]
    public async Task Saved_report_is_written_and_text_report_lists_every_row()
    {
        var service = new BenchmarkService();
        // This one-word transcript scores 5.0 % against the reference, and that figure appears in
        // its text row.
        var success = service.CreateResult(Cpu, """{"Success":true,"GpuDeviceIndex":-1,"RecognitionMilliseconds":2000,"Transcript":"Здравствуйте"}""");
        var failure = service.CreateResult(Cpu with { Backend = ComputeBackend.VulkanGpu, GpuDeviceIndex = 0, GpuDeviceName = "Radeon" }, """{"Success":false,"ErrorMessage":"нет драйвера"}""");

        await service.SaveReportAsync([success, failure]);
        using var saved = JsonDocument.Parse(File.ReadAllText(service.LastReportPath));
        // The report has no trailing newline, so the last two split elements are the two rows, in
        // the order given.
        var text = service.BuildTextReport([success, failure]).Split('\n');

        Assert.Equal(BenchmarkService.ReferenceText, saved.RootElement.GetProperty("ReferenceText").GetString());
        Assert.Equal(5, saved.RootElement.GetProperty("Environment").GetProperty("MeasuredIterations").GetInt32());
        var rows = saved.RootElement.GetProperty("Results");
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal(2.0, rows[0].GetProperty("RecognitionSeconds").GetDouble());
        // Display texts such as SpeedText are left out of the saved JSON.
        Assert.False(rows[0].TryGetProperty("SpeedText", out _));
        Assert.StartsWith("CPU\t—\t" + success.ModelName, text[^2]);
        Assert.Contains("\t5.0 %\t", text[^2]);
        Assert.StartsWith("Vulkan GPU\tRadeon\t", text[^1]);
        Assert.Contains("\tVulkan-тест недоступен: нет драйвера\t", text[^1]);
    }
}
