namespace VoiceType.Services;

/// <summary>Inputs to the background layout correction decision.</summary>
internal readonly record struct LayoutCorrectionRequest(KeyboardFocus Focus, int KeyboardActivity, long RequestedAt);
