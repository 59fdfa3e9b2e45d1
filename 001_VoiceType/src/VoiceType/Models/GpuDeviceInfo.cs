/*
 * Describes a GPU on a backend; DisplayName numbers from 1, so Index 0 shows "1. Name".
 */
using System;

namespace VoiceType.Models;

public sealed record GpuDeviceInfo(ComputeBackend Backend, int Index, string Name)
{
    public string DisplayName => $"{Index + 1}. {Name}";
}
