/*
 * Records one replacement: the text as recognized and the preferred spelling.
 */
namespace VoiceType.Models;

public sealed record CustomDictionaryCorrection(string RecognizedText, string PreferredText);
