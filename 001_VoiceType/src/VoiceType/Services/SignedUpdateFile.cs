/*
 * Records a signed file's key, size and hex SHA-256, and compares a computed digest with that hex
 * value in fixed time.
 */
using System.Security.Cryptography;

namespace VoiceType.Services;

/// <summary>
/// Identifies one verified update file.
/// </summary>
internal sealed record SignedUpdateFile(string Key, long Size, string Sha256, DateTime? ModifiedUtc = null)
{
    internal bool MatchesDigest(ReadOnlySpan<byte> digest) => CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(Sha256));
}
