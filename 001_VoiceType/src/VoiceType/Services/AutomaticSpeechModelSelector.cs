/*
 * Picks which speech model and compute backend to run, from the GPU memory budget and a
 * caller-supplied check of which models are installed. Select and SelectWhisper return a single
 * choice. The enumeration methods yield every fitting choice, for retrying after failures, and
 * SmallerModels lists step-downs from a current model. All GPU paths share one rule: usable memory
 * is the smaller of the available budget and dedicated memory, checked against each model's
 * requirement plus a reserve on Vulkan, walking QualityOrder from the largest requirement down.
 * When nothing fits, Select and SelectWhisper fall back to the CPU with device index 0.
 */
using VoiceType.Models;

namespace VoiceType.Services;

internal readonly record struct AutomaticModelChoice(
    SpeechModel Model,
    ComputeBackend Backend,
    int DeviceIndex);

internal static class AutomaticSpeechModelSelector
{
    /// <summary>
    /// Added to each model's requirement only for VulkanGpu.
    /// </summary>
    private const ulong VulkanGpuRuntimeReserveBytes = 400_000_000;

    /// <summary>
    /// Ordered by descending requirement, so the first model that fits is the largest one the card
    /// can hold.
    /// </summary>
    private static readonly (SpeechModel Model, ulong RequiredBytes)[] QualityOrder =
    [
        (SpeechModel.LargeV3, 5_600_000_000),
        (SpeechModel.LargeV3Turbo, 3_250_000_000),
        (SpeechModel.CompactTurboQ5, 2_050_000_000),
        (SpeechModel.ParakeetTdt06BV3, 1_900_000_000)
    ];

    internal static AutomaticModelChoice Select(
        ComputeBackend backend,
        int deviceIndex,
        GpuMemoryBudget? memory,
        Func<SpeechModel, bool> installed)
    {
        if (backend == ComputeBackend.Cpu)
        {
            return SelectCpu(installed);
        }

        if (memory is null)
        {
            // With no memory figure, Parakeet is still tried on the GPU, since it has the smallest
            // requirement in QualityOrder.
            return installed(SpeechModel.ParakeetTdt06BV3)
                ? new(SpeechModel.ParakeetTdt06BV3, backend, deviceIndex)
                : SelectCpu(installed);
        }

        if (memory.Value.DedicatedBytes == 0)
        {
            return installed(SpeechModel.ParakeetTdt06BV3)
                ? new(SpeechModel.ParakeetTdt06BV3, backend, deviceIndex)
                : SelectCpu(installed);
        }

        // Example: dedicated 4 000 000 000 and available 3 500 000 000 on Vulkan give 3.5e9
        // usable. LargeV3 needs 6.0e9 and LargeV3Turbo needs 3.65e9, so CompactTurboQ5 at 2.45e9
        // is picked if installed, otherwise Parakeet at 2.3e9.
        var availableBytes = Math.Min(
            memory.Value.AvailableBudgetBytes,
            memory.Value.DedicatedBytes);

        foreach (var (model, requiredBytes) in QualityOrder)
        {
            var requiredReserve = backend == ComputeBackend.VulkanGpu
                ? requiredBytes + VulkanGpuRuntimeReserveBytes
                : requiredBytes;
            if (availableBytes >= requiredReserve && installed(model))
            {
                return new(model, backend, deviceIndex);
            }
        }

        return SelectCpu(installed);
    }

    internal static AutomaticModelChoice SelectWhisper(
        ComputeBackend backend,
        int deviceIndex,
        GpuMemoryBudget? memory,
        Func<SpeechModel, bool> installed)
    {
        // Unlike Select, a missing or zero dedicated figure goes straight to the CPU instead of
        // trying Parakeet on the GPU.
        if (backend == ComputeBackend.Cpu
            || memory is null
            || memory.Value.DedicatedBytes == 0)
        {
            return SelectCpu(installed, whisperOnly: true);
        }

        var availableBytes = Math.Min(
            memory.Value.AvailableBudgetBytes,
            memory.Value.DedicatedBytes);

        foreach (var (model, requiredBytes) in QualityOrder.Where(
                     item => SpeechModelCatalog.Get(item.Model).Engine == SpeechRecognitionEngine.Whisper))
        {
            var requiredReserve = backend == ComputeBackend.VulkanGpu
                ? requiredBytes + VulkanGpuRuntimeReserveBytes
                : requiredBytes;
            if (availableBytes >= requiredReserve && installed(model))
            {
                return new(model, backend, deviceIndex);
            }
        }

        return SelectCpu(installed, whisperOnly: true);
    }

