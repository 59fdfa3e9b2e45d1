/*
 * Immutable positional records that carry transcriptions, their per-mode outputs, paged listings
 * and glossary limits, each comparing by value.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRo.Windows.Core;

public record FeedbackSent(long Id);

public record TranscriptionOutputInfo(
    string Mode,
    string Language,
    string Title,
    string Text,
    long ChargedAmount,
    bool Rtl
);

/// <summary>
/// Equality checks the Outputs list by reference, so two items whose lists hold the same outputs
/// are unequal; EditedText is null when not passed.
/// </summary>
public record TranscriptionItem(
    Guid Id,
    string Text,
    double DurationSeconds,
    string Tier,
    string Source,
    long ChargedAmount,
    DateTime CreatedAt,
    List<TranscriptionOutputInfo> Outputs,
    bool HasAudio,
    string? EditedText = null
);

public record ProcessResult(TranscriptionOutputInfo Output, WalletInfo Wallet);

public record TranscriptionPage(List<TranscriptionItem> Items, int Total, int Page, int PageSize);

public record DeleteAllResult(int Deleted);

public record GlossaryInfo(string Text, int MaxChars);
