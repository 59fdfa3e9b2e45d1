/*
 * Pairs a model-ready mode with the display name that ToString returns.
 */
namespace VoiceType.Models;

public sealed record ModelReadyModeOption(string Name, ModelReadyMode Value)
{
    public override string ToString() => Name;
}