    private static AutomaticModelChoice SelectCpu(Func<SpeechModel, bool> installed, bool whisperOnly = false)
    {
        // Takes the first installed model in catalog order, not in QualityOrder.
        var descriptor = SpeechModelCatalog.All.FirstOrDefault(
            model => (!whisperOnly || model.Engine == SpeechRecognitionEngine.Whisper) && installed(model.Value));
        // If no model is installed, the default is returned anyway, so the caller may receive a
        // model that is not installed.
        return new(descriptor?.Value ?? (whisperOnly ? SpeechModel.CompactTurboQ5 : SpeechModel.ParakeetTdt06BV3),
            ComputeBackend.Cpu,
            0);
    }

    /// <summary>
    /// The terminal CPU fallback after GPU failures: the Whisper model SelectCpu falls back to.
    /// </summary>
    internal static SpeechModel CpuModel => SpeechModel.CompactTurboQ5;

    /// <summary>
    /// Every installed model that fits the card, best quality first, by the same memory rule as
    /// Select; without a dedicated-memory figure only Parakeet is offered.
    /// </summary>
    internal static IEnumerable<AutomaticModelChoice> EnumerateGpuFallbacks(
        ComputeBackend backend,
        int deviceIndex,
        GpuMemoryBudget? memory,
        Func<SpeechModel, bool> installed) =>
        EnumerateFallbacks(backend, deviceIndex, memory, installed, whisperOnly: false);

    /// <summary>
    /// As EnumerateGpuFallbacks with Whisper models only, so nothing is offered without a
    /// dedicated-memory figure.
    /// </summary>
    internal static IEnumerable<AutomaticModelChoice> EnumerateWhisperGpuFallbacks(
        ComputeBackend backend,
        int deviceIndex,
        GpuMemoryBudget? memory,
        Func<SpeechModel, bool> installed) =>
        EnumerateFallbacks(backend, deviceIndex, memory, installed, whisperOnly: true);

    private static IEnumerable<AutomaticModelChoice> EnumerateFallbacks(
        ComputeBackend backend,
        int deviceIndex,
        GpuMemoryBudget? memory,
        Func<SpeechModel, bool> installed,
        bool whisperOnly)
    {
        if (backend == ComputeBackend.Cpu)
            yield break;

        // Matches a null budget and a zero dedicated figure alike.
        if (memory is not { DedicatedBytes: > 0 } budget)
        {
            if (!whisperOnly && installed(SpeechModel.ParakeetTdt06BV3))
                yield return new(SpeechModel.ParakeetTdt06BV3, backend, deviceIndex);
            yield break;
        }

        var availableBytes = Math.Min(budget.AvailableBudgetBytes, budget.DedicatedBytes);
        // Unlike Select, the loop keeps going after the first fit and yields each installed model
        // that fits. The sequence is lazy, so installed is called only as the caller enumerates.
        foreach (var (model, requiredBytes) in QualityOrder)
        {
            if (whisperOnly && SpeechModelCatalog.Get(model).Engine != SpeechRecognitionEngine.Whisper)
                continue;
            var requiredReserve = backend == ComputeBackend.VulkanGpu
                ? requiredBytes + VulkanGpuRuntimeReserveBytes
                : requiredBytes;
            if (availableBytes >= requiredReserve && installed(model))
                yield return new(model, backend, deviceIndex);
        }
    }

    internal static IReadOnlyList<SpeechModel> SmallerModels(SpeechModel current)
    {
        // Example: LargeV3Turbo gives CompactTurboQ5 and then ParakeetTdt06BV3; a model outside
        // QualityOrder gives an empty list.
        var index = Array.FindIndex(QualityOrder, entry => entry.Model == current);
        return index < 0
            ? []
            : [.. QualityOrder.Skip(index + 1).Select(entry => entry.Model)];
    }
}
