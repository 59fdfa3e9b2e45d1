/*
 * Keeps a newest-first list of dictation history entries, capped at 300, in memory and mirrors it
 * to a JSON file. The constructor loads the file once. Add, Delete and Clear each change the list
 * under one lock, rewrite the whole file, and undo the in-memory change if saving throws, so
 * memory matches the last successful write. Reads return a snapshot sorted by CreatedAt.
 */
using System.Text;
using VoiceType.Models;

namespace VoiceType.Services;

public sealed class DictationHistoryService
{
    /// <summary>
    /// The cap is enforced on load through Take and on each Add, which drops at most one tail
    /// element per insert.
    /// </summary>
    private const int MaximumEntryCount = 300;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    /// <summary>
    /// UTF-8 with a byte order mark, used for both reading and writing the file.
    /// </summary>
    private static readonly Encoding FileEncoding = new UTF8Encoding(true);

    private readonly string _historyPath;
    private readonly List<DictationHistoryEntry> _entries;
    private readonly object _syncRoot = new();

    public DictationHistoryService() : this(AppPaths.DictationHistoryFilePath)
    {
    }

    internal DictationHistoryService(string historyPath)
    {
        // Resolved once here, so later changes to the current directory do not move the file.
        _historyPath = Path.GetFullPath(historyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(_historyPath) ?? throw new InvalidOperationException("Не задан каталог журнала диктовок."));
        // LoadEntries swallows every failure, so construction only throws on path or directory
        // errors.
        _entries = LoadEntries();
    }

    public IReadOnlyList<DictationHistoryEntry> GetEntries()
    {
        lock (_syncRoot)
        {
            // Returns a sorted copy, so callers can enumerate it without the lock and later
            // changes do not affect it.
            return _entries
                .OrderByDescending(entry => entry.CreatedAt)
                .ToArray();
        }
    }

    public void Add(DictationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_syncRoot)
        {
            // Front insertion plus tail removal: when the 301st entry arrives, the element at
            // index 300 is dropped.
            _entries.Insert(0, entry);
            DictationHistoryEntry? removed = null;
            if (_entries.Count > MaximumEntryCount)
            {
                removed = _entries[^1];
                _entries.RemoveAt(_entries.Count - 1);
            }
            try
            {
                SaveEntries();
            }
            catch
            {
                // The rollback restores the list to its state before the insert, then rethrows so
                // the caller sees the save failure.
                _entries.Remove(entry);
                if (removed is not null)
                {
                    _entries.Add(removed);
                }
                throw;
            }
        }
    }

    public void Delete(Guid entryId)
    {
        lock (_syncRoot)
        {
            // An unknown id returns without touching the file.
            int index = _entries.FindIndex(entry => entry.Id == entryId);
            if (index < 0)
            {
                return;
            }
            DictationHistoryEntry removed = _entries[index];
            _entries.RemoveAt(index);
            try
            {
                SaveEntries();
            }
            catch
            {
                // Reinserting at the same index restores the original order.
                _entries.Insert(index, removed);
                throw;
            }
        }
    }

    public void Clear()
    {
        lock (_syncRoot)
        {
            // The snapshot lets a failed save put every entry back.
            DictationHistoryEntry[] removed = _entries.ToArray();
            _entries.Clear();
            try
            {
                SaveEntries();
            }
            catch
            {
                _entries.AddRange(removed);
                throw;
            }
        }
    }

    private List<DictationHistoryEntry> LoadEntries()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new List<DictationHistoryEntry>();
            }
            string contents = File.ReadAllText(_historyPath, FileEncoding);
            // Drops entries with an empty Guid or blank text, then sorts newest first and caps the
            // count. A JSON null literal becomes an empty list.
            return (System.Text.Json.JsonSerializer.Deserialize<List<DictationHistoryEntry>>(contents, JsonOptions)
                    ?? new List<DictationHistoryEntry>())
                .Where(entry => entry.Id != Guid.Empty && !string.IsNullOrWhiteSpace(entry.Text))
                .OrderByDescending(entry => entry.CreatedAt)
                .Take(MaximumEntryCount)
                .ToList();
        }
        catch
        {
            // Malformed JSON or a read error yields an empty history, and the next save overwrites
            // the file.
            return new List<DictationHistoryEntry>();
        }
    }

    private void SaveEntries()
    {
        // Recreates the directory in case it was removed after construction.
        Directory.CreateDirectory(Path.GetDirectoryName(_historyPath) ?? throw new InvalidOperationException("Не задан каталог журнала диктовок."));
        // Writes to a sibling temp file and then moves it over the target, so the history file is
        // replaced in one step rather than left half-written.
        string temporaryPath = _historyPath + ".tmp";
        try
        {
            string contents = System.Text.Json.JsonSerializer.Serialize(_entries, JsonOptions);
            File.WriteAllText(temporaryPath, contents, FileEncoding);
            File.Move(temporaryPath, _historyPath, overwrite: true);
        }
        finally
        {
            // Removes the temp file only when the write or move failed, because after a successful
            // move it no longer exists.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Best effort, so a cleanup error cannot hide the exception from SaveEntries.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
