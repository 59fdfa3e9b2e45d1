/*
 * Receives key events one at a time and returns true on the release of a second short tap of the
 * same Shift key. It stores the held key and press time, plus the key and release time of the last
 * completed tap and the window. A non-Shift key, a zero window or another modifier clears that
 * state.
 */
namespace VoiceType.Services;

/// <summary>Detects two quick taps of the same Shift key in the same window without other modifiers.</summary>
internal sealed class DoubleShiftGesture
{
    private const uint LeftShift = 0x00A0, RightShift = 0x00A1, MaxHoldMilliseconds = 220, MaxGapMilliseconds = 350;
    private uint _heldKey, _heldSince, _lastKey, _lastRelease;
    private nint _window;
    internal bool Process(uint key, bool down, uint timestamp, nint window, bool hasOtherModifier)
    {
        if (key is not (LeftShift or RightShift) || window == 0 || hasOtherModifier) { Reset(); return false; }
        if (down)
        {
            // Auto-repeat of the held key is ignored.
            if (_heldKey == key) return false;
            // Pressing the other Shift while one is held cancels the gesture.
            if (_heldKey != 0) { Reset(); return false; }
            // A window change or a gap over 350 ms forgets the first tap. The unsigned subtraction
            // also handles counter wraparound.
            if (_window != window || timestamp - _lastRelease > MaxGapMilliseconds) _lastKey = 0;
            _window = window; _heldKey = key; _heldSince = timestamp; return false;
        }
        // A tap held longer than 220 ms, or released in another window, resets everything.
        if (_heldKey != key || _window != window || timestamp - _heldSince > MaxHoldMilliseconds) { Reset(); return false; }
        _heldKey = 0;
        // Example: down at 0, up at 100, down at 300, up at 400. The gap is 200 and each hold is
        // 100, so the second release returns true.
        if (_lastKey == key) { Reset(); return true; }
        _lastKey = key; _lastRelease = timestamp; return false;
    }
    private void Reset() { _heldKey = _lastKey = 0; _window = 0; }
}
