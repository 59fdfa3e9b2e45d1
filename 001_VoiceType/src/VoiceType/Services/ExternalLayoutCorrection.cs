using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace VoiceType.Services;

/// <summary>Keyboard-layout correction in another program's focused text field.</summary>
internal static class ExternalLayoutCorrection
{
    /// <summary>
    /// Tries the Run dialog, then Notepad3, then any field that exposes its text through UI
    /// Automation. Runs on a worker thread; every step stops once isCurrent turns false or the
    /// focus moves. isKnownWord answers true for a known word, like the isKnownWord checks of
    /// KeyboardLayoutCorrection.
    /// </summary>
    internal static bool TryCorrect(
        KeyboardFocus focus,
        Func<bool> isCurrent,
        Func<string, TypingLayout, bool>? isKnownWord)
    {
        if (RunDialogLayoutCorrection.TryHandle(focus, isCurrent))
            return true;
        // Notepad3 corrects prose only, which needs the word check.
        if (isKnownWord is not null && Notepad3LayoutCorrection.TryHandle(focus, isCurrent, isKnownWord))
            return true;
        return TryCorrectFocusedText(focus, isCurrent, isKnownWord);
    }

    /// <summary>
    /// The edit for a text field: a selection is converted as a whole (a web address first), an
    /// empty selection corrects the sentence or email address at the caret. Offsets index text.
    /// </summary>
    internal static TypingLayoutCorrection? FindCorrection(
        string text,
        int selectionStart,
        int selectionEnd,
        Func<string, TypingLayout, bool>? isKnownWord)
    {
        if (selectionStart == selectionEnd)
            return KeyboardLayoutCorrection.FindAtCaret(text, selectionStart, isKnownWord);

        var selected = text[selectionStart..selectionEnd];
        // True with no correction means the selection already is a valid address.
        var correction = KeyboardLayoutCorrection.TryCorrectWebAddress(selected, out var address)
            ? address
            : KeyboardLayoutCorrection.ConvertSelection(selected, isKnownWord);
        return correction is { } value ? value with { Start = value.Start + selectionStart } : null;
    }

    private static bool TryCorrectFocusedText(
        KeyboardFocus focus,
        Func<bool> isCurrent,
        Func<string, TypingLayout, bool>? isKnownWord)
    {
        bool IsStillCurrent() => isCurrent() && ExternalDictationService.CaptureKeyboardFocus() == focus;
        try
        {
            var element = AutomationElement.FocusedElement;
            if (!IsStillCurrent() || element.Current.ProcessId != focus.ProcessId ||
                !element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) ||
                ((TextPattern)pattern).GetSelection() is not [var selection])
            {
                return false;
            }

            var textPattern = (TextPattern)pattern;
            var selected = selection.GetText(KeyboardLayoutCorrection.MaxSelectionLength + 1);
            TextPatternRange target;
            TypingLayoutCorrection correction;
            if (selected.Length > 0)
            {
                // A selection is replaced whole, so it is already the range to type over.
                if (FindCorrection(selected, 0, selected.Length, isKnownWord) is not { } found)
                    return true;
                (target, correction) = (selection, found);
            }
            else
            {
                // Text on both sides of the caret, as far as the correction ever looks.
                var left = selection.Clone();
                left.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character,
                    -KeyboardLayoutCorrection.MaxPrefixLength);
                var right = selection.Clone();
                right.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character,
                    KeyboardLayoutCorrection.MaxPrefixLength);
                string before = left.GetText(-1), text = before + right.GetText(-1);
                if (FindCorrection(text, before.Length, before.Length, isKnownWord) is not { } found)
                    return true;

                // Offsets from the caret; moving one endpoint past the other drags it along, so the
                // endpoint on the far side moves first.
                int startOffset = found.Start - before.Length, endOffset = startOffset + found.Length;
                target = selection.Clone();
                var (first, firstOffset, second, secondOffset) = startOffset > 0
                    ? (TextPatternRangeEndpoint.End, endOffset, TextPatternRangeEndpoint.Start, startOffset)
                    : (TextPatternRangeEndpoint.Start, startOffset, TextPatternRangeEndpoint.End, endOffset);
                target.MoveEndpointByUnit(first, TextUnit.Character, firstOffset);
                target.MoveEndpointByUnit(second, TextUnit.Character, secondOffset);
                // Providers that count characters differently would select the wrong span.
                if (target.GetText(-1) != text.Substring(found.Start, found.Length))
                    return true;
                correction = found;
            }

            var original = target.GetText(-1);
            if (!ExternalDictationService.CanReplaceSelection(focus, correction.Replacement) || !IsStillCurrent())
                return true;
            target.Select();

            bool SelectionMatches() => IsStillCurrent() &&
                textPattern.GetSelection() is [var current] && current.GetText(-1) == original;

            if (ExternalDictationService.ReplaceFocusedSelection(focus, correction.Replacement, SelectionMatches))
                ExternalDictationService.SwitchTypingLayout(focus, correction.TargetLayout);
            else if (SelectionMatches())
                selection.Select();
            return true;
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            // The field went away or its provider failed mid-way; nothing was typed.
            return false;
        }
    }
}
