/*
 * Tracks the stage of one dictation and owns its CancellationTokenSource. TryBegin creates the
 * source, Advance moves through stages, Cancel signals the token, and Complete disposes the source
 * and returns to Idle. Complete must follow every successful TryBegin before another dictation can
 * start.
 */
namespace VoiceType.Services;

/// <summary>Guards one dictation at a time and exposes cancellation through stop and disposal.</summary>
public sealed class DictationOperation : IDisposable
{
    private CancellationTokenSource? _cancellation;
    public DictationStage Stage { get; private set; }
    /// <summary>
    /// Before TryBegin or after Complete this is CancellationToken.None, which never cancels.
    /// </summary>
    public CancellationToken Token => _cancellation?.Token ?? CancellationToken.None;
    public bool IsActive => Stage != DictationStage.Idle;
    public bool TryBegin()
    {
        if (IsActive) return false;
        _cancellation = new CancellationTokenSource();
        Stage = DictationStage.Recording;
        return true;
    }
    public void Advance(DictationStage stage)
    {
        // Checked first, so after Cancel the call throws OperationCanceledException instead of
        // changing the stage.
        Token.ThrowIfCancellationRequested();
        if (!IsActive || stage == DictationStage.Idle) throw new InvalidOperationException("No active dictation.");
        Stage = stage;
    }
    public void Cancel()
    {
        if (!IsActive) return;
        Stage = DictationStage.Cancelling;
        _cancellation?.Cancel();
    }
    public void Complete()
    {
        _cancellation?.Dispose();
        _cancellation = null;
        Stage = DictationStage.Idle;
    }
    public void Dispose()
    {
        Cancel();
        Complete();
    }
}
