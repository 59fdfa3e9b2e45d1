using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public class CustomDictionaryImportTests
{
    public CustomDictionaryImportTests()
    {
        // Every test starts without a custom dictionary. File.Delete does not throw when the file
        // is absent.
        Directory.CreateDirectory(AppPaths.UserDictionariesDirectory);
        File.Delete(AppPaths.CustomDictionaryPath);
    }

    [Fact]
    public void Import_switch_imports_a_dictionary_once_then_reports_it_present()
    {
        // The text left of "=" becomes the preferred spelling.
        string source = WriteSource("GitHub = гитхаб; гит хаб\n");

        Assert.Equal(0, Import(source));
        Assert.Equal("GitHub", new CustomDictionaryService().GetEntries().Single().PreferredText);
        // An existing dictionary makes the import return false, which is exit code 2, and leaves
        // the dictionary unchanged.
        Assert.Equal(2, Import(WriteSource("Other\n")));
        Assert.Equal("GitHub", new CustomDictionaryService().GetEntries().Single().PreferredText);
    }

    [Fact]
    public void Import_switch_refuses_a_broken_file_and_publishes_nothing()
    {
        // Two entries sharing the spelling "x" are rejected and no file is written.
        Assert.Equal(1, Import(WriteSource("Alpha = x\nBeta = x\n")));
        Assert.Empty(Directory.GetFiles(AppPaths.UserDictionariesDirectory));
    }

    [Fact]
    public void Saving_a_spelling_that_starts_with_the_comment_mark_is_refused_instead_of_lost()
    {
        // A spelling starting with "#" would be read back as a comment, so saving it throws.
        Assert.Throws<InvalidDataException>(() => new CustomDictionaryService()
            .SaveEntries([new CustomDictionaryEntry("#VoiceType", ["хэштег войс тайп"])]));
    }

    // The exit code --import-custom-dictionary maps from the same call, with the same filter.
    private static int Import(string source)
    {
        // Exit codes: 0 means imported, 2 means already present, 1 means an unreadable or invalid
        // file.
        try
        {
            return new CustomDictionaryService().ImportIfMissing(source) ? 0 : 2;
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            return 1;
        }
    }

    private static string WriteSource(string content)
    {
        string path = Path.Combine(TestUserData.Root, Guid.NewGuid().ToString("N") + ".txt");
        Directory.CreateDirectory(TestUserData.Root);
        File.WriteAllText(path, content);
        return path;
    }
}
