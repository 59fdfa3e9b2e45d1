using VoiceType.Services;

namespace VoiceTypeServices.Tests;

/// <summary>
/// Each test gets its own temporary root, which Dispose deletes. The stage sits under Updates, the
/// folder that DeleteStage is given alongside it.
/// </summary>
public sealed class DataUpdateTransactionTests : IDisposable {
    private const string Dictionary = "Data/Dictionaries/ru_RU.dic", Model = "Models/model.bin";
    private readonly string root = Directory.CreateTempSubdirectory("voicetype-transaction-").FullName;
    private string Updates => Path.Combine(root, "Staging");
    private string Installed => Path.Combine(root, "Installed");
    private readonly string stage;

    public DataUpdateTransactionTests() {
        // The Guid suffix keeps each test's stage name unique under Staging.
        stage = Path.Combine(Updates, "data-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        Directory.CreateDirectory(Path.GetDirectoryName(Resolve(Dictionary))!);
        // Every test starts with one installed file. The update then replaces one file (the
        // dictionary) and adds one (the model), which the file counts below rely on.
        File.WriteAllText(Resolve(Dictionary), "old words");
    }

    public void Dispose() => Directory.Delete(root, true);

    private string Resolve(string key) => Path.Combine(Installed, key.Replace('/', Path.DirectorySeparatorChar));

    // Stages a payload and records the entry the way the service's ReceiveAsync does.
    private DataPackageEntry Stage(int index, string key, string content) {
        // Payloads are named by index, so entry 1 gives "001.payload". The tests look for these
        // names after rollback and refusal.
        string payload = Path.Combine(stage, index.ToString("D3") + ".payload");
        File.WriteAllText(payload, content);
        string target = Resolve(key);
        // The target's identity and CRC are taken before any change. For the model the target does
        // not exist yet, so its CRC is null.
        return new DataPackageEntry(key, new FileInfo(payload).Length, DataFileCrc.Compute(payload, default), null, target,
            DataFileIdentity.Get(target), File.Exists(target) ? DataFileCrc.Compute(target, default) : null);
    }

    private DataPackageEntry[] StageUpdate() => [Stage(0, Dictionary, "new words"), Stage(1, Model, "model")];

    private void AssertOriginal(string identity) {
        Assert.Equal("old words", File.ReadAllText(Resolve(Dictionary)));
        Assert.Equal(identity, DataFileIdentity.Get(Resolve(Dictionary)));
        Assert.False(File.Exists(Resolve(Model)));
        // The journal must not outlive a rollback.
        Assert.False(File.Exists(Path.Combine(stage, "transaction.json")));
        // Exactly one file may remain: the model is gone and no other file is left under
        // Installed.
        Assert.Single(Directory.GetFiles(Installed, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Update_is_applied_and_committed() {
        DataPackageEntry[] entries = StageUpdate();
        List<Exception> errors = [];
        using (var transaction = new DataUpdateTransaction(stage, Resolve)) {
            transaction.Apply(entries);
            transaction.Commit();
            // Backups are cleaned before the transaction is disposed. Errors go to the list
            // instead of being thrown.
            Assert.True(transaction.CleanupCommittedBackups(errors.Add));
        }
        // As in the service and the per-user worker: the applied release replaces the record of the
        // one installed before.
        string record = Resolve("Data/Components/" + SignedUpdateCatalog.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(record)!);
        File.WriteAllText(record, "older release");
        DataUpdateTransaction.StoreReleaseRecord(record, [1, 2, 3], errors.Add);
        Assert.Empty(errors);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(record));
        Assert.Equal("new words", File.ReadAllText(Resolve(Dictionary)));
        Assert.Equal("model", File.ReadAllText(Resolve(Model)));
        // Three files: dictionary, model and release record, so no committed backup stays under
        // Installed.
        Assert.Equal(3, Directory.GetFiles(Installed, "*", SearchOption.AllDirectories).Length);
        // A record that can't be written is reported, not thrown: the update has committed.
        DataUpdateTransaction.StoreReleaseRecord(Path.Combine(record, "x"), [1], errors.Add);
        Assert.IsAssignableFrom<IOException>(Assert.Single(errors));
        // The commit marker stays in the stage until DeleteStage removes the whole stage.
        Assert.True(File.Exists(Path.Combine(stage, "committed.json")));
        DataUpdateStaging.DeleteStage(stage, Updates);
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void Failed_verification_after_apply_rolls_back() {
        DataPackageEntry[] entries = StageUpdate();
        string identity = DataFileIdentity.Get(Resolve(Dictionary));
        // As in the service: the required files are verified inside the transaction's scope.
        void ApplyAndVerify() {
            using var transaction = new DataUpdateTransaction(stage, Resolve);
            transaction.Apply(entries);
            // The throw leaves the using scope without Commit, so disposing must undo the apply.
            throw new InvalidDataException("The update is missing a required component.");
        }
        Assert.Throws<InvalidDataException>(ApplyAndVerify);
        AssertOriginal(identity);
        // Rollback restores targets but keeps the staged payloads.
        Assert.True(File.Exists(Path.Combine(stage, "001.payload")));
    }

    [Theory]
    [InlineData("checksum")]
    [InlineData("size")]
    [InlineData("changed target")]
    [InlineData("moved target")]
    public void Apply_refuses_a_mismatch_before_any_target_changes(string mismatch) {
        DataPackageEntry[] entries = StageUpdate();
        // Only entry 1 is altered, yet entry 0 must also stay untouched. So every entry has to be
        // checked before any target is written. "changed target" falls to the default arm.
        entries[1] = mismatch switch {
            "checksum" => entries[1] with { Crc = entries[1].Crc + 1 },
            "size" => entries[1] with { Size = entries[1].Size + 1 },
            "moved target" => entries[1] with { Target = Path.Combine(root, "elsewhere.bin") },
            _ => entries[1] with { OriginalIdentity = "1:1" }
        };
        string identity = DataFileIdentity.Get(Resolve(Dictionary));
        using var transaction = new DataUpdateTransaction(stage, Resolve);
        Assert.ThrowsAny<Exception>(() => transaction.Apply(entries));
        AssertOriginal(identity);
    }

    [Fact]
    public void Interrupted_update_is_recovered() {
        DataPackageEntry[] entries = StageUpdate();
        string identity = DataFileIdentity.Get(Resolve(Dictionary));
        // Neither Commit nor Dispose runs, which leaves the journal in the stage.
        new DataUpdateTransaction(stage, Resolve).Apply(entries); // the process ends here
        Assert.Equal("new words", File.ReadAllText(Resolve(Dictionary)));
        // The service's startup recovery, with a fresh transaction from the recovery record.
        using var recovery = new DataUpdateTransaction(stage, Resolve);
        recovery.Recover(entries);
        AssertOriginal(identity);
        Assert.True(recovery.RetryCommittedCleanup(entries, error => throw error));
        DataUpdateStaging.DeleteStage(stage, Updates);
    }

    [Fact]
    public void Committed_update_interrupted_before_cleanup_keeps_the_new_files() {
        DataPackageEntry[] entries = StageUpdate();
        var first = new DataUpdateTransaction(stage, Resolve);
        first.Apply(entries);
        // Committed but never cleaned up or disposed.
        first.Commit(); // the process ends before the backups are cleaned up
        using var recovery = new DataUpdateTransaction(stage, Resolve);
        recovery.Recover(entries);
        Assert.True(recovery.RetryCommittedCleanup(entries, error => throw error));
        Assert.Equal("new words", File.ReadAllText(Resolve(Dictionary)));
        // Two files only: the new dictionary and model, with no backups left.
        Assert.Equal(2, Directory.GetFiles(Installed, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void Stage_cleanup_refuses_a_stage_that_still_has_a_journal() {
        DataPackageEntry[] entries = StageUpdate();
        new DataUpdateTransaction(stage, Resolve).Apply(entries); // the process ends here
        // An uncommitted journal blocks stage deletion, and retrying committed cleanup reports
        // false.
        Assert.Throws<IOException>(() => DataUpdateStaging.DeleteStage(stage, Updates));
        Assert.False(new DataUpdateTransaction(stage, Resolve).RetryCommittedCleanup(entries, error => throw error));
        Assert.True(File.Exists(Path.Combine(stage, "000.payload")));
    }
}
