using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class OutputChoiceTests
{
    [Theory]
    [InlineData("English", null, "Translate", "en")]
    [InlineData("English", "fr", "Translate", "fr")]
    [InlineData(null, "de", "Translate", "de")]
    [InlineData("Finglish", "de", "Finglish", null)]
    [InlineData("Formal", "ar", "Formal", "ar")]
    [InlineData("Clean", "xx", "Clean", null)]
    [InlineData(null, null, null, null)]
    public void Resolve_reads_stored_pairs(string? mode, string? language, string? expectedMode, string? expectedLanguage) =>
        Assert.Equal(new OutputChoice(expectedMode, expectedLanguage), OutputChoice.Resolve(mode, language));

    [Fact]
    public void Per_app_rule_picks_the_mode_for_the_foreground_process()
    {
        var rules = AppModes.Upsert(null, new AppModeRule("WINWORD.EXE", "Word", "Formal"));
        var global = new OutputChoice("Clean", "de");

        // The process name matches ignoring case and ".exe"; the rule's mode replaces the global
        // one and its language is not carried over.
        Assert.Equal(new OutputChoice("Formal", null), AppModes.Resolve(rules, "WinWord", global));
        // With no rule for the process, the same global instance comes back.
        Assert.Same(global, AppModes.Resolve(rules, "notepad", global));
    }

    [Fact]
    public void Upsert_keeps_one_rule_per_process_newest_first_within_the_cap()
    {
        var rules = AppModes.Upsert(null, new AppModeRule("Code.exe", "VS Code", "Clean"));
        for (var i = 0; i < AppModes.MaxRules + 5; i++)
            rules = AppModes.Upsert(rules, new AppModeRule($"app{i}", $"App {i}", "Summary"));
        // Normalized to "app34", this replaces the older rule and moves it to the front; the cap
        // has already pushed "code" out.
        rules = AppModes.Upsert(rules, new AppModeRule("APP34.EXE", "App 34", "Message"));

        Assert.Equal(AppModes.MaxRules, rules.Count);
        Assert.Equal(new AppModeRule("app34", "App 34", "Message"), rules[0]);
        Assert.Single(rules, r => r.Process == "app34");
        Assert.DoesNotContain(rules, r => r.Process == "code");
    }
}
