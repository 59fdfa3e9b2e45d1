/*
 * Describes one signed download for a release: its URL, byte size, SHA-256 hex digest and a
 * mapping from component keys to archive member names.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace VoiceType.Services;

internal sealed record SignedComponentSource(
	string Url,
	long Size,
	string Sha256,
	IReadOnlyDictionary<string, string> Members);
