using System.Text;
using VoiceType.Services;

namespace VoiceType.Tests;

/// <summary>
/// A word counts as known only if it is in the set for the given layout, compared without regard to
/// case.
/// </summary>
public class LayoutCorrectionTests {
    private static readonly HashSet<string> Russian = new(["пишу", "привет", "мир"], StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> English = new(["ok", "say", "hello", "world"], StringComparer.OrdinalIgnoreCase);

    private static bool IsKnownWord(string word, TypingLayout layout) =>
        (layout == TypingLayout.Russian ? Russian : English).Contains(word);

    [Fact]
    public void Word_typed_in_the_wrong_layout_before_the_caret_is_converted() {
        var correction = KeyboardLayoutCorrection.FindBeforeCaret("Пишу ghbdtn", IsKnownWord, automatic: true);

        // The correction is a start and a length. "Пишу " is 5 characters, so "ghbdtn" starts at 5
        // and runs for 6.
        Assert.Equal(new TypingLayoutCorrection(5, 6, "привет", TypingLayout.Russian), correction);
    }

    [Fact]
    public void Sentence_at_the_caret_in_another_window_is_converted_in_place() {
        const string text = "Ok. ghbdtn vbh";

        var correction = ExternalLayoutCorrection.FindCorrection(text, text.Length, text.Length, IsKnownWord);

        // Only the wrong-layout run is replaced. "Ok. " is 4 characters and "ghbdtn vbh" is 10,
        // which is also the span length.
        Assert.Equal(new TypingLayoutCorrection(4, 10, "привет мир", TypingLayout.Russian), correction);
    }

    [Fact]
    public void Selection_is_converted_whole() {
        var correction = ExternalLayoutCorrection.FindCorrection("[ ghbdtn vbh ]", 2, 12, IsKnownWord);

        // The selection 2..12 is exactly "ghbdtn vbh", so the span is (2, 10) and the brackets
        // stay.
        Assert.Equal(new TypingLayoutCorrection(2, 10, "привет мир", TypingLayout.Russian), correction);
    }

    [Theory]
    [InlineData("say hello world", 15, 15)]
    [InlineData("пишу привет", 0, 11)]
    public void Known_words_are_left_alone(string text, int selectionStart, int selectionEnd) {
        Assert.Null(ExternalLayoutCorrection.FindCorrection(text, selectionStart, selectionEnd, IsKnownWord));
        // The caret check sees only the text up to the selection end.
        Assert.Null(KeyboardLayoutCorrection.FindBeforeCaret(text[..selectionEnd], IsKnownWord, automatic: true));
    }

    private const uint LeftShift = 0xA0, RightShift = 0xA1;

    /// <summary>
    /// Presses and releases a key, with the release coming hold time units after the press. The
    /// gesture's answer comes from the release.
    /// </summary>
    private static bool Tap(DoubleShiftGesture gesture, uint key, uint at, int window = 1, uint hold = 50, bool modifier = false) {
        gesture.Process(key, true, at, window, modifier);
        return gesture.Process(key, false, at + hold, window, modifier);
    }

    [Fact]
    public void Double_shift_fires_once_on_the_second_quick_tap() {
        var gesture = new DoubleShiftGesture();

        Assert.False(Tap(gesture, LeftShift, 1000));
        Assert.True(Tap(gesture, LeftShift, 1200));
        // A third quick tap does not fire again, so after firing the gesture starts over instead
        // of pairing with its last tap.
        Assert.False(Tap(gesture, LeftShift, 1400));
    }

    /// <summary>
    /// Each row changes one thing from a second tap at 1200 that would fire: the other shift key, a
    /// late press at 1500, a 300 hold, another window, or a modifier held.
    /// </summary>
    [Theory]
    [InlineData(RightShift, 1200u, 1, 50u, false)]
    [InlineData(LeftShift, 1500u, 1, 50u, false)]
    [InlineData(LeftShift, 1200u, 1, 300u, false)]
    [InlineData(LeftShift, 1200u, 2, 50u, false)]
    [InlineData(LeftShift, 1200u, 1, 50u, true)]
    public void Double_shift_needs_the_same_key_quickly_in_the_same_window_alone(
        uint key, uint at, int window, uint hold, bool modifier) {
        var gesture = new DoubleShiftGesture();
        Tap(gesture, LeftShift, 1000);

        Assert.False(Tap(gesture, key, at, window, hold, modifier));
    }

    [Fact]
    public void Another_key_between_the_taps_breaks_the_double_shift() {
        var gesture = new DoubleShiftGesture();
        Tap(gesture, LeftShift, 1000);
        // Another key pressed between the taps, in the same window, cancels the pending first tap.
        gesture.Process(0x41, true, 1100, 1, false);

        Assert.False(Tap(gesture, LeftShift, 1200));
    }

    /// <summary>A one-line UTF-8 Scintilla document answering the messages ScintillaEditor sends.</summary>
    private sealed class FakeScintilla(string text) {
        private readonly byte[] _bytes = Encoding.UTF8.GetBytes(text);
        /// <summary>
        /// Anchor and caret start at the end of the document. Like the other positions here, they
        /// are counted in UTF-8 bytes.
        /// </summary>
        public long Anchor = Encoding.UTF8.GetByteCount(text), Caret = Encoding.UTF8.GetByteCount(text);

        public long? Send(uint message, long first, long second) {
            switch (message) {
                case ScintillaEditor.GetCodePage: return 65001;
                case ScintillaEditor.GetReadOnly or ScintillaEditor.GetSelectionMode: return 0;
                case ScintillaEditor.GetSelections: return 1;
                case ScintillaEditor.GetLength or ScintillaEditor.GetLineEndPosition: return _bytes.Length;
                case ScintillaEditor.GetAnchor: return Anchor;
                case ScintillaEditor.GetCurrentPosition: return Caret;
                case ScintillaEditor.GetCharAt: return first < _bytes.Length ? _bytes[first] : 0;
                case ScintillaEditor.LineFromPosition or ScintillaEditor.PositionFromLine: return 0;
                case ScintillaEditor.SetSelection: (Anchor, Caret) = (first, second); return 0;
                // Any message not handled above gets null, the same as from a window that did not
                // answer.
                default: return null;
            }
        }
    }

    [Fact]
    public void Scintilla_word_is_found_in_bytes_and_selected_through_the_sender() {
        var document = new FakeScintilla("Мир. ghbdtn");
        var editor = new ScintillaEditor(document.Send);

        var edit = editor.FindCorrection(() => true, IsKnownWord);

        Assert.NotNull(edit);
        // Positions are bytes. "Мир" takes 6 bytes in UTF-8 and ". " takes 2 more, so "ghbdtn"
        // spans bytes 8 to 14.
        Assert.Equal((8L, 14L, "ghbdtn", "привет"), (edit.Value.Start, edit.Value.End, edit.Value.Original, edit.Value.Correction.Replacement));
        Assert.True(editor.Select(edit.Value.Start, edit.Value.End));
        Assert.Equal((8L, 14L), (document.Anchor, document.Caret));
        // A sender that answers nothing makes Select report failure.
        Assert.False(new ScintillaEditor((_, _, _) => null).Select(8, 14));
    }
}
