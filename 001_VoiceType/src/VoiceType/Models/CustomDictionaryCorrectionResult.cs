/*
 * Holds the resulting text together with the list of corrections reported for it.
 */
using System.Collections.Generic;

namespace VoiceType.Models;

public sealed record CustomDictionaryCorrectionResult(
    string Text,
    IReadOnlyList<CustomDictionaryCorrection> Corrections);
