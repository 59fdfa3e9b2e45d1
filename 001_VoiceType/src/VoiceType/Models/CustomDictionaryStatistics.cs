/*
 * Holds two counts: dictionary entries and recognition variants.
 */
namespace VoiceType.Models;

public sealed record CustomDictionaryStatistics(
    int EntryCount,
    int RecognitionVariantCount);
