/*
 * Checks a signed release envelope and builds a validated release catalog from it. Verify rejects
 * envelopes by size, then checks an RSA PKCS#1 SHA-256 signature over the raw payload bytes, and
 * only then parses the payload, so every catalog field comes from signed bytes. It then applies
 * per-file rules, requires the executable and manifest entries, checks the schema-2 compatibility
 * fields, and through ValidateComponentSources requires that every other component gets exactly
 * one download source. RequireServiceVersion is used later on a verified catalog to compare an
 * installed version with the signed minimum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace VoiceType.Services;

internal sealed record SignedUpdateCatalog(
	string Version,
	IReadOnlyList<SignedUpdateFile> Files,
	int SchemaVersion = 1,
	string? MinimumServiceVersion = null,
	IReadOnlyList<string>? RequiredFiles = null,
	byte[]? ComponentManifest = null,
	IReadOnlyList<SignedComponentSource>? ComponentSources = null)
{
	internal const string FileName = "VoiceType-Release.json";
	/// <summary>
	/// The limit is in bytes and is checked before any JSON parsing; an empty array is also
	/// rejected.
	/// </summary>
	internal const int MaximumEnvelopeSize = 160_000;
	/// <summary>
	/// Schema 1 catalogs skip the compatibility checks in Verify, and RequireServiceVersion rejects
	/// them.
	/// </summary>
	internal const int CurrentSchema = 2;
	/// <summary>
	/// Base64 SubjectPublicKeyInfo for the RSA key that Verify uses unless a caller passes another
	/// key.
	/// </summary>
	internal const string PublisherPublicKey =
		"MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxkG+6k7JmJajzqYCml3n" +
		"R+tdepU0m3XH+HdObJ07xzcZE1HSfbMBTJ6y5BxrHmqb2mRp/yRatCZGRQecBkBp" +
		"ncgxh9cAKq21McdQod+j+uItxz/StpYsnMddG4Azsf/VmC36p1qdq9IAJtCVf4va" +
		"eYCjht0ubkLzfTIY42uWKEVGMBNLD0EKy9DtiQyTblJOTl0ugch7mSJgraDICFBn" +
		"X2kq/J/QnX+M8U8kA9hgKGYzYAt2bhB633E4w2NKqiEBEX2YPuLLSqUIad8j9g/Z" +
		"uQtGSYXLXd+UF+kZRmPJ0kbo6ANoP03p5cewGtXtc5oJjNfbuml5W1Sb7OvZt4ng" +
		"lYrZU2ca52uuVm95iU2UtAJ30JEdpgN+NKVTfVcqLCLJlb6Pyh4ZrKubdWeDNxQ5" +
		"O4zL99kYMYK3iBh1mWx+UgvCwNVMB7EWa4OAShGbHUgPA1D3LRgkMA1xUTf1X07q" +
		"i0fcxcX2kAfY/ANKdzSYoFBmAORRqakF2byySYRtQollAgMBAAE=";

	/// <summary>
	/// Every failure surfaces as InvalidDataException, except any exception that Classify or the
	/// JSON and base64 calls may raise themselves.
	/// </summary>
	internal static SignedUpdateCatalog Verify(byte[] envelopeBytes, string publicKey = PublisherPublicKey)
	{
		if (envelopeBytes.Length is < 1 or > MaximumEnvelopeSize)
			throw new InvalidDataException("Invalid release catalog size.");
		// System.Text.Json reads the byte[] properties Payload and Signature from base64 strings.
		var envelope = JsonSerializer.Deserialize<Envelope>(envelopeBytes)
			?? throw new InvalidDataException("Missing release catalog.");
		using var rsa = RSA.Create();
		rsa.ImportSubjectPublicKeyInfo(
			Convert.FromBase64String(publicKey),
			out _);
		if (!rsa.VerifyData(
			envelope.Payload,
			envelope.Signature,
			HashAlgorithmName.SHA256,
			RSASignaturePadding.Pkcs1))
			throw new InvalidDataException("The VoiceType release signature is invalid.");
		var catalog = JsonSerializer.Deserialize<SignedUpdateCatalog>(envelope.Payload)
			?? throw new InvalidDataException("Missing signed release data.");
		// The version must round-trip as exactly three parts, and there must be 1 to 256 file
		// entries.
		if (!TryParseReleaseVersion(catalog.Version, out var releaseVersion) ||
			catalog.SchemaVersion is < 1 or > CurrentSchema ||
			catalog.Files is not { Count: > 0 and <= 256 })
			throw new InvalidDataException("Invalid signed release data.");
		// Keys are compared case-insensitively here, so "a.dll" and "A.dll" count as duplicates.
		var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in catalog.Files)
		{
			// The null-conditional also rejects null entries in the list; sizes run from 1 byte to
			// 8,000,000,000, and the digest must be 64 hex digits in either case.
			if (file?.Key is null || !seenKeys.Add(file.Key) ||
				file.Size is < 1 or > 8_000_000_000 ||
				file.Sha256 is not { Length: 64 } ||
				!file.Sha256.All(Uri.IsHexDigit))
				throw new InvalidDataException("Invalid signed component.");
			SignedPackagePaths.Classify(file.Key);
		}
		// Keys are already unique ignoring case, so this ordinal set has one key per file entry.
		var fileKeys = new HashSet<string>(
			catalog.Files.Select(static file => file.Key),
			StringComparer.Ordinal);
		if (!fileKeys.Contains("VoiceType.exe") ||
			!fileKeys.Contains("Data/Components/component-manifest.json"))
			throw new InvalidDataException("Incomplete signed release.");
		// Example: release 2.1.0 with minimum 2.2.0 fails. Required files must be non-empty,
		// distinct and listed in Files, must include the manifest, and must exclude the
		// executable.
		if (catalog.SchemaVersion == CurrentSchema &&
			(!TryParseReleaseVersion(catalog.MinimumServiceVersion, out var minimumVersion) ||
			 minimumVersion > releaseVersion ||
			 catalog.RequiredFiles is not { Count: > 0 } requiredFiles ||
			 requiredFiles.Count > fileKeys.Count ||
			 requiredFiles.Distinct(StringComparer.Ordinal).Count() != requiredFiles.Count ||
			 !requiredFiles.Contains(
				"Data/Components/component-manifest.json",
				StringComparer.Ordinal) ||
			 requiredFiles.Any(key => key is null ||
				!fileKeys.Contains(key) ||
				key == "VoiceType.exe")))
			throw new InvalidDataException("Invalid signed compatibility requirements.");
		catalog.ValidateComponentSources();
		return catalog;
	}

	/// <summary>
	/// Runs only from Verify, after Files has been checked, so the manifest key is known to exist.
	/// </summary>
	private void ValidateComponentSources()
	{
		// A catalog with neither field has no download catalog; supplying only one of the two
		// reaches the throw below.
		if (ComponentManifest is null && ComponentSources is null) return;
		if (SchemaVersion != CurrentSchema ||
			ComponentManifest is not { Length: > 0 and <= 32_000 } ||
			ComponentSources is not { Count: > 0 and <= 256 })
			throw new InvalidDataException(
				"The component download catalog is incomplete.");
		var filesByKey = Files.ToDictionary(
			static file => file.Key,
			StringComparer.Ordinal);
		// The detached manifest file is verified by the envelope file entry.
		var manifestFile = filesByKey["Data/Components/component-manifest.json"];
		// The inline manifest bytes must match the signed file entry in both length and digest.
		if (manifestFile.Size != ComponentManifest.Length ||
			!manifestFile.MatchesDigest(SHA256.HashData(ComponentManifest)))
			throw new InvalidDataException(
				"The component manifest does not match the signed release.");
		// The executable and manifest are removed, so a source that maps either one fails at
		// Remove below.
		var unassigned = filesByKey.Keys.ToHashSet(StringComparer.Ordinal);
		unassigned.Remove("VoiceType.exe");
		unassigned.Remove("Data/Components/component-manifest.json");
		foreach (var source in ComponentSources)
		{
			// URLs must be absolute https on the default port, with no user info or fragment, on
			// one of the listed hosts; for the last host only one exact path is allowed.
			if (source is null ||
				!Uri.TryCreate(source.Url, UriKind.Absolute, out var sourceUri) ||
				sourceUri.Scheme != Uri.UriSchemeHttps ||
				!sourceUri.IsDefaultPort ||
				sourceUri.UserInfo.Length != 0 ||
				sourceUri.Fragment.Length != 0 ||
				(sourceUri.Host is not ("github.com" or "huggingface.co" or
					"developer.download.nvidia.com" or "api.nuget.org" or
					"downloads.example")) ||
				(sourceUri.Host == "downloads.example" &&
					sourceUri.AbsolutePath != "/pub/VoiceType/VoiceType-Components.zip") ||
				source.Size is < 1 or > 8_000_000_000 ||
				source.Sha256 is not { Length: 64 } ||
				!source.Sha256.All(Uri.IsHexDigit) ||
				source.Members is not { Count: > 0 })
				throw new InvalidDataException("Invalid component download source.");
			// Each key can be claimed once. A second claim or an unknown key fails. A null member
			// means the download is the component file itself. It must then be the source's only
			// mapping, and its size and digest must equal that file's entry. Short-circuiting
			// ensures filesByKey is indexed only after Remove succeeds.
			foreach (var (componentKey, archiveMember) in source.Members)
			{
				if (!unassigned.Remove(componentKey) ||
					archiveMember is not null &&
					(archiveMember.Length > 240 || archiveMember.Length == 0) ||
					archiveMember is null &&
					(source.Members.Count != 1 || source.Size != filesByKey[componentKey].Size ||
					 !source.Sha256.Equals(
						filesByKey[componentKey].Sha256,
						StringComparison.OrdinalIgnoreCase)))
					throw new InvalidDataException(
						"Invalid component download mapping.");
			}
		}
		// Every component other than the executable and manifest must be claimed by some source.
		if (unassigned.Count != 0)
			throw new InvalidDataException(
				"A signed component has no download source.");
	}

	/// <summary>
	/// Example: with minimum 2.0.0, installed 1.9.5 or an unparsable string throws
	/// UpdateServiceVersionException, while 2.0.0 passes.
	/// </summary>
	internal void RequireServiceVersion(string installedVersion)
	{
		if (SchemaVersion != CurrentSchema ||
			MinimumServiceVersion is not { } minimumText ||
			!TryParseReleaseVersion(minimumText, out var minimumVersion))
			throw new InvalidDataException(
				"This release uses an unsupported update format.");
		if (!TryParseReleaseVersion(installedVersion, out var installedVersionValue) ||
			installedVersionValue < minimumVersion)
			throw new UpdateServiceVersionException(MinimumServiceVersion);
	}

	private static bool TryParseReleaseVersion(
		string? text, out Version version)
		=> System.Version.TryParse(text, out version) &&
			version.Revision == -1 && version.Build >= 0 &&
			version.ToString() == text;

	private sealed record Envelope(byte[] Payload, byte[] Signature);
}

internal sealed partial class UpdateServiceVersionException : IOException
{
	/// <summary>
	/// Carries the signed minimum version, which is also formatted into the localized message.
	/// </summary>
	internal string RequiredVersion { get; }

	internal UpdateServiceVersionException(string requiredVersion)
		: base(LocalizationService.Get("UpdateServiceVersionRequired", requiredVersion))
		=> RequiredVersion = requiredVersion;
}
