/*
 * Checks a signed release catalog before an update may use it. Verify limits the raw envelope
 * size, checks the RSA signature over the payload bytes with the embedded public key, and only
 * then deserializes the payload. It then checks the version, schema, file entries, the host and
 * manifest entries, schema 2 compatibility data and, through ValidateComponentSources, the
 * optional download map. A caller later passes the installed service version to
 * RequireServiceVersion on the verified catalog. Both paths share TryParseReleaseVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace VoiceType.Services;

internal sealed record SignedUpdateCatalog(string Version, IReadOnlyList<SignedUpdateFile> Files, int SchemaVersion = 1, string? MinimumServiceVersion = null, IReadOnlyList<string>? RequiredFiles = null, byte[]? ComponentManifest = null, IReadOnlyList<SignedComponentSource>? ComponentSources = null)
{
    internal const string FileName = "VoiceType-Release.json", PublisherPublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxkG+6k7JmJajzqYCml3nR+tdepU0m3XH+HdObJ07xzcZE1HSfbMBTJ6y5BxrHmqb2mRp/yRatCZGRQecBkBpncgxh9cAKq21McdQod+j+uItxz/StpYsnMddG4Azsf/VmC36p1qdq9IAJtCVf4vaeYCjht0ubkLzfTIY42uWKEVGMBNLD0EKy9DtiQyTblJOTl0ugch7mSJgraDICFBnX2kq/J/QnX+M8U8kA9hgKGYzYAt2bhB633E4w2NKqiEBEX2YPuLLSqUIad8j9g/ZuQtGSYXLXd+UF+kZRmPJ0kbo6ANoP03p5cewGtXtc5oJjNfbuml5W1Sb7OvZt4nglYrZU2ca52uuVm95iU2UtAJ30JEdpgN+NKVTfVcqLCLJlb6Pyh4ZrKubdWeDNxQ5O4zL99kYMYK3iBh1mWx+UgvCwNVMB7EWa4OAShGbHUgPA1D3LRgkMA1xUTf1X07qi0fcxcX2kAfY/ANKdzSYoFBmAORRqakF2byySYRtQollAgMBAAE=";
    /// <summary>
    /// The envelope size is bounded before any parsing. Only schema 2 may carry a minimum service
    /// version or download sources.
    /// </summary>
    internal const int MaximumEnvelopeSize = 160_000, CurrentSchema = 2;
    internal static SignedUpdateCatalog Verify(byte[] envelopeBytes, string publicKey = PublisherPublicKey)
    {
        if (envelopeBytes.Length is < 1 or > MaximumEnvelopeSize) throw new InvalidDataException("Invalid release catalog size.");
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(envelopeBytes) ?? throw new InvalidDataException("Missing release catalog.");
        using RSA rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // The signature covers the payload bytes exactly as received, with SHA-256 and PKCS#1 v1.5
        // padding, so no catalog field is read before this check passes.
        if (!rsa.VerifyData(envelope.Payload, envelope.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The VoiceType release signature is invalid.");
        SignedUpdateCatalog catalog = JsonSerializer.Deserialize<SignedUpdateCatalog>(envelope.Payload) ?? throw new InvalidDataException("Missing signed release data.");
        // A null Files list gives a null Count, which falls outside 1 to 256 and is rejected.
        if (!TryParseReleaseVersion(catalog.Version, out Version? version) || catalog.SchemaVersion is < 1 or > 2 || (catalog.Files?.Count is not (> 0 and <= 256))) throw new InvalidDataException("Invalid signed release data.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (SignedUpdateFile file in catalog.Files)
        {
            // The key set ignores case, so "a.dll" and "A.DLL" count as duplicates. The digest
            // must be exactly 64 hex digits in either case.
            if (file?.Key is null || !seen.Add(file.Key) || file.Size is < 1 or > 8_000_000_000 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid signed component.");
            SignedPackagePaths.Classify(file.Key);
        }
        // This set is ordinal, so the host and manifest names below must match exactly.
        var keys = new HashSet<string>(catalog.Files.Select(file => file.Key), StringComparer.Ordinal);
        // A partial signed release must not become servicing state, even when MinimumServiceVersion is
        // absent; keep the complete component and host payload as the cryptographic invariant.
        if (!keys.Contains("VoiceType.exe") || !keys.Contains("Data/Components/component-manifest.json")) throw new InvalidDataException("Incomplete signed release.");
        // In schema 2, a minimum of 1.4.0 on a 1.3.0 release is rejected. RequiredFiles must be
        // distinct, must be listed in Files, must include the manifest and must never include the
        // host executable.
        if (catalog.SchemaVersion == 2
            && (!TryParseReleaseVersion(catalog.MinimumServiceVersion, out Version? requirement) || requirement > version || catalog.RequiredFiles is not { Count: > 0 } required || required.Count > keys.Count
                || required.Distinct(StringComparer.Ordinal).Count() != required.Count || !required.Contains("Data/Components/component-manifest.json", StringComparer.Ordinal)
                || required.Any(key => key is null || !keys.Contains(key) || key == "VoiceType.exe"))) throw new InvalidDataException("Invalid signed compatibility requirements.");
        catalog.ValidateComponentSources();
        return catalog;
    }
    private void ValidateComponentSources()
    {
        // A catalog with neither field skips download checks, but a catalog with only one of them
        // fails the next test.
        if (ComponentManifest is null && ComponentSources is null) return;
        if (SchemaVersion != CurrentSchema || ComponentManifest is not { Length: > 0 and <= 32_000 }
            || ComponentSources is not { Count: > 0 and <= 256 }) throw new InvalidDataException("The component download catalog is incomplete.");
        Dictionary<string, SignedUpdateFile> files = Files.ToDictionary(file => file.Key, StringComparer.Ordinal);
        SignedUpdateFile manifest = files["Data/Components/component-manifest.json"];
        // The embedded manifest bytes must match both the size and the SHA-256 digest of the
        // signed manifest entry.
        if (manifest.Size != ComponentManifest.Length || !manifest.MatchesDigest(SHA256.HashData(ComponentManifest))) throw new InvalidDataException("The component manifest does not match the signed release.");
        // Every component except the host and manifest must be claimed by exactly one source
        // member.
        HashSet<string> expected = files.Keys.ToHashSet(StringComparer.Ordinal);
        expected.Remove("VoiceType.exe");
        expected.Remove("Data/Components/component-manifest.json");
        foreach (SignedComponentSource source in ComponentSources)
        {
            // Sources must be absolute HTTPS URLs on the default port with no user info or
            // fragment, served from the listed hosts. The last host is further limited to a single
            // archive path.
            if (source is null || !Uri.TryCreate(source.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
                || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
                || uri.Host is not ("github.com" or "huggingface.co" or "developer.download.nvidia.com" or "api.nuget.org" or "downloads.example")
                || uri.Host == "downloads.example" && uri.AbsolutePath != "/pub/VoiceType/VoiceType-Components.zip" || source.Size is < 1 or > 8_000_000_000
                || source.Sha256 is not { Length: 64 } || !source.Sha256.All(Uri.IsHexDigit) || source.Members is not { Count: > 0 }) throw new InvalidDataException("Invalid component download source.");
            foreach (var (key, targetHash) in source.Members)
            {
                // Remove fails for an unknown key or for a key already claimed by an earlier
                // member. A null target hash means the download is the file itself, so it must be
                // the only member with the same size and digest. A non-null target hash must be 1
                // to 240 characters.
                if (!expected.Remove(key) || targetHash is { Length: 0 or > 240 }
                    || (targetHash is null && (source.Members.Count != 1 || source.Size != files[key].Size || !source.Sha256.Equals(files[key].Sha256, StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidDataException("Invalid component download mapping.");
            }
        }
        // Any leftover key is a signed file that nothing downloads.
        if (expected.Count > 0) throw new InvalidDataException("A signed component has no download source.");
    }
    // The privileged updater is trusted for the action catalog; this release gate keeps an older
    // service from applying a package that its own install health action can no longer repair.
    internal void RequireServiceVersion(string? installedVersion)
    {
        // Only a schema 2 catalog with a parseable minimum can be gated. Anything else is refused
        // as an unsupported format.
        if (SchemaVersion != CurrentSchema || !TryParseReleaseVersion(MinimumServiceVersion, out Version? required))
            throw new InvalidDataException("This release uses an unsupported update format.");
        // An installed version that does not parse is handled like one that is too old.
        if (!TryParseReleaseVersion(installedVersion, out Version? installed) || installed < required) throw new UpdateServiceVersionException(MinimumServiceVersion!);
    }
    /// <summary>
    /// Accepts only three-part versions whose canonical form matches the text exactly. For example,
    /// "1.02.3" parses, but it prints as "1.2.3", so it is rejected.
    /// </summary>
    private static bool TryParseReleaseVersion(string? text, out Version? version)
    {
        // Version.TryParse accepts short/build-only forms that VoiceType never publishes, so an
        // upgrade cannot mislead a client or participate in component compatibility decisions.
        if (System.Version.TryParse(text, out version) && version?.Revision is -1 && version.Build >= 0) return string.Equals(version.ToString(), text, StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// The signed payload and its signature as they arrive in the outer JSON.
    /// </summary>
    private sealed record Envelope(byte[] Payload, byte[] Signature);
}

/// <summary>
/// Derives from IOException, so handlers for I/O failures also catch it, and it keeps the required
/// version for the caller.
/// </summary>
internal sealed class UpdateServiceVersionException : IOException
{
    internal string RequiredVersion { get; }

    internal UpdateServiceVersionException(string requiredVersion) : base($"The VoiceType update service must be version {requiredVersion} or newer.") => RequiredVersion = requiredVersion;
}
