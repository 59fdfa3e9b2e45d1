/*
 * Immutable records carry the server's account, wallet, pricing, login and dictation responses;
 * MeInfo nests a WalletInfo and a PricingInfo, and the other records stand alone.
 */
using System;

namespace ZalvaRo.Windows.Core;

// Models matching the server's API contracts

public record MeInfo(
    string Phone,
    WalletInfo Wallet,
    PricingInfo Pricing
);

/// <summary>
/// Balance and Available are kept as separate values, and the minutes are doubles, split into
/// standard and premium tiers.
/// </summary>
public record WalletInfo(
    long Balance,
    long Available,
    double MinutesStandard,
    double MinutesPremium,
    bool IsFreeUser,
    int MaxFileMinutes
);

/// <summary>
/// All prices are whole long amounts, with text priced as a base plus a per-1000-characters rate.
/// </summary>
public record PricingInfo(
    long PerMinuteStandard,
    long PerMinutePremium,
    long TextBase,
    long TextPer1000Chars,
    int MaxAudioMinutes
);

// Response from login
public record LoginResult(
    string Token,
    DateTime ExpiresAt,
    string Phone
);

// Response from dictation
public record DictationOutput(
    string Mode,
    string Title,
    string Text,
    long ChargedAmount
);

// Response from transcription
public record DictationTranscription(
    Guid Id,
    double DurationSeconds,
    long ChargedAmount
);
