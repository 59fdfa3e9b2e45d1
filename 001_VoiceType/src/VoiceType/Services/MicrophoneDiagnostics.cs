using NAudio;

namespace VoiceType.Services;

public sealed record MicrophoneProblem(MicrophoneProblemKind Kind, string TechnicalDetails, bool CanOpenPrivacySettings);

/// <summary>
/// Turns a failure to open the microphone into a problem the error dialog can explain.
/// </summary>
public static class MicrophoneDiagnostics
{
    /// <summary>
    /// WinMM reports the microphone privacy switch being off only as an unspecified error, so that
    /// code is read as access denied. Anything that is not a WinMM error is unknown.
    /// </summary>
    public static MicrophoneProblem Analyze(Exception exception)
    {
        var kind = exception is MmException mm
            ? mm.Result switch
            {
                MmResult.UnspecifiedError => MicrophoneProblemKind.AccessDenied,
                MmResult.BadDeviceId => MicrophoneProblemKind.NoDevice,
                MmResult.AlreadyAllocated or MmResult.HandleBusy => MicrophoneProblemKind.DeviceBusy,
                MmResult.WaveBadFormat or MmResult.InvalidParameter => MicrophoneProblemKind.UnsupportedFormat,
                MmResult.NoDriver or MmResult.NotEnabled => MicrophoneProblemKind.DriverUnavailable,
                _ => MicrophoneProblemKind.Unknown
            }
            : MicrophoneProblemKind.Unknown;
        return new MicrophoneProblem(
            kind,
            exception.GetType().FullName + ": " + exception.Message,
            kind == MicrophoneProblemKind.AccessDenied);
    }
}
