/*
 * Pairs a language code with the display name that ToString returns.
 */
namespace VoiceType.Models;

public sealed record LanguageOption(string Name, string Code)
{
    public override string ToString() => Name;
}
