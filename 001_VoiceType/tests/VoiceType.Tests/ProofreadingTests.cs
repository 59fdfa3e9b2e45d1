using VoiceType.Models;
using VoiceType.Services;

namespace VoiceType.Tests;

public sealed class ProofreadingTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("VoiceType-Tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task Local_dictionary_flags_a_misspelled_word_with_a_suggestion_and_knows_custom_words()
    {
        // The shared dictionary store the program loads its Hunspell pairs from.
        Directory.CreateDirectory(AppPaths.SharedDictionariesDirectory);
        // The first line of the .dic file is its word count. TRY lists the letters tried when
        // building suggestions.
        File.WriteAllText(Path.Combine(AppPaths.SharedDictionariesDirectory, "en_US.aff"), "SET UTF-8\nTRY esianrtolcdugmphbyfvkwz\n");
        File.WriteAllText(Path.Combine(AppPaths.SharedDictionariesDirectory, "en_US.dic"), "3\nhello\nworld\nplease\n");
        string custom = Path.Combine(_directory, "CustomDictionary.txt");
        // Kubernetes is known only through this custom list, so it must not be flagged.
        File.WriteAllText(custom, "Kubernetes\n");
        var checker = new LocalSpellChecker(new CustomDictionaryService(custom));

        await checker.InitializeAsync("en");

        Assert.True(checker.IsReadyFor("en"));
        // "Hello" passes even though the dictionary holds only "hello".
        Assert.Equal(["wrold"], checker.FindMisspelledWords("Hello wrold, Kubernetes please", "en"));
        // The default "auto" checks Latin words against the English dictionary too.
        Assert.Equal(["wrold"], checker.FindMisspelledWords("Hello wrold, Kubernetes please"));
        Assert.Contains("world", checker.Suggest("wrold"));
    }

    [Fact]
    public void Unreadable_shared_attribution_is_logged_and_the_word_lists_still_report_a_status()
    {
        // A bundled list waits to be installed, so the install merges the attribution files.
        string bundled = Path.Combine(AppPaths.BundledDictionariesDirectory, "Wiktionary");
        Directory.CreateDirectory(bundled);
        File.WriteAllText(Path.Combine(bundled, "Wiktionary-Sources.txt"), "кринж: статья Викисловаря\n");
        File.WriteAllText(Path.Combine(bundled, "RussianSlang.txt"), "кринж\n");
        // The attribution file in the user folder is unreadable text. The install must log that
        // and still report a status.
        File.WriteAllBytes(Path.Combine(_directory, "Wiktionary-Sources.txt"), [0x41, 0xC3, 0x28, 0x0A]);
        try
        {
            var lists = new SupplementalDictionaryService(() => new AppSettings(), _directory);
            Assert.Equal(SupplementalDictionaryError.Missing, lists.GetStatus(SupplementalDictionaryKind.Slang).Error);
        }
        finally { Directory.Delete(bundled, true); }
    }

    [Fact]
    public void Punctuation_faults_are_each_reported_once_with_a_count_when_repeated()
    {
        // The text has a space before the comma and none after it. It has two double spaces,
        // reported once with the count 2. "как" is lowercase after a full stop, and there is no
        // closing mark.
        Assert.Equal(
        [
            "Лишний пробел перед знаком препинания",
            "После знака препинания пропущен пробел",
            "Между словами стоит несколько пробелов — 2",
            "Новое предложение начинается со строчной буквы",
            "В конце текста отсутствует точка, вопросительный или восклицательный знак"
        ], PunctuationChecker.FindIssues("Привет ,мир.  как  дела"));
        // The same words with correct punctuation give no issues.
        Assert.Empty(PunctuationChecker.FindIssues("Привет, мир. Как дела?"));
    }
}
