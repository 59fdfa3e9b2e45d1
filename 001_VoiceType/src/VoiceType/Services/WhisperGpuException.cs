namespace VoiceType.Services;

/// <summary>
/// Whisper failed on a GPU (driver, video memory, runtime). The main window then skips the other
/// Whisper candidates on the same device.
/// </summary>
public sealed class WhisperGpuException(string message) : InvalidOperationException(message);
