/*
 * Enumerations used by services: runtime source, dictation stages, microphone problems and typing
 * layout.
 */
namespace VoiceType.Services;

public enum CudaRuntimeSource { Bundled, InstalledToolkit, Unavailable }
public enum DictationStage { Idle, Recording, Analyzing, Recognizing, Inserting, Cancelling }
public enum MicrophoneProblemKind { AccessDenied, NoDevice, DeviceBusy, UnsupportedFormat, DriverUnavailable, Unknown }
internal enum TypingLayout { English, Russian }
