using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceType.Services;

namespace VoiceType.Tests;

public sealed class ComponentUpdateTests : IDisposable
{
    private const string ManifestKey = "Data/Components/component-manifest.json";
    private const string WhisperKey = "runtimes/whisper/cpu/whisper.dll";
    private const string NemoKey = "runtimes/nemo-speech/cpu/nemo_speech_asr_c.dll";
    /// <summary>
    /// The installed manifest is written from these same bytes, so its hash always matches the
    /// catalog entry.
    /// </summary>
    private static readonly byte[] Manifest = Encoding.UTF8.GetBytes(
        """{"schemaVersion":1,"cuda":{"toolkit":"13.0"},"libraries":{"nemoSpeechCpp":"0.3.0"},"vad":{"version":"6.2.0"}}""");
    /// <summary>
    /// Each test gets its own temporary root, which Dispose deletes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("voicetype-update-").FullName;
    private readonly string app, common, updates;

    public ComponentUpdateTests()
    {
        app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        common = Directory.CreateDirectory(Path.Combine(root, "common")).FullName;
        updates = Directory.CreateDirectory(Path.Combine(root, "updates")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task Signed_catalog_plans_the_changed_file_and_not_the_unchanged_one()
    {
        // The installed whisper.dll differs from the catalog bytes while nemo matches. Only
        // whisper should be planned, and VoiceType.exe, listed but not required, never is.
        byte[] whisper = [1, 2, 3, 4], nemo = [5, 6, 7];
        Write(Path.Combine(app, "Data", "Components", "component-manifest.json"), Manifest);
        Write(Path.Combine(app, "runtimes", "whisper", "cpu", "whisper.dll"), [9, 9]);
        Write(Path.Combine(app, "runtimes", "nemo-speech", "cpu", "nemo_speech_asr_c.dll"), nemo);
        using RSA key = RSA.Create(2048);
        // The catalog is signed with a fresh key and verified against that key's
        // SubjectPublicKeyInfo in base64.
        SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(Sign(key, Catalog(
            "https://downloads.example/pub/VoiceType/VoiceType-Components.zip", 4000,
            (WhisperKey, whisper, "whisper.dll"), (NemoKey, nemo, "nemo_speech_asr_c.dll"))),
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

        DataPackageUpdatePlan plan = await Service(catalog, useMachineService: false).CheckAsync(false, null, CancellationToken.None);

        Assert.Equal(WhisperKey, Assert.Single(plan.Entries).Key);
        Assert.Equal("5.0.0", plan.Identity);
        // DownloadBytes is the size of the source (4000), not the 4 bytes of the changed file.
        Assert.Equal(4000, plan.DownloadBytes);
        Assert.False(plan.BlocksApplication);
    }

    [Fact]
    public async Task Catalog_older_than_the_installed_data_blocks_the_update()
    {
        // The installed manifest has nemoSpeechCpp 0.4.0 while the catalog carries 0.3.0. The
        // update is refused with one message and nothing planned, even though whisper.dll differs.
        Write(Path.Combine(app, "Data", "Components", "component-manifest.json"), Encoding.UTF8.GetBytes(
            """{"schemaVersion":1,"cuda":{"toolkit":"13.0"},"libraries":{"nemoSpeechCpp":"0.4.0"}}"""));
        Write(Path.Combine(app, "runtimes", "whisper", "cpu", "whisper.dll"), [9]);
        SignedUpdateCatalog catalog = Catalog(
            "https://downloads.example/pub/VoiceType/VoiceType-Components.zip", 10, (WhisperKey, [1], "whisper.dll"));

        DataPackageUpdatePlan plan = await Service(catalog, useMachineService: false).CheckAsync(false, null, CancellationToken.None);

        Assert.True(plan.BlocksApplication);
        Assert.Empty(plan.Entries);
        Assert.Single(plan.Messages);
    }

    [Fact]
    public async Task Prepared_update_from_a_local_server_is_installed_into_relocated_storage()
    {
        // The byte cast wraps after 255, so the 3000 bytes repeat 0..255.
        byte[] model = Enumerable.Range(0, 3000).Select(index => (byte)index).ToArray();
        string relocated = Directory.CreateDirectory(Path.Combine(root, "moved", "SpeechModels")).FullName;
        // After this registration, the key "Models/test.bin" resolves to test.bin inside the
        // relocated folder instead of common/Models.
        RelocatedStorageResolver.Register(common, RelocatedStorageResolver.SpeechModelsId, relocated);
        // This holds different bytes from the catalog, so the file is planned.
        Write(Path.Combine(relocated, "test.bin"), [7, 7, 7]);
        Write(Path.Combine(app, "Data", "Components", "component-manifest.json"), Manifest);
        using var server = new FileServer(model);
        // A single member that is null makes the whole source the file, with the file's own hash.
        // RequiredFiles is cut to the manifest so that the runtimes are not demanded.
        SignedUpdateCatalog catalog = Catalog(server.Uri.ToString(), model.Length, ("Models/test.bin", model, null))
            with { RequiredFiles = [ManifestKey] };
        CatalogComponentUpdateService service = Service(catalog, useMachineService: true);

        DataPackageUpdatePlan plan = await service.CheckAsync(false, null, CancellationToken.None);
        Assert.True(plan.RelocatedOnly);
        PreparedDataUpdate prepared = await service.PrepareAsync(plan, null, CancellationToken.None);
        service.InstallRelocated(prepared);

        Assert.Equal(model, File.ReadAllBytes(Path.Combine(relocated, "test.bin")));
        Assert.False(File.Exists(Path.Combine(common, "Models", "test.bin")));
        // committed.json in the prepared folder records that the install went through.
        Assert.True(File.Exists(Path.Combine(prepared.Directory, "committed.json")));
    }

    [Fact]
    public void Installation_contract_accepts_a_complete_folder_and_refuses_a_missing_runtime()
    {
        Write(Path.Combine(app, "Data", "Components", "component-manifest.json"), Manifest);
        Write(Path.Combine(app, "runtimes", "whisper", "cpu", "whisper.dll"), [1]);
        Write(Path.Combine(app, "runtimes", "nemo-speech", "cpu", "nemo_speech_asr_c.dll"), [1]);
        InstallationHealthCheck.VerifyDataContract(app);

        File.Delete(Path.Combine(app, "runtimes", "nemo-speech", "cpu", "nemo_speech_asr_c.dll"));
        // One missing runtime DLL is enough to fail the contract.
        Assert.Throws<FileNotFoundException>(() => InstallationHealthCheck.VerifyDataContract(app));
    }

    [Fact]
    public void Startup_acknowledgement_written_by_the_data_update_worker_is_read_back()
    {
        // This test uses the real updates folder. The Guid makes the ack name unique, and the
        // finally block removes both files.
        Directory.CreateDirectory(AppPaths.UpdatesDirectory);
        string pending = Path.Combine(AppPaths.UpdatesDirectory, "pending-startup.txt");
        string ack = Path.Combine(AppPaths.UpdatesDirectory, "startup-data-" + Guid.NewGuid().ToString("N") + ".ack");
        try
        {
            DataUpdateWorker.WritePendingStartup(pending, ack, Environment.ProcessPath!, AppVersion.Current);
            ApplicationUpdateApplyService.AcknowledgeStartup([]);
            // The acknowledgement is the id of the process that started.
            Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(ack));
        }
        finally
        {
            File.Delete(pending);
            File.Delete(ack);
        }
    }

    private CatalogComponentUpdateService Service(SignedUpdateCatalog catalog, bool useMachineService) =>
        new(new HttpClient(), catalog, new DataPackagePaths(app, common, false), updates, useMachineService, _ => false);

    /// <summary>
    /// A schema 2 catalog for release 5.0.0 whose files come from one source; a null member is the
    /// source itself.
    /// </summary>
    private static SignedUpdateCatalog Catalog(string url, long size, params (string Key, byte[] Bytes, string? Member)[] files) => new(
        "5.0.0",
        [new("VoiceType.exe", 1, Hash([0])), new(ManifestKey, Manifest.Length, Hash(Manifest)),
            .. files.Select(file => new SignedUpdateFile(file.Key, file.Bytes.Length, Hash(file.Bytes)))],
        2,
        "1.0.0",
        [ManifestKey, .. files.Select(file => file.Key)],
        Manifest,
        [new(url, size, files.Length == 1 && files[0].Member is null ? Hash(files[0].Bytes) : new string('a', 64),
            files.ToDictionary(file => file.Key, file => file.Member!))]);

    /// <summary>
    /// The signature covers the exact serialized payload bytes. Both byte arrays go into the
    /// envelope as base64 strings.
    /// </summary>
    private static byte[] Sign(RSA key, SignedUpdateCatalog catalog)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(catalog);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            Payload = payload,
            Signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        });
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}

