using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Allowed: modified Space, a function key or Pause alone, Alt+letter. Refused: letters with no
    /// modifier or only Shift, system shortcuts such as Ctrl+C and Alt+F4, Ctrl+Enter, and key
    /// codes with no name.
    /// </summary>
    [Theory]
    [InlineData((int)(HotkeyModifiers.Control | HotkeyModifiers.Shift), HotkeyGesture.VkSpace, true)] // Ctrl+Shift+Space
    [InlineData((int)HotkeyModifiers.None, 0x70, true)]                            // F1 alone
    [InlineData((int)HotkeyModifiers.None, 0x13, true)]                            // Pause alone
    [InlineData((int)HotkeyModifiers.Alt, 0x51, true)]                             // Alt+Q
    [InlineData((int)HotkeyModifiers.None, 0x41, false)]                           // A alone
    [InlineData((int)HotkeyModifiers.Shift, 0x41, false)]                          // Shift+A types a capital
    [InlineData((int)HotkeyModifiers.Control, 0x43, false)]                        // Ctrl+C
    [InlineData((int)HotkeyModifiers.Alt, 0x73, false)]                            // Alt+F4
    [InlineData((int)HotkeyModifiers.Control, 0x0D, false)]                        // Ctrl+Enter
    [InlineData((int)HotkeyModifiers.Control, 0xA5, false)]                        // unnamed key
    public void Validate_refuses_bad_hotkeys(int modifiers, int vk, bool ok) =>
        Assert.Equal(ok, new HotkeyGesture((HotkeyModifiers)modifiers, vk).Validate() is null);

    [Fact]
    public void Gesture_text_parses_back()
    {
        var gesture = new HotkeyGesture(HotkeyModifiers.Shift | HotkeyModifiers.Control, 0x75);
        Assert.True(HotkeyGesture.TryParse(gesture.ToString(), out var parsed));
        Assert.Equal(gesture, parsed);
        Assert.False(HotkeyGesture.TryParse("Ctrl+Shift", out _));
    }

    /// <summary>
    /// A fixed start time makes every press and release offset exact.
    /// </summary>
    private static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    [Fact]
    public void Hold_dictates_while_the_key_is_down()
    {
        var trigger = new PressTrigger();
        Assert.Equal(TriggerAction.Start, trigger.Pressed(T0));
        Assert.Equal(TriggerAction.None, trigger.Pressed(T0.AddMilliseconds(100))); // key repeat
        // A release exactly at HoldThreshold counts as a hold and stops at once.
        Assert.Equal(TriggerAction.Stop, trigger.Released(T0 + PressTrigger.HoldThreshold));
        Assert.False(trigger.IsActive);
    }

    [Fact]
    public void Tap_latches_until_the_next_press()
    {
        var trigger = new PressTrigger();
        Assert.Equal(TriggerAction.Start, trigger.Pressed(T0));
        // Released before the hold threshold, so the press latches instead of stopping.
        Assert.Equal(TriggerAction.None, trigger.Released(T0.AddMilliseconds(399)));
        Assert.True(trigger.IsLatched);
        Assert.Equal(TriggerAction.Stop, trigger.Pressed(T0.AddSeconds(5)));
        // The release of the stopping press does nothing further.
        Assert.Equal(TriggerAction.None, trigger.Released(T0.AddSeconds(5.1)));
        Assert.False(trigger.IsActive);
    }
}
