using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>Edit created by the keyboard-layout analyzer.</summary>
internal readonly record struct TypingLayoutCorrection(
    int Start,
    int Length,
    string Replacement,
    TypingLayout TargetLayout);
