/*
 * Records which CUDA runtime was chosen (a bundled copy, an installed NVIDIA CUDA Toolkit, or
 * none), together with the bundled and detected toolkit versions behind that choice. Its two text
 * properties render the choice in English or Russian, picked by LocalizationService.IsEnglish, and
 * pass the result through LocalizationService.Translate. A missing version prints as an "unknown
 * version" note.
 */
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Directory and ToolkitVersion describe the selected runtime. BundledToolkitVersion and
/// DetectedInstalledToolkitVersion are kept separately so that DecisionDescription can explain the
/// choice. Any of them may be null.
/// </summary>
public sealed record CudaRuntimeSelection(
    string? Directory,
    Version? ToolkitVersion,
    CudaRuntimeSource Source,
    Version? BundledToolkitVersion,
    Version? DetectedInstalledToolkitVersion)
{
    /// <summary>
    /// Only a detected toolkit with this major version counts as matching. Any other major, such as
    /// 12.4, produces the CudaMismatchSummary text instead.
    /// </summary>
    private const int ExpectedCudaMajor = 13;

    /// <summary>
    /// False only when the source is Unavailable.
    /// </summary>
    public bool IsAvailable => Source != CudaRuntimeSource.Unavailable;

    public string DisplayName
    {
        get
        {
            // Each source has an English arm guarded by IsEnglish, listed first, so the unguarded
            // arm after it is the Russian fallback.
            var value = Source switch
            {
                CudaRuntimeSource.Bundled when LocalizationService.IsEnglish =>
                    "bundled CUDA runtime " + FormatVersion(ToolkitVersion),
                CudaRuntimeSource.Bundled =>
                    "встроенный CUDA runtime " + FormatVersion(ToolkitVersion),
                CudaRuntimeSource.InstalledToolkit when LocalizationService.IsEnglish =>
                    "installed NVIDIA CUDA Toolkit " + FormatVersion(ToolkitVersion),
                CudaRuntimeSource.InstalledToolkit =>
                    "установленный NVIDIA CUDA Toolkit " + FormatVersion(ToolkitVersion),
                _ when LocalizationService.IsEnglish => "compatible CUDA runtime not found",
                _ => "совместимый CUDA runtime не найден"
            };
            return LocalizationService.Translate(value);
        }
    }

    public string DecisionDescription
    {
        get
        {
            // Arms are tried top to bottom. Among the Bundled arms, the null check on the detected
            // version comes before the arm that reads its Major, so that read never sees null. The
            // last Bundled arm therefore covers any detected version with major 13, for example
            // 13.0 detected against bundled 13.1. For other sources, a detected version is still
            // mentioned if present.
            var value = Source switch
            {
                CudaRuntimeSource.InstalledToolkit when BundledToolkitVersion is not null =>
                    LocalizationService.IsEnglish
                        ? $"System NVIDIA CUDA Toolkit {FormatVersion(ToolkitVersion)} was detected. Its version is not older than the bundled runtime {FormatVersion(BundledToolkitVersion)}, so the system installation is selected."
                        : $"Обнаружен системный NVIDIA CUDA Toolkit {FormatVersion(ToolkitVersion)}. Его версия не ниже встроенного runtime {FormatVersion(BundledToolkitVersion)}, поэтому выбран системный комплект.",
                CudaRuntimeSource.InstalledToolkit =>
                    LocalizationService.IsEnglish
                        ? "System NVIDIA CUDA Toolkit " + FormatVersion(ToolkitVersion) + " was detected and selected."
                        : "Обнаружен и выбран системный NVIDIA CUDA Toolkit " + FormatVersion(ToolkitVersion) + ".",
                CudaRuntimeSource.Bundled when DetectedInstalledToolkitVersion is null =>
                    LocalizationService.IsEnglish
                        ? "No installed NVIDIA CUDA Toolkit was found. The bundled runtime " + FormatVersion(ToolkitVersion) + " is used."
                        : "Установленный NVIDIA CUDA Toolkit не найден. Используется встроенный runtime " + FormatVersion(ToolkitVersion) + ".",
                CudaRuntimeSource.Bundled when DetectedInstalledToolkitVersion.Major != ExpectedCudaMajor =>
                    LocalizationService.Get("CudaMismatchSummary",
                        FormatVersion(DetectedInstalledToolkitVersion),
                        ExpectedCudaMajor,
                        FormatVersion(ToolkitVersion)),
                CudaRuntimeSource.Bundled => LocalizationService.IsEnglish
                    ? $"NVIDIA CUDA Toolkit {FormatVersion(DetectedInstalledToolkitVersion)} was detected. It is older than the bundled runtime {FormatVersion(ToolkitVersion)}, so the bundled set is used."
                    : $"Обнаружен NVIDIA CUDA Toolkit {FormatVersion(DetectedInstalledToolkitVersion)}. Он старее встроенного runtime {FormatVersion(ToolkitVersion)}, поэтому используется встроенный комплект.",
                _ when DetectedInstalledToolkitVersion is not null =>
                    LocalizationService.IsEnglish
                        ? "CUDA Toolkit " + FormatVersion(DetectedInstalledToolkitVersion) + " was detected, but compatible runtime components were not found."
                        : "Обнаружен CUDA Toolkit " + FormatVersion(DetectedInstalledToolkitVersion) + ", но совместимые runtime-компоненты не найдены.",
                _ =>
                    LocalizationService.IsEnglish
                        ? "No compatible NVIDIA CUDA Toolkit or bundled runtime was found."
                        : "Совместимый NVIDIA CUDA Toolkit или встроенный runtime не найден."
            };
            return LocalizationService.Translate(value);
        }
    }

    /// <summary>
    /// Every version in the text goes through here, so a null shows as the localized unknown note
    /// rather than as nothing.
    /// </summary>
    private static string FormatVersion(Version? version)
    {
        return version is null
            ? LocalizationService.Translate(LocalizationService.IsEnglish ? "(version unknown)" : "(версия не определена)")
            : version.ToString();
    }
}
