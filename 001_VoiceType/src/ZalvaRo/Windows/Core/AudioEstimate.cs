using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalvaRo.Windows.Core;

/// <summary>
/// A price quote for a paid voice recording.
/// </summary>
public record AudioEstimate(
    Guid UploadId, string FileName, double DurationSeconds, double MaxClipSeconds,
    bool IsFreeUser, long Available,
    long PricePerMinuteStandard, long PricePerMinutePremium,
    int MinBillableSeconds, int BillingStepSeconds, long PriceStandard, long PricePremium,
    DateTime ExpiresAt)
{
    /// <summary>
    /// Only the exact string "Premium" selects premium pricing; any other tier, including null or
    /// different casing, falls back to standard.
    /// </summary>
    public long PerMinute(string tier) =>
        tier == "Premium" ? PricePerMinutePremium : PricePerMinuteStandard;

    /// <summary>
    /// Minimum and step rounding rules come from this quote, so the price matches what the server
    /// quoted.
    /// </summary>
    public long Price(double seconds, string tier) =>
        ClipPricing.Price(seconds, PerMinute(tier), MinBillableSeconds, BillingStepSeconds);

    /// <summary>
    /// Uses the wallet balance captured in the quote, which may be stale.
    /// </summary>
    public double AffordableSeconds(string tier) =>
        ClipPricing.AffordableSeconds(Available, PerMinute(tier), MinBillableSeconds, BillingStepSeconds);
}

/// <summary>The outcome of one transcription.</summary>
public record TranscriptionResultInfo(Guid Id, string Text, double DurationSeconds, long ChargedAmount);

/// <summary>One transcription job, as the server reports it.</summary>
public record TranscriptionJob(
    Guid Id, string Status, int? QueuePosition, bool FreeLane,
    double DurationSeconds, string Error, TranscriptionResultInfo Result)
{
    /// <summary>
    /// Any status other than Completed or Failed counts as still running.
    /// </summary>
    public bool IsFinished => Status is "Completed" or "Failed";
}

/// <summary>A job with the owner's wallet.</summary>
public record JobEnvelope(TranscriptionJob Job, WalletInfo Wallet);
