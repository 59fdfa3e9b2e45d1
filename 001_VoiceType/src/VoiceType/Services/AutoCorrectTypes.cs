using System.Collections.Generic;

namespace VoiceType.Services;

/// <summary>
/// Represents a spelling error range (Start, Length, Word)
/// </summary>
public sealed record SpellingErrorRange(int Start, int Length, string Word);

/// <summary>
/// Represents an auto-correction that was made
/// </summary>
public sealed record AutoCorrection(int Start, int Length, string Original, string Replacement);

/// <summary>
/// Represents the result of auto-correction processing
/// </summary>
public sealed record AutoCorrectionResult(string Text, IReadOnlyList<AutoCorrection> Corrections);
