/*
 * Runs either as the machine update service or as a one-shot configuration command. In service
 * mode, each start accepts one named-pipe client. The client sends a signed release envelope and
 * the selected files, which are staged and recorded in a recovery record. The service then
 * acknowledges the client with an id and waits for the application lock when needed. It applies
 * the files as a transaction, verifies the required components, commits, and stores the release
 * record. Interrupted updates left from earlier runs are recovered at the start of every
 * connection.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

internal class Program {
    /// <summary>
    /// Exit codes: 0 means the service ran or configuration succeeded, 1 means configuration failed
    /// (logged), and 2 means the arguments were not recognised. Service mode is entered only when
    /// the process identity is SYSTEM.
    /// </summary>
    private static int Main(string[] args) {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        if (args is { Length: 1 } && args[0] == "--voice-type-update-service" && current.IsSystem) {
            using var service = new VoiceType.Services.MachineUpdateService();
            ServiceBase.Run(service);
            return 0;
        }
        if (args is { Length: 1 } && args[0] == "--configure-voice-type-machine-update") {
            try { VoiceType.Services.MachineUpdateLocations.Configure(); return 0; }
            catch (Exception exception) { VoiceType.Services.MachineUpdateService.WriteFailure(exception); return 1; }
        }
        return 2;
    }
}

namespace VoiceType.Services {
    /// <summary>
    /// One staged file as persisted in the recovery record. Crc is taken from the staged payload.
    /// OriginalIdentity and OriginalCrc describe the target before the update; OriginalCrc is null
    /// when the target did not exist. ReceiveAsync always leaves Modified null.
    /// </summary>
    public sealed record DataPackageEntry(
        string Key,
        long Size,
        uint Crc,
        DateTime? Modified,
        string Target,
        string OriginalIdentity,
        uint? OriginalCrc);

    internal sealed class MachineUpdateService : ServiceBase {
        private readonly CancellationTokenSource _stop = new();

        internal MachineUpdateService() {
            ServiceName = "VoiceTypeUpdate";
            AutoLog = false;
        }

        /// <summary>
        /// The listener runs in the background. If it ends for any reason other than OnStop, the
        /// finally block stops the service, so each start serves at most one connection.
        /// </summary>
        protected override void OnStart(string[] args) {
            _ = Task.Run(async () => {
                try { await ListenAsync(_stop.Token); }
                catch (OperationCanceledException) { }
                catch (Exception exception) { WriteFailure(exception); }
                finally { if (!_stop.IsCancellationRequested) Stop(); }
            });
        }

        protected override void OnStop() => _stop.Cancel();

        private static async Task ListenAsync(CancellationToken token) {
            using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectionTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            PipeSecurity security = new();
            // SYSTEM gets full control and interactive users only read/write. FirstPipeInstance
            // together with a limit of one instance makes creation fail if the pipe already
            // exists.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            using NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(
                "weldatia.VoiceType.SignedUpdate.v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 65536, 65536, security);
            // If no client connects within 15 seconds, this throws OperationCanceledException,
            // which OnStart swallows before stopping the service.
            await pipe.WaitForConnectionAsync(connectionTimeout.Token);
            using var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            receiveTimeout.CancelAfter(TimeSpan.FromMinutes(15));
            // The same id names the stage directory, the recovery file and the status entry.
            // RecoverInterruptedUpdates depends on this pairing to find a stage from its record.
            string id = Guid.NewGuid().ToString("N");
            string stage = Path.Combine(MachineUpdateLocations.StagingDirectory, "data-stage-" + id);
            string recovery = Path.Combine(MachineUpdateLocations.BackupDirectory, id + ".json");
            var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
            // These flags choose how a failure is reported. Before acknowledgement, the client
            // gets false and the message on the pipe. After acknowledgement, the status file
            // carries the error.
            bool acknowledged = false;
            bool committed = false;
            try {
                // Earlier interrupted transactions are resolved before anything new is staged. An
                // invalid record throws here, which refuses this update on the pipe.
                RecoverInterruptedUpdates();
                MachineUpdateLocations.RequireProtectedPath(stage);
                Directory.CreateDirectory(stage);
                (SignedUpdateCatalog catalog, DataPackageEntry[] entries, byte[] envelope) = await ReceiveAsync(pipe, stage, receiveTimeout.Token);
                // The recovery record is written before acknowledging. A crash after the reply
                // therefore still leaves the entries that recovery needs.
                WriteJson(recovery, entries);
                WriteStatus(id, "pending", "");
                // Reply format: a bool true, then the id as a BinaryWriter length-prefixed UTF-8
                // string.
                writer.Write(true);
                writer.Write(id);
                writer.Flush();
                acknowledged = true;
                using FileStream? appLock = entries.All(entry => SignedPackagePaths.Classify(entry.Key) == SignedPackagePaths.Destination.Models)
                    ? null : await WaitForApplicationsAsync(token);
                // This is evaluated before Apply. It records whether the installed component
                // manifest differed from the signed one, which decides how deeply
                // VerifyRequiredFiles checks content.
                bool dataChanged = !MatchesInstalledFile(catalog.Files.Single(file => file.Key == "Data/Components/component-manifest.json"), true);
                // The release record's path is checked before Apply too, so a link there refuses the
                // update before any file changes.
                string releaseRecord = Path.Combine(MachineUpdateLocations.ProgramDirectory, "Data", "Components", SignedUpdateCatalog.FileName);
                MachineUpdateLocations.RequireProtectedPath(releaseRecord);
                using var transaction = new DataUpdateTransaction(stage, SignedPackagePaths.ResolveProtected);
                transaction.Apply(entries);
                // Verification runs after Apply but before Commit, so a missing component throws
                // while the transaction is still uncommitted.
                VerifyRequiredFiles(catalog, dataChanged);
                transaction.Commit();
                committed = true;
                // The applied release's envelope becomes the installation's release record.
                DataUpdateTransaction.StoreReleaseRecord(releaseRecord, envelope, WriteFailure);
                // The stage and recovery record are removed only when the committed backups were
                // cleaned up. Otherwise they stay for RetryCommittedCleanup on a later connection.
                if (transaction.CleanupCommittedBackups(WriteFailure)) RemoveStage(stage, recovery);
                appLock?.Dispose();
                WriteStatus(id, "success", "");
            }
            catch (Exception exception) {
                if (acknowledged && !committed) WriteStatus(id, "error", exception.Message);
                else if (!acknowledged && pipe.IsConnected) { writer.Write(false); writer.Write(exception.Message); writer.Flush(); }
                WriteFailure(exception);
            }
            finally {
                // A stage holding transaction.json is kept because recovery needs it. DeleteStage
                // would refuse it anyway.
                if (!committed && !File.Exists(Path.Combine(stage, "transaction.json"))) RemoveStage(stage, recovery);
            }
        }

        /// <summary>
        /// Wire format: an int32 envelope length and the envelope bytes, then an int32 entry count.
        /// Each entry is an int32 catalog index followed by exactly that file's signed Size bytes.
        /// </summary>
        private static async Task<(SignedUpdateCatalog Catalog, DataPackageEntry[] Entries, byte[] Envelope)> ReceiveAsync(Stream pipe, string stage, CancellationToken token) {
            int length = await ReadNumberAsync(pipe, token);
            if (length is < 1 or > SignedUpdateCatalog.MaximumEnvelopeSize) throw new InvalidDataException("Invalid signed update header.");
            byte[] envelope = new byte[length];
            await pipe.ReadExactlyAsync(envelope, token);
            SignedUpdateCatalog catalog = SignedUpdateCatalog.Verify(envelope, SignedUpdateCatalog.PublisherPublicKey);
            catalog.RequireServiceVersion(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion!);
            string installed = FileVersionInfo.GetVersionInfo(SignedPackagePaths.ResolveProtected("VoiceType.exe")).ProductVersion!;
            // An installed version that cannot be parsed is rejected the same way as a downgrade.
            // For example, release 2.1.0 over installed 2.0.5 passes, while 2.0.4 throws.
            Version release = Version.Parse(catalog.Version);
            if (!Version.TryParse(installed, out Version? current) || release < current)
                throw new InvalidDataException("The update would downgrade VoiceType.");
            int count = await ReadNumberAsync(pipe, token);
            // The upper bound on count matches the HashSet check below, because repeated indices
            // are refused and so at most Files.Count distinct entries can exist.
            if (count is < 1 || count > catalog.Files.Count) throw new InvalidDataException("Invalid update entry count.");
            List<DataPackageEntry> entries = new(count);
            HashSet<int> selected = [];
            long size = 0;
            for (int index = 0; index < count; index++) {
                token.ThrowIfCancellationRequested();
                int file = await ReadNumberAsync(pipe, token);
                if (file < 0 || file >= catalog.Files.Count || !selected.Add(file)) throw new InvalidDataException("Invalid or repeated update entry.");
                SignedUpdateFile expected = catalog.Files[file];
                size += expected.Size;
                // The cumulative size is checked before the file's bytes are read, so an oversized
                // selection fails without receiving it.
                if (size > 16_000_000_000) throw new InvalidDataException("Update exceeds the size limit.");
                // With an equal version the executable may not be resent. With a newer version it
                // must come first, so for 2.1.0 over 2.0.5 index 0 must be the executable.
                if (expected.Key == "VoiceType.exe" && release <= current) throw new InvalidDataException("The application version is already installed.");
                if (release > current && index == 0 && expected.Key != "VoiceType.exe") throw new InvalidDataException("The new release requires the corresponding application.");
                string target = SignedPackagePaths.ResolveProtected(expected.Key);
                // Payloads are named by arrival order, for example 000.payload and 001.payload. D3
                // pads to at least three digits.
                string payload = Path.Combine(stage, index.ToString("D3") + ".payload");
                await ReceiveFileAsync(pipe, payload, expected, token);
                if (expected.Key == "VoiceType.exe" &&
                    FileVersionInfo.GetVersionInfo(payload).ProductVersion != catalog.Version)
                    throw new InvalidDataException("The application does not match the signed release version.");
                // The CRCs of the new payload and of the current target are both stored so that
                // recovery can tell which version is on disk.
                entries.Add(new DataPackageEntry(
                    expected.Key, expected.Size, DataFileCrc.Compute(payload, token), null, target,
                    DataFileIdentity.Get(target), File.Exists(target) ? DataFileCrc.Compute(target, token) : null));
            }
            return (catalog, entries.ToArray(), envelope);
        }

        /// <summary>
        /// Only required keys that also appear in catalog.Files are checked. The manifest's content
        /// is always hashed, while other files are hashed only when the data changed; otherwise a
        /// matching length suffices.
        /// </summary>
        private static void VerifyRequiredFiles(SignedUpdateCatalog catalog, bool dataChanged) {
            HashSet<string> required = catalog.RequiredFiles.ToHashSet(StringComparer.Ordinal);
            foreach (SignedUpdateFile expected in catalog.Files) {
                if (!required.Contains(expected.Key)) continue;
                bool verifyContent = dataChanged || expected.Key == "Data/Components/component-manifest.json";
                if (!MatchesInstalledFile(expected, verifyContent)) throw new InvalidDataException("The update is missing a required component: " + expected.Key);
            }
        }

        /// <summary>
        /// Returns false for a missing file or a wrong length without reading it. A SHA-256 of the
        /// whole file is computed only when verifyContent is set.
        /// </summary>
        private static bool MatchesInstalledFile(SignedUpdateFile expected, bool verifyContent) {
            FileInfo info = new(SignedPackagePaths.ResolveProtected(expected.Key));
            if (!info.Exists || info.Length != expected.Size) return false;
            if (!verifyContent) return true;
            using FileStream stream = info.OpenRead();
            return expected.MatchesDigest(SHA256.HashData(stream));
        }

        /// <summary>
        /// Reads a signed little-endian int32. ReadExactlyAsync throws if the pipe closes before
        /// all four bytes arrive.
        /// </summary>
        private static async Task<int> ReadNumberAsync(Stream pipe, CancellationToken token) {
            byte[] bytes = new byte[4];
            await pipe.ReadExactlyAsync(bytes, token);
            return BinaryPrimitives.ReadInt32LittleEndian(bytes);
        }

        /// <summary>
        /// CreateNew fails if the payload already exists. Bytes are written and hashed as they
        /// arrive: a 300 KiB file arrives as reads of 128, 128 and 44 KiB. A digest mismatch throws
        /// before the flush, and the partial file is removed with the stage in ListenAsync's
        /// finally block.
        /// </summary>
        private static async Task ReceiveFileAsync(Stream pipe, string payload, SignedUpdateFile expected, CancellationToken token) {
            long remaining = expected.Size;
            await using FileStream destination = new(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
            using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[128 * 1024];
            while (remaining > 0) {
                int length = (int)Math.Min(remaining, buffer.Length);
                await pipe.ReadExactlyAsync(buffer.AsMemory(0, length), token);
                await destination.WriteAsync(buffer.AsMemory(0, length), token);
                digest.AppendData(buffer, 0, length);
                remaining -= length;
            }
            if (!expected.MatchesDigest(digest.GetHashAndReset())) throw new InvalidDataException("The component does not match its signed SHA-256 digest.");
            destination.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Handles at most 32 recovery records per call. A record with a non-GUID name or a size
        /// over 1 MB aborts the whole call rather than being skipped.
        /// </summary>
        private static void RecoverInterruptedUpdates() {
            MachineUpdateLocations.RequireProtectedPath(MachineUpdateLocations.BackupDirectory);
            foreach (string file in Directory.EnumerateFiles(MachineUpdateLocations.BackupDirectory, "*.json").Take(32)) {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out Guid id) || new FileInfo(file).Length > 1_000_000)
                    throw new InvalidDataException("Invalid update recovery record.");
                MachineUpdateLocations.RequireProtectedPath(file);
                string stage = Path.Combine(MachineUpdateLocations.StagingDirectory, $"data-stage-{id:N}");
                MachineUpdateLocations.RequireProtectedPath(stage);
                using var transaction = new DataUpdateTransaction(stage, SignedPackagePaths.ResolveProtected);
                DataPackageEntry[] entries = JsonSerializer.Deserialize<DataPackageEntry[]>(File.ReadAllBytes(file)) ?? throw new InvalidDataException("Missing update recovery record.");
                if (File.Exists(Path.Combine(stage, "transaction.json"))) {
                    // The lock file is opened with FileShare.None. If an application holds it,
                    // this throws and recovery waits for a later connection.
                    using var appLock = new FileStream(MachineUpdateLocations.LockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    transaction.Recover(entries);
                }
                // When the backups cannot yet be cleaned, the stage and record are kept for the
                // next attempt.
                if (!transaction.RetryCommittedCleanup(entries, WriteFailure)) continue;
                RemoveStage(stage, file);
            }
        }

        /// <summary>
        /// Errors are logged, not thrown. When DeleteStage throws, the recovery record is not
        /// deleted, so the pair stays consistent.
        /// </summary>
        private static void RemoveStage(string stage, string recovery) {
            try { if (Directory.Exists(stage)) DataUpdateStaging.DeleteStage(stage, MachineUpdateLocations.StagingDirectory); File.Delete(recovery); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { WriteFailure(exception); }
        }

        /// <summary>
        /// The returned stream is the lock and is held until disposed. Attempts repeat every 400
        /// ms; once two minutes have passed, the IOException propagates.
        /// </summary>
        private static async Task<FileStream> WaitForApplicationsAsync(CancellationToken token) {
            MachineUpdateLocations.RequireProtectedPath(MachineUpdateLocations.LockFile);
            Stopwatch timeout = Stopwatch.StartNew();
            while (true) {
                token.ThrowIfCancellationRequested();
                try { return new FileStream(MachineUpdateLocations.LockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (timeout.Elapsed < TimeSpan.FromMinutes(2)) { await Task.Delay(400, token); }
            }
        }

        /// <summary>
        /// A single status file is overwritten, so it only ever describes the most recent id.
        /// </summary>
        private static void WriteStatus(string id, string state, string message) {
            WriteJson(MachineUpdateLocations.StatusFile, new { id, state, message });
        }

        /// <summary>
        /// When the log exceeds 64 KiB it is replaced by the new entry instead of being appended
        /// to. IO and access errors are swallowed so that reporting a failure cannot raise another
        /// one.
        /// </summary>
        internal static void WriteFailure(Exception exception) {
            try {
                string log = Path.Combine(MachineUpdateLocations.UpdateDirectory, "service.log");
                MachineUpdateLocations.RequireProtectedPath(log);
                string entry = $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}";
                FileInfo info = new(log);
                if (info.Exists && info.Length > 64 * 1024) File.WriteAllText(log, entry);
                else File.AppendAllText(log, entry);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The data is written to a temp file and flushed to disk, then moved over the target. An
        /// interrupted write therefore leaves the previous file intact.
        /// </summary>
        private static void WriteJson<T>(string file, T value) {
            MachineUpdateLocations.RequireProtectedPath(file);
            string temp = file + ".tmp";
            MachineUpdateLocations.RequireProtectedPath(temp);
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                JsonSerializer.Serialize(stream, value);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, file, true);
        }
    }
}
