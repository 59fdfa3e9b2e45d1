using System.IO;
using System.Text.Json;

namespace VoiceType.Services;

/// <summary>
/// Replaces a set of files from a stage as one unit; compiled into both the desktop program and
/// the update service. Payloads are stage\NNN.payload, numbered by their position in the entries.
/// While stage\transaction.json exists the targets may be mixed, and Rollback, Recover or Dispose
/// returns them to the original files. Commit writes stage\committed.json and removes the journal.
/// The originals wait beside their targets (a rename on the same volume keeps their identity)
/// until the committed backups are cleaned up; the payloads stay, so a rolled-back update can be
/// applied again.
/// </summary>
internal sealed class DataUpdateTransaction : IDisposable
{
    private readonly string stage;
    private readonly Func<string, string> resolveTarget;
    private IReadOnlyList<DataPackageEntry>? entries;

    /// <summary>
    /// The stage need not exist yet; recovery builds a transaction for every record it finds.
    /// </summary>
    internal DataUpdateTransaction(string stageDirectory, Func<string, string> resolveTarget)
    {
        stage = stageDirectory;
        this.resolveTarget = resolveTarget;
    }

    private string Journal => Path.Combine(stage, "transaction.json");
    private string Committed => Path.Combine(stage, "committed.json");

    /// <summary>
    /// Every target and payload is checked, and each payload copied beside its target, before the
    /// journal is written, so a failed check leaves the targets untouched. The token cancels only
    /// that first phase.
    /// </summary>
    internal void Apply(IReadOnlyList<DataPackageEntry> entries, CancellationToken? token = null)
    {
        var copies = new List<string>();
        try
        {
            for (var index = 0; index < entries.Count; index++)
            {
                DataPackageEntry entry = entries[index];
                string target = Target(entry);
                if (DataFileIdentity.Get(target) != entry.OriginalIdentity
                    || entry.OriginalCrc is { } originalCrc && DataFileCrc.Compute(target, token ?? default) != originalCrc)
                {
                    throw new IOException("The file changed after the update was prepared: " + entry.Key);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string copy = Incoming(target);
                using (FileStream source = File.OpenRead(Path.Combine(stage, index.ToString("D3") + ".payload")))
                using (var destination = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    copies.Add(copy);
                    // Copy also throws when the payload is longer or shorter than the entry's size.
                    if (DataFileCrc.Copy(source, destination, entry.Size, token ?? default) != entry.Crc)
                    {
                        throw new InvalidDataException("The staged file does not match its checksum: " + entry.Key);
                    }
                    destination.Flush(flushToDisk: true);
                }
                if (entry.Modified is { } modified)
                {
                    File.SetLastWriteTimeUtc(copy, modified);
                }
            }
        }
        catch
        {
            foreach (string copy in copies)
            {
                File.Delete(copy);
            }
            throw;
        }
        this.entries = entries;
        WriteDurable(Journal, entries);
        foreach (DataPackageEntry entry in entries)
        {
            string target = Target(entry);
            if (File.Exists(target))
            {
                File.Move(target, Backup(target));
            }
            File.Move(Incoming(target), target);
        }
    }

    /// <summary>
    /// committed.json is written before the journal is removed, so recovery never undoes a
    /// committed update.
    /// </summary>
    internal void Commit()
    {
        WriteDurable(Committed, entries ?? []);
        File.Delete(Journal);
    }

    internal void Rollback()
    {
        if (entries is not null && File.Exists(Journal) && !File.Exists(Committed))
        {
            Restore(entries);
        }
    }

    /// <summary>
    /// Finishes a transaction an interrupted process left behind: without a journal there is
    /// nothing to do, a committed one only loses its journal, and any other is rolled back.
    /// </summary>
    internal void Recover(IReadOnlyList<DataPackageEntry> entries)
    {
        this.entries = entries;
        if (File.Exists(Journal) && File.Exists(Committed))
        {
            File.Delete(Journal);
        }
        Rollback();
    }

    /// <summary>
    /// Deletes the originals kept beside the targets. A failure goes to onError and makes the
    /// result false, so the caller keeps what it needs to retry.
    /// </summary>
    internal bool CleanupCommittedBackups(Action<Exception> onError)
    {
        var clean = true;
        foreach (DataPackageEntry entry in entries ?? [])
        {
            try
            {
                string target = Target(entry);
                foreach (string file in new[] { Backup(target), Incoming(target) })
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception exception)
            {
                onError(exception);
                clean = false;
            }
        }
        return clean;
    }

    /// <summary>
    /// Stores the signed envelope of the release just committed as the installation's release
    /// record (Data\Components\VoiceType-Release.json), which the next check reads to tell an
    /// unedited release copy from a file edited by hand. It is written beside the record and moved
    /// over it, so a reader never sees part of it; a failure goes to onError, since the update
    /// itself has already committed.
    /// </summary>
    internal static void StoreReleaseRecord(string path, byte[] envelope, Action<Exception> onError)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path + ".incoming", envelope);
            File.Move(path + ".incoming", path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            onError(exception);
        }
    }

    /// <summary>
    /// True when the stage and its recovery record may be removed; a remaining journal still needs
    /// recovery.
    /// </summary>
    internal bool RetryCommittedCleanup(IReadOnlyList<DataPackageEntry> entries, Action<Exception> onError)
    {
        if (File.Exists(Journal))
        {
            return false;
        }
        this.entries = entries;
        return CleanupCommittedBackups(onError);
    }

    /// <summary>
    /// Disposing without Commit rolls back.
    /// </summary>
    public void Dispose() => Rollback();

    private void Restore(IReadOnlyList<DataPackageEntry> entries)
    {
        foreach (DataPackageEntry entry in entries)
        {
            string target = Target(entry), backup = Backup(target), copy = Incoming(target);
            // The original returns by rename, so its identity equals the entry's again; a file
            // the update created where there was none is removed.
            if (File.Exists(backup))
            {
                File.Move(backup, target, overwrite: true);
            }
            else if (entry.OriginalIdentity == "missing" && File.Exists(target))
            {
                File.Delete(target);
            }
            if (File.Exists(copy))
            {
                File.Delete(copy);
            }
        }
        File.Delete(Journal);
    }

    /// <summary>
    /// The key must still resolve to the target the entry was prepared for, so a moved storage
    /// location stops the update.
    /// </summary>
    private string Target(DataPackageEntry entry)
    {
        string target = resolveTarget(entry.Key);
        return string.Equals(target, entry.Target, StringComparison.OrdinalIgnoreCase)
            ? target
            : throw new IOException("The destination changed after the update was prepared: " + entry.Key);
    }

    private string Backup(string target) => target + "." + Path.GetFileName(stage) + ".old";
    private string Incoming(string target) => target + "." + Path.GetFileName(stage) + ".new";

    private static void WriteDurable(string path, IReadOnlyList<DataPackageEntry> entries)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, entries);
        stream.Flush(flushToDisk: true);
    }
}
