/*
 * Moves signed releases from the program to a privileged update service. The published catalog is
 * downloaded, checked against the publisher key and cached on disk; a local copy is used when it
 * matches the running version. The catalog envelope and the chosen payload files go over a named
 * pipe, which returns a transaction id. Completion is then tracked through a shared status file,
 * either by polling here or by a detached PowerShell monitor that restarts the program. Every path
 * that sends or accepts a catalog first checks the installed service version against it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace VoiceType.Services;

/// <summary>
/// All state lives on disk (the cached catalog and the status file written by the service), so
/// calls from different parts of the program share it only through those files.
/// </summary>
internal static class MachineUpdateClient
{
    private static readonly Uri CatalogUri = new("https://proj.weldatia.ru/pub/VoiceType/VoiceType-Release.json");
    private static string CachedCatalogPath => Path.Combine(AppPaths.UpdatesDirectory, SignedUpdateCatalog.FileName);

    /// <summary>
    /// Any ProductVersion that Version cannot parse counts as too old, so it throws just as a low
    /// version does. For example, "4.1.100" parses but compares below the fixed minimum.
    /// </summary>
    internal static void RequireLiveModels()
    {
        if (!Version.TryParse(
                FileVersionInfo.GetVersionInfo(MachineUpdateLocations.ServiceExecutable).ProductVersion,
                out Version? serviceVersion) ||
            serviceVersion < new Version(4, 1, 101))
        {
            throw new IOException(LocalizationService.Get("UpdateServiceVersionRequired", "4.1.101"));
        }
    }

    /// <summary>
    /// Rejects a verified catalog published for a different release than the one the caller chose.
    /// The service version is checked before the caller acts on it.
    /// </summary>
    internal static async Task<VerifiedUpdateRelease> ReadReleaseAsync(HttpClient http, string expectedVersion, CancellationToken token)
    {
        VerifiedUpdateRelease release = await ReadPublishedReleaseAsync(http, token);
        if (release.Catalog.Version != expectedVersion)
            throw new InvalidDataException("The signed catalog does not match the selected release.");
        RequireInstalledService(release.Catalog);
        return release;
    }

    /// <summary>
    /// Streams the response instead of buffering it, so the Content-Length check can refuse an
    /// oversized body before anything is read.
    /// </summary>
    internal static async Task<VerifiedUpdateRelease> ReadPublishedReleaseAsync(HttpClient http, CancellationToken token)
    {
        using HttpResponseMessage response = await http.GetAsync(CatalogUri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > SignedUpdateCatalog.MaximumEnvelopeSize)
            throw new InvalidDataException("The release catalog is too large.");
        await using Stream source = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte larger than the limit. A body without a Content-Length that runs
        // past the limit yields limit+1 bytes instead of being silently cut to exactly the limit.
        byte[] envelope = new byte[SignedUpdateCatalog.MaximumEnvelopeSize + 1];
        int length = await source.ReadAtLeastAsync(envelope, envelope.Length, false, token);
        byte[] bytes = envelope[..length];
        SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(
            bytes,
            SignedUpdateCatalog.PublisherPublicKey);
        // Only catalogs that carry component sources are written to the cache.
        if (catalog.ComponentSources is not null)
            await CacheCatalogAsync(bytes, token);
        return new VerifiedUpdateRelease(bytes, catalog);
    }

    private static async Task CacheCatalogAsync(byte[] bytes, CancellationToken token)
    {
        // The unique temporary name keeps concurrent writers from sharing one partial file.
        string path = CachedCatalogPath;
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The existing file is read only when its length matches. Otherwise it is compared as
            // empty, so a rewrite happens without a byte-by-byte read.
            byte[] cached = File.Exists(path) && new FileInfo(path).Length == bytes.Length ? await File.ReadAllBytesAsync(path, token) : [];
            if (bytes.AsSpan().SequenceEqual(cached))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(temporary, bytes, token);
            // Writing to the temporary file and then replacing the target means readers never see
            // a half-written catalog.
            File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial component offer can be applied even when file user data
            // is locked or temporarily unavailable. Never turn that successful
            // privileged operation into a public network failure.
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and the delete then
            // does nothing. It only matters when the write failed part way.
            try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The signed catalog of the running version: the cached published catalog or the one the
    /// installer shipped, whichever names it, else the published catalog, which must name it. The
    /// service refuses files from any other release.
    /// </summary>
    internal static async Task<VerifiedUpdateRelease> ReadInstalledReleaseAsync(CancellationToken token)
    {
        // The cache is tried before the catalog shipped with the installer, so a newer cached copy
        // for the same version wins.
        foreach (string path in new[] { CachedCatalogPath, Path.Combine(AppPaths.ApplicationDirectory, "Data", "Components", SignedUpdateCatalog.FileName) })
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                byte[] bytes = await File.ReadAllBytesAsync(path, token);
                SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(bytes);
                // A valid catalog for another version is skipped, not treated as an error.
                if (catalog.Version != AppVersion.Current)
                    continue;
                RequireInstalledService(catalog);
                return new VerifiedUpdateRelease(bytes, catalog);
            }
            catch (UpdateServiceVersionException)
            {
                // This is caught before the broader filter below so that a service-version failure
                // stops the search instead of falling through to the next copy.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException
                or System.Security.Cryptography.CryptographicException or FormatException)
            {
                // An unreadable or damaged copy is passed over; the published catalog is the last resort.
            }
        }
        // Reached only when neither local copy names the running version; the published catalog
        // must then match it, or ReadReleaseAsync throws.
        return await ReadReleaseAsync(ResumableComponentDownload.Client, AppVersion.Current, token);
    }

    internal static async Task SubmitAsync(VerifiedUpdateRelease release, PreparedDataUpdate? data, ApplicationUpdateDownloadResult? application, CancellationToken token)
    {
        (byte[] envelope, SignedUpdateCatalog catalog) = release;
        RequireInstalledService(catalog);
        // Send the application first, then the data in plan order,
        // independently of the download order.
        var files = new List<(int Index, string Path)>();
        // Maps each catalog key to its position. The service receives files by index, and a key
        // absent from the catalog throws on lookup.
        var catalogIndex = catalog.Files.Select((file, index) => (file, index)).ToDictionary(item => item.file.Key, item => item.index, StringComparer.Ordinal);
        if (application is not null) files.Add((catalogIndex["VoiceType.exe"], application.ExecutablePath ?? throw new IOException("The prepared program is missing.")));
        if (data is not null)
            for (int i = 0; i < data.Plan.Entries.Count; i++)
                files.Add((catalogIndex[data.Plan.Entries[i].Key], Path.Combine(data.Directory, i.ToString("D3") + ".payload")));
        string transaction = await SendFilesAsync(release, files, token);
        StartRestartMonitor(transaction);
    }

    internal static async Task InstallComponentsAsync(VerifiedUpdateRelease release, IReadOnlyDictionary<string, string> paths, bool restart, CancellationToken token)
    {
        // Files are sent in catalog order, whatever order the dictionary has.
        var files = release.Catalog.Files.Select((file, index) => (file, index))
            .Where(item => paths.ContainsKey(item.file.Key))
            .Select(item => (item.index, paths[item.file.Key]))
            .ToArray();
        // Catches an empty request and any path key the catalog lacks. For example, two keys of
        // which one is unknown select one file, so 1 ≠ 2 throws.
        if (files.Length == 0 || files.Length != paths.Count)
            throw new InvalidDataException("The component is missing from the signed release.");
        string transaction = await SendFilesAsync(release, files, token);
        if (restart)
        {
            StartRestartMonitor(transaction);
            return;
        }
        // One six-minute budget covers both waiting for a final status and waiting for the service
        // to stop. Running out surfaces as TimeoutException; the caller's cancellation stays one.
        using var completionTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        completionTimeout.CancelAfter(TimeSpan.FromMinutes(6));
        try
        {
            while (true)
            {
                var status = ReadStatus();
                // Status entries from earlier transactions are ignored, since the file holds only
                // the latest one.
                if (status is not null && status.Value.Id == transaction)
                {
                    if (status.Value.State != "pending")
                    {
                        if (status.Value.State != "success") throw new IOException(status.Value.Message);
                        // After success, waiting for the service to stop ensures the installed
                        // files are no longer in use before returning.
                        using var controller = new ServiceController("VoiceTypeUpdate");
                        while (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            await Task.Delay(100, completionTimeout.Token);
                            controller.Refresh();
                        }
                        return;
                    }
                }
                await Task.Delay(250, completionTimeout.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new System.TimeoutException(LocalizationService.Get("NetworkIdleTimeout"));
        }
    }

    private static async Task<string> SendFilesAsync(VerifiedUpdateRelease release, IReadOnlyList<(int Index, string Path)> files, CancellationToken token)
    {
        (byte[] envelope, SignedUpdateCatalog catalog) = release;
        RequireInstalledService(catalog);
        using var controller = new ServiceController("VoiceTypeUpdate");
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // A service still stopping cannot take a new connection, so this waits up to 15
            // seconds. Past that, the delay throws cancellation.
            wait.CancelAfter(TimeSpan.FromSeconds(15));
            while (controller.Status == ServiceControllerStatus.StopPending)
            {
                await Task.Delay(100, wait.Token);
                controller.Refresh();
            }
        }
        // Starting an already-running service leaves the old pipe listener in
        // place. Remember the previous status transaction so that ours can be
        // recognized afterwards.
        string? previousId = ReadStatusId();
        // Only a stopped service is started; a running one already listens on the pipe.
        if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
        using var pipe = new NamedPipeClientStream(".", "weldatia.VoiceType.SignedUpdate.v1",
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification, HandleInheritability.None);
        // Identification level lets the service learn the caller's identity without acting as the
        // caller.
        await pipe.ConnectAsync(10_000, token);
        var writer = new BinaryWriter(pipe, Encoding.UTF8, true);
        // The wire format is: an int32 envelope length, the envelope, an int32 file count, then an
        // int32 catalog index followed by the raw bytes for each file. Nothing marks the end of a
        // file, so the service must know each length from the catalog.
        writer.Write(envelope.Length);
        writer.Write(envelope);
        writer.Write(files.Count);
        foreach ((int index, string path) in files)
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
            // This size check is what keeps the stream in frame. A file of any other length would
            // shift every later field.
            if (file.Length != catalog.Files[index].Size) throw new InvalidDataException("The size differs from the signed release.");
            writer.Write(index);
            await file.CopyToAsync(pipe, token);
        }
        await pipe.FlushAsync(token);
        byte[] accepted = new byte[1];
        // One reply byte: 1 means accepted. Any other value is followed by a length-prefixed UTF-8
        // reason.
        await pipe.ReadExactlyAsync(accepted, token);
        if (accepted[0] != 1)
        {
            string message;
            using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
            {
                try { message = reader.ReadString(); }
                catch (EndOfStreamException) { message = "The VoiceType service declined the update."; }
            }
            throw new IOException(message);
        }
        string? id = ReadStatusId();
        // Acceptance must leave a new 32-hex-digit GUID in the status file. An unchanged id means
        // the status still belongs to an earlier transaction.
        if (id is null || id == previousId || !Guid.TryParseExact(id, "N", out _))
            throw new IOException("Invalid update confirmation.");
        // This id is always a GUID in "N" form, which is why StartRestartMonitor can place it in
        // the script unescaped.
        return id;
    }

    internal static void RequireInstalledService(SignedUpdateCatalog catalog)
    {
        string serviceExecutable = MachineUpdateLocations.ServiceExecutable;
        // A missing executable is reported as a null version, and the catalog decides whether that
        // is acceptable.
        string? installedServiceVersion = File.Exists(serviceExecutable)
            ? FileVersionInfo.GetVersionInfo(serviceExecutable).ProductVersion
            : null;
        catalog.RequireServiceVersion(installedServiceVersion);
    }

    private static string? ReadStatusId() => ReadStatus()?.Id;
    private static (string Id, string State, string Message)? ReadStatus()
    {
        try
        {
            // Sharing ReadWrite and Delete lets the service rewrite or replace the file while it
            // is being read.
            using var file = new FileStream(MachineUpdateLocations.StatusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(file);
            JsonElement root = document.RootElement;
            // A missing file or folder means no transaction yet. Malformed JSON or a missing
            // property still throws to the caller.
            return (root.GetProperty("id").GetString()!, root.GetProperty("state").GetString()!, root.GetProperty("message").GetString() ?? "");
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static void StartRestartMonitor(string transactionId)
    {
        // The restart target is the executable in the machine program directory, not the running
        // process's own path.
        string exePath = Path.Combine(MachineUpdateLocations.ProgramDirectory, "VoiceType.exe");
        string script = """
$statusPath = '__STATUS__'
$exePath = '__EXE__'
$transactionId = '__TRANSACTION__'
$deadline = (Get-Date).AddMinutes(6)
$result = $null
while ((Get-Date) -lt $deadline) {
    try {
        $status = Get-Content -LiteralPath $statusPath -Raw -ErrorAction Stop | ConvertFrom-Json
        if ($status.id -eq $transactionId -and $status.state -ne 'pending') {
            $result = $status
            break
        }
    } catch {}
    Start-Sleep -Milliseconds 400
}
if ($null -eq $result -or $result.state -ne 'success') {
    $shell = New-Object -ComObject WScript.Shell
    $message = if ($result) { $result.message } else { 'VoiceType update timed out.' }
    [void]$shell.Popup($message, 0, 'VoiceType', 48)
}
Start-Process -FilePath $exePath -WorkingDirectory (Split-Path -Parent $exePath)
""";
        // Doubling single quotes keeps each path a valid PowerShell single-quoted literal even
        // when it contains an apostrophe.
        script = script
            .Replace("__STATUS__", MachineUpdateLocations.StatusFile.Replace("'", "''"))
            .Replace("__EXE__", exePath.Replace("'", "''"))
            .Replace("__TRANSACTION__", transactionId);
        // The script polls every 400 ms for six minutes. It shows a popup with the failure message
        // or a timeout notice, then relaunches the program either way.
        ProcessStartInfo info = new(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.ArgumentList.Add("-NoProfile");
        info.ArgumentList.Add("-NonInteractive");
        info.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces, so no quoting of the script is needed.
        info.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        // The handle is released at once. The monitor keeps running on its own after this process
        // exits for the restart.
        Process.Start(info)?.Dispose();
    }
}
