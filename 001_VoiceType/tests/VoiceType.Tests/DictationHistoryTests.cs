using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public class DictationHistoryTests
{
    /// <summary>
    /// History storage is shared between tests, so each one starts from empty.
    /// </summary>
    public DictationHistoryTests() => new DictationHistoryService().Clear();

    [Fact]
    public void Dictations_are_added_listed_newest_first_deleted_and_cleared_across_restarts()
    {
        var history = new DictationHistoryService();
        var older = new DictationHistoryEntry { Text = "first", CreatedAt = DateTimeOffset.Now.AddMinutes(-1) };
        var newer = new DictationHistoryEntry { Text = "second" };
        history.Add(older);
        history.Add(newer);
        // A new service instance reads from disk, so this checks what was persisted.
        Assert.Equal(["second", "first"], new DictationHistoryService().GetEntries().Select(entry => entry.Text));

        history.Delete(newer.Id);
        Assert.Equal(older.Id, new DictationHistoryService().GetEntries().Single().Id);

        history.Clear();
        Assert.Empty(new DictationHistoryService().GetEntries());
    }

    [Fact]
    public void History_keeps_only_the_300_newest_dictations()
    {
        var history = new DictationHistoryService();
        var start = DateTimeOffset.Now;
        // The condition index <= 300 adds 301 entries. Only "text 0", the oldest, is dropped.
        for (int index = 0; index <= 300; index++)
            history.Add(new DictationHistoryEntry { Text = "text " + index, CreatedAt = start.AddSeconds(index) });

        var entries = new DictationHistoryService().GetEntries();
        Assert.Equal(300, entries.Count);
        Assert.Equal("text 1", entries[^1].Text);
    }

    [Fact]
    public void A_history_entry_that_cannot_be_saved_is_not_kept()
    {
        var history = new DictationHistoryService();
        history.Add(new DictationHistoryEntry { Text = "сохранена" });
        // A directory where the side file goes makes the write fail.
        var side = Directory.CreateDirectory(AppPaths.DictationHistoryFilePath + ".tmp");
        try
        {
            Assert.ThrowsAny<Exception>(() => history.Add(new DictationHistoryEntry { Text = "потеряна" }));
        }
        finally
        {
            side.Delete();
        }

        // This reads from the same instance: the failed entry is not kept in memory either.
        Assert.Equal(["сохранена"], history.GetEntries().Select(entry => entry.Text));
    }
}
