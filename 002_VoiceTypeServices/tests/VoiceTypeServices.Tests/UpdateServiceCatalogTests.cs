using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceType.Services;

namespace VoiceTypeServices.Tests;

public class UpdateServiceCatalogTests {
    private const string Manifest = "Data/Components/component-manifest.json";
    private static readonly RSA Key = RSA.Create(3072);
    private static readonly byte[] ManifestBytes = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"cuda":{"toolkit":"13.0"}}""");

    private static byte[] Envelope(string sourceUrl) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new {
            Version = "4.2.0",
            SchemaVersion = 2,
            MinimumServiceVersion = "4.1.101",
            RequiredFiles = new[] { Manifest },
            ComponentManifest = ManifestBytes,
            Files = new[] {
                new { Key = "VoiceType.exe", Size = 10L, Sha256 = new string('a', 64) },
                new { Key = Manifest, Size = (long)ManifestBytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(ManifestBytes)) },
                new { Key = "Data/Vad/ggml-silero-v6.2.0.bin", Size = 5L, Sha256 = new string('b', 64) }
            },
            ComponentSources = new[] {
                new { Url = sourceUrl, Size = 100L, Sha256 = new string('c', 64), Members = new Dictionary<string, string> { ["Data/Vad/ggml-silero-v6.2.0.bin"] = "ggml-silero-v6.2.0.bin" } }
            }
        });
        byte[] signature = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new { Payload = payload, Signature = signature });
    }

    // The desktop program verifies the same envelope and downloads the components from the
    // publisher's download host, so the service must accept that host too.
    [Theory]
    [InlineData("https://downloads.example/pub/VoiceType/VoiceType-Components.zip", true)]
    [InlineData("https://downloads.example/pub/VoiceType/other.zip", false)]
    [InlineData("https://elsewhere.example/pub/VoiceType/VoiceType-Components.zip", false)]
    public void Component_source_host_is_the_one_the_desktop_program_accepts(string url, bool accepted) {
        string key = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
        if (accepted) Assert.Single(SignedUpdateCatalog.Verify(Envelope(url), key).ComponentSources!);
        else Assert.Throws<InvalidDataException>(() => SignedUpdateCatalog.Verify(Envelope(url), key));
    }
}