/// <summary>
/// Serves one file on 127.0.0.1 with ranged replies, noting each Range asked for.
/// </summary>
internal sealed class FileServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly byte[] content;

    internal FileServer(byte[] content)
    {
        this.content = content;
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind the
        // same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}/file.bin");
        // HttpListener prefixes must end with "/".
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Dispose closes the listener, which makes GetContextAsync throw, and the loop returns.
        _ = Task.Run(ServeAsync);
    }

    internal Uri Uri { get; }
    internal List<string?> Ranges { get; } = [];

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            HttpListenerResponse response = context.Response;
            // The lock is there because the test thread may read Ranges while this loop adds to
            // it.
            lock (Ranges) Ranges.Add(context.Request.Headers["Range"]);
            long from = 0, to = content.Length - 1;
            if (context.Request.Headers["Range"] is { } range)
            {
                // "bytes=1000-" on 3000 bytes serves 1000–2999 with Content-Range "bytes
                // 1000-2999/3000". A closed end is clamped to the last byte.
                string[] bounds = range["bytes=".Length..].Split('-');
                from = long.Parse(bounds[0]);
                to = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), to) : to;
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{to}/{content.Length}";
            }
            // Without a Range header, the reply is a 200 carrying the whole file.
            response.ContentLength64 = to - from + 1;
            await response.OutputStream.WriteAsync(content.AsMemory((int)from, (int)(to - from + 1)));
            response.Close();
        }
    }
}
