namespace VoiceType.Services;

/// <summary>The window recognized text is inserted into, with the names shown to the user.</summary>
internal sealed record ExternalDictationTarget(nint Window, string WindowName, string ApplicationName);
