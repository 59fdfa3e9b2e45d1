using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceType.Services;

namespace VoiceTypeServices.Tests;

public class SignedUpdateTests {
    private const string Manifest = "Data/Components/component-manifest.json";
    /// <summary>
    /// A fresh 3072-bit key is made once per test run. Its SubjectPublicKeyInfo in base64 is passed
    /// as the publisher key.
    /// </summary>
    private static readonly RSA Key = RSA.Create(3072);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The defaults form a valid catalog; each argument changes one thing for the refusal cases.
    /// </summary>
    private static byte[] Payload(string version = "4.2.0", string manifest = Manifest) => JsonSerializer.SerializeToUtf8Bytes(new {
        Version = version,
        SchemaVersion = 2,
        MinimumServiceVersion = "4.1.101",
        RequiredFiles = new[] { Manifest },
        Files = new[] { new { Key = "VoiceType.exe", Size = 10, Sha256 = new string('a', 64) }, new { Key = manifest, Size = 5, Sha256 = new string('b', 64) } }
    });

    private static byte[] Envelope(byte[] payload, byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new { Payload = payload, Signature = signature });
    private static byte[] Sign(byte[] payload) => Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    [Fact]
    public void Signed_catalog_is_verified_and_a_tampered_one_refused() {
        SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(Envelope(Payload(), Sign(Payload())), PublicKey);
        Assert.Equal("4.2.0", catalog.Version);
        Assert.Equal(["VoiceType.exe", Manifest], catalog.Files.Select(file => file.Key));

        // The signature covers the 4.2.0 payload, but the envelope carries 4.3.0.
        byte[] tampered = Envelope(Payload("4.3.0"), Sign(Payload()));
        Assert.Throws<InvalidDataException>(() => SignedUpdateCatalog.Verify(tampered, PublicKey));
        // The same envelope is refused under the publisher key it was not signed with.
        Assert.Throws<InvalidDataException>(() => SignedUpdateCatalog.Verify(Envelope(Payload(), Sign(Payload()))));
    }

    [Theory]
    [InlineData("4.2", Manifest)]
    [InlineData("4.2.0.1", Manifest)]
    [InlineData("4.2.0", "Data/Components/other.json")]
    public void Signed_catalog_with_a_short_version_or_without_the_manifest_is_refused(string version, string manifest) {
        byte[] payload = Payload(version, manifest);
        Assert.Throws<InvalidDataException>(() => SignedUpdateCatalog.Verify(Envelope(payload, Sign(payload)), PublicKey));
    }

    [Theory]
    [InlineData("4.1.101", true)]
    [InlineData("4.1.100", false)]
    [InlineData(null, false)]
    public void Service_version_gate(string? installed, bool accepted) {
        SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(Envelope(Payload(), Sign(Payload())), PublicKey);
        if (accepted) catalog.RequireServiceVersion(installed);
        else Assert.Equal("4.1.101", Assert.Throws<UpdateServiceVersionException>(() => catalog.RequireServiceVersion(installed)).RequiredVersion);
    }

    [Theory]
    [InlineData("VoiceType.exe", "Application")]
    [InlineData("Models/ggml-large-v3-turbo.bin", "Models")]
    [InlineData("Data/Vad/ggml-silero-v6.2.0.bin", "Vad")]
    [InlineData("Data/Dictionaries/Wiktionary/RussianSlang.txt", "Dictionaries")]
    [InlineData("runtimes/cuda/cublas64_13.dll", "CudaRuntime")]
    [InlineData("runtimes/whisper/cuda/whisper.dll", "Application")]
    [InlineData("Licenses/NAudio/LICENSE", "Application")]
    public void Signed_file_is_classified(string key, string destination) {
        Assert.Equal(destination, SignedPackagePaths.Classify(key).ToString());
    }

    [Theory]
    [InlineData("../VoiceType.exe")]
    [InlineData("Data//Vad/model.bin")]
    [InlineData("Models/model.exe")]
    [InlineData("runtimes/whisper/com1.dll")]
    [InlineData("Data/Benchmark/sample.wav.")]
    public void Unsafe_or_unknown_signed_file_is_refused(string key) {
        Assert.Throws<InvalidDataException>(() => SignedPackagePaths.Classify(key));
    }

    private static readonly byte[] ManifestBytes = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"cuda":{"toolkit":"13.0"}}""");

    /// <summary>
    /// The manifest's size and hash are computed from ManifestBytes so they match
    /// ComponentManifest. The other hashes are filler.
    /// </summary>
    private static byte[] SourceEnvelope(string sourceUrl) {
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
        // Signed with the test key, so only the source URL decides the outcome.
        return Envelope(payload, Sign(payload));
    }

    // The desktop program verifies the same envelope and downloads the components from the
    // publisher's download host, so the service must accept that host too.
    [Theory]
    [InlineData("https://downloads.example/pub/VoiceType/VoiceType-Components.zip", true)]
    [InlineData("https://downloads.example/pub/VoiceType/other.zip", false)]
    [InlineData("https://elsewhere.example/pub/VoiceType/VoiceType-Components.zip", false)]
    public void Component_source_host_is_the_one_the_desktop_program_accepts(string url, bool accepted) {
        if (accepted) Assert.Single(SignedUpdateCatalog.Verify(SourceEnvelope(url), PublicKey).ComponentSources!);
        else Assert.Throws<InvalidDataException>(() => SignedUpdateCatalog.Verify(SourceEnvelope(url), PublicKey));
    }
}
