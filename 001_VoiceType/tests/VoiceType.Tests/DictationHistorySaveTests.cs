using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public sealed class DictationHistorySaveTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("voicetype-ui-").FullName;

    private string HistoryPath => Path.Combine(_directory, "History", "dictations.json");

    public void Dispose() => Directory.Delete(_directory, true);

    private static DictationHistoryEntry Entry(string text, int minutes) => new()
    {
        CreatedAt = new DateTimeOffset(2025, 5, 1, 10, minutes, 0, TimeSpan.FromHours(3)),
        ApplicationName = "Notepad",
        Text = text,
        Inserted = true
    };

    [Fact]
    public void A_history_entry_that_cannot_be_saved_is_not_kept()
    {
        var history = new DictationHistoryService(HistoryPath);
        history.Add(Entry("сохранена", 1));
        // A directory where the side file goes makes the write fail.
        Directory.CreateDirectory(HistoryPath + ".tmp");

        Assert.ThrowsAny<Exception>(() => history.Add(Entry("потеряна", 2)));

        Assert.Equal(["сохранена"], history.GetEntries().Select(entry => entry.Text));
    }
}
