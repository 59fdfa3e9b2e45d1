using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class AudioFilesTests
{
    [Fact]
    public void PathsFromArgs_keeps_supported_files_once_and_skips_switches()
    {
        string[] args = ["--updated", "--transcribe", "\"C:\\Voice\\a.MP3\"", "c:\\voice\\A.mp3", "notes.txt", "D:\\b.opus", "--background"];
        // Quotes are stripped, the same path in other letter case is dropped, and the first
        // spelling is kept.
        Assert.Equal(["C:\\Voice\\a.MP3", "D:\\b.opus"], AudioFiles.PathsFromArgs(args));
    }
}
