namespace ZalvaRo.Windows.Core;

/// <summary>
/// One button, one hotkey, two gestures — told apart by time:
///
///   • Hold the key down (past <see cref="HoldThreshold"/>),
///     let it go   → Radio: dictates only while held.
///   • Tap and let go (under it) → Turbo: hands-free until
///     the next tap.
///
/// This is a state machine with no clock of its own: the
/// listener owns the timestamps, which keeps it testable.
/// </summary>
public sealed class PressTrigger
{
    /// <summary>
    /// Held this long or more and it is Radio.
    /// </summary>
    public static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(400);

    private enum State { Idle, Held, Latched }

    private State _state = State.Idle;
    private DateTimeOffset _pressedAt;

    public bool IsLatched => _state == State.Latched;
    public bool IsActive  => _state != State.Idle;

    /// <summary>
    /// A press while Latched ends Turbo; that press starts nothing new.
    /// </summary>
    public TriggerAction Pressed(DateTimeOffset at)
    {
        switch (_state)
        {
            case State.Idle:
                _state = State.Held;
                _pressedAt = at;
                // Start now, decide the gesture on release. Starting
                // on release instead would lose the opening syllable
                // of every Radio dictation.
                return TriggerAction.Start;

            case State.Latched:
                _state = State.Idle;
                return TriggerAction.Stop;

            default:
                // Held already — the OS key-repeat.
                return TriggerAction.None;
        }
    }

    public TriggerAction Released(DateTimeOffset at)
    {
        // A release with no tracked press, or after a Turbo stop, is ignored.
        if (_state != State.Held) return TriggerAction.None;

        // The boundary counts as a hold: exactly 400 ms is Radio.
        if (at - _pressedAt >= HoldThreshold)
        {
            _state = State.Idle;
            return TriggerAction.Stop;            // released after a hold → Radio
        }

        // Nothing is returned to stop, because the recording started on the press keeps running in
        // Turbo.
        _state = State.Latched;
        return TriggerAction.None;                // a decisive tap → Turbo
    }

    /// <summary>
    /// Arms Turbo without a keypress.
    /// </summary>
    public void StartLatched() => _state = State.Latched;

    /// <summary>
    /// Back to Idle. Without this a Turbo loop could only
    /// be stopped with the one tap it was missing.
    /// </summary>
    public void Reset() => _state = State.Idle;
}
