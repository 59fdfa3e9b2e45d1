/*
 * Groups one preferred spelling with its list of recognition variants.
 */
using System.Collections.Generic;

namespace VoiceType.Models;

public sealed record CustomDictionaryEntry(string PreferredText, IReadOnlyList<string> RecognitionVariants);
