using System;
using System.Text.Json.Serialization;

namespace VoiceType.Models;

/// <summary>
/// The user's settings as stored in VoiceType.ini. Only the defaults the code depends on are set
/// here; the others start at the type's default value.
/// </summary>
public sealed record AppSettings
{
    public string InterfaceLanguage { get; set; } = "auto";

    public ThemePreference Theme { get; set; }

    public string RecognitionLanguage { get; set; } = "auto";

    public RecognitionTask RecognitionTask { get; set; }

    public ComputeBackend ComputeBackend { get; set; }

    public bool ComputeBackendAutoSelectionCompleted { get; set; }

    public int CudaGpuDeviceIndex { get; set; }

    public int VulkanGpuDeviceIndex { get; set; }

    public SpeechModel SpeechModel { get; set; }

    public ModelReadyMode ModelReadyMode { get; set; }

    public SpellCheckProvider SpellCheckProvider { get; set; }

    public bool AutoCorrectObviousTypos { get; set; }

    public bool RussianSlangEnabled { get; set; }

    public bool RussianProfanityEnabled { get; set; }

    public bool AutoCorrectEditorLayout { get; set; }

    public bool InsertRecognizedTextIntoPreviousWindow { get; set; }

    public bool KeepDictationHistory { get; set; }

    public bool PushToTalkEnabled { get; set; }

    public bool LayoutCorrectionPaused { get; set; }

    public bool LayoutCorrectionEnabled { get; set; }

    public string PushToTalkChord { get; set; } = "CapsLock";

    public bool StartMinimized { get; set; }

    public DateTimeOffset? LastComponentsCheckUtc { get; set; }

    /// <summary>
    /// The tray pause switches off both the shortcut and the automatic correction, whatever the
    /// saved flags say.
    /// </summary>
    [JsonIgnore]
    public bool UseLayoutCorrectionShortcut => LayoutCorrectionEnabled && !LayoutCorrectionPaused;

    [JsonIgnore]
    public bool UseAutomaticLayoutCorrection => AutoCorrectEditorLayout && !LayoutCorrectionPaused;

    /// <summary>
    /// Only the two GPU backends carry a device index; every other backend yields 0.
    /// </summary>
    public int GetGpuDeviceIndex(ComputeBackend backend)
    {
        return backend switch
        {
            ComputeBackend.NvidiaGpu => CudaGpuDeviceIndex,
            ComputeBackend.VulkanGpu => VulkanGpuDeviceIndex,
            _ => 0
        };
    }
}
