/*
 * Pairs a compute backend with the display name that ToString returns.
 */
namespace VoiceType.Models;

public sealed record ComputeBackendOption(string Name, ComputeBackend Value)
{
    public override string ToString() => Name;
}
