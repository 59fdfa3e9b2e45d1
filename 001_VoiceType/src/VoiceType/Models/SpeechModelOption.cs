/*
 * Name/value pairs whose ToString returns Name, so list controls display the name.
 */
namespace VoiceType.Models;

public sealed record SpeechModelOption(string Name, SpeechModel Value)
{
    public override string ToString() => Name;
}

public sealed record SpellCheckProviderOption(string Name, SpellCheckProvider Value)
{
    public override string ToString() => Name;
}
