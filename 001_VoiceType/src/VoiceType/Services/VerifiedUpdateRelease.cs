/*
 * Holds an envelope byte array together with a SignedUpdateCatalog as one record.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace VoiceType.Services;

internal sealed record VerifiedUpdateRelease(byte[] Envelope, SignedUpdateCatalog Catalog);
