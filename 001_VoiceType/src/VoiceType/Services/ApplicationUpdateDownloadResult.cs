/*
 * Carries the outcome of an update download, with optional file paths.
 */
namespace VoiceType.Services;

public sealed record ApplicationUpdateDownloadResult(
    bool Success,
    string? ExecutablePath,
    string? PackagePath,
    string Message);
