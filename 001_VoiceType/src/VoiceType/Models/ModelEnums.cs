/*
 * Enumerations for the settings choices.
 */
namespace VoiceType.Models;

public enum ComputeBackend { NvidiaGpu, Cpu, VulkanGpu }
public enum ModelReadyMode { EnergySaving, Balanced, AlwaysReady }
public enum RecognitionTask { Transcribe, TranslateToEnglish }
/// <summary>
/// Auto has no catalog entry, so SpeechModelCatalog.Get maps it to the first entry.
/// </summary>
public enum SpeechModel { ParakeetTdt06BV3, LargeV3, LargeV3Turbo, CompactTurboQ5, Auto }
public enum SpeechRecognitionEngine { Parakeet, Whisper }
public enum SpellCheckProvider { Local, Windows, LocalAndWindows }
public enum ThemePreference { Dark, Light }
