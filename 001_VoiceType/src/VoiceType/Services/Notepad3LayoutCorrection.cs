/*
 * Corrects text typed in the wrong keyboard layout inside Notepad3's Scintilla editor. It works
 * through window messages sent to the focused control. A correction from ScintillaEditor is
 * applied only after repeated checks that focus, selection and the original text are unchanged.
 * After a successful replacement, the typing layout is switched to the correction's target.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VoiceType.Services;

internal static class Notepad3LayoutCorrection
{
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(
        nint window,
        uint message,
        nint first,
        nint second,
        uint flags,
        uint timeout,
        out nint result);

    /// <summary>
    /// Returns false only when the focus is not a Notepad3 window with a Scintilla control owned by
    /// a process named Notepad3. Every later outcome, applied or not, returns true.
    /// </summary>
    internal static bool TryHandle(
        KeyboardFocus focus,
        Func<bool> isCurrent,
        Func<string, TypingLayout, bool> isKnownWord)
    {
        if (ExternalDictationService.GetWindowClass(focus.Window) != "Notepad3" ||
            ExternalDictationService.GetWindowClass(focus.Control) != "Scintilla")
            return false;
        using var process = Process.GetProcessById((int)focus.ProcessId);
        if (!process.ProcessName.Equals("Notepad3", StringComparison.OrdinalIgnoreCase))
            return false;
        var editor = new ScintillaEditor(
            (message, first, second) => SendValue(focus.Control, message, first, second));
        var correction = editor.FindCorrection(
            () => isCurrent() && ExternalDictationService.CaptureKeyboardFocus() == focus,
            isKnownWord);
        // The checks run around the text read as well as before and after it, so a focus change or
        // user edit at any point stops the replacement.
        if (correction is { } edit &&
            ExternalDictationService.CanReplaceSelection(focus, edit.Correction.Replacement) &&
            isCurrent() &&
            ExternalDictationService.CaptureKeyboardFocus() == focus &&
            editor.ReadSelection() == edit.Selection &&
            editor.ReadText(edit.Start, edit.End, () =>
                isCurrent() && ExternalDictationService.CaptureKeyboardFocus() == focus) == edit.Original &&
            isCurrent() &&
            ExternalDictationService.CaptureKeyboardFocus() == focus &&
            editor.ReadSelection() == edit.Selection)
        {
            if (!editor.Select(edit.Start, edit.End))
                return true;
            // Records the selection expected after Select, so SelectionMatches can tell whether
            // the user moved it during replacement.
            var selected = edit.Selection with { Anchor = edit.Start, Caret = edit.End };

            bool SelectionMatches() =>
                isCurrent() &&
                ExternalDictationService.CaptureKeyboardFocus() == focus &&
                editor.ReadSelection() == selected;

            if (ExternalDictationService.ReplaceFocusedSelection(
                    focus, edit.Correction.Replacement, SelectionMatches))
            {
                ExternalDictationService.SwitchTypingLayout(focus, edit.Correction.TargetLayout);
            }
            else if (SelectionMatches())
            {
                editor.Select(edit.Selection.Anchor, edit.Selection.Caret);
            }
        }
        return true;
    }

    /// <summary>
    /// Sends the message with a 100 ms timeout and returns the reply as a long, or null when
    /// SendMessageTimeout returns zero.
    /// </summary>
    internal static long? SendValue(nint window, uint message, long first = 0, long second = 0) =>
        SendMessageTimeout(window, message, (nint)first, (nint)second, 0x0022, 100,
            out var result) != 0
            ? result.ToInt64()
            : null;
}
