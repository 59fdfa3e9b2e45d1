/*
 * Corrects a command typed in the wrong keyboard layout in the shell's Run dialog. TryHandle
 * claims only an Edit control inside a #32770 dialog owned by the shell process. It reads the
 * control's text and selection, gets a correction from KeyboardLayoutCorrection.FindRunCommand
 * with IsKnownCommand as the test for real commands, then selects the span and replaces it.
 * Between steps it rereads the field and gives up if anything changed; on success it switches the
 * layout to English.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace VoiceType.Services;

internal static class RunDialogLayoutCorrection
{
    private const int MaximumCommandLength = 4096, WindowStyle = -16, PasswordOrReadOnlyStyle = 2080;
    private const uint AbortIfHung = 2, GetTextMessage = 13, GetSelectionMessage = 0x00B0, SetSelectionMessage = 0x00B1;

    /// <summary>
    /// False means the focus is not this dialog; once matched, it returns true whether or not a
    /// correction is made.
    /// </summary>
    internal static bool TryHandle(KeyboardFocus focus, Func<bool> isCurrent)
    {
        if (ExternalDictationService.GetWindowClass(focus.Window) != "#32770"
            || ExternalDictationService.GetWindowClass(focus.Control) != "Edit") return false;
        var command = GetDlgItem(focus.Window, 0x300A); uint shellProcess;
        if (command == IntPtr.Zero || !IsChild(command, focus.Control)
            || GetWindowThreadProcessId(GetShellWindow(), out shellProcess) == 0
            || shellProcess != focus.ProcessId) return false;
        // Rechecked before every step: the caller's isCurrent, an unchanged focus, an enabled
        // field and no password or read-only style bits.
        bool IsStillCurrent() => isCurrent() && ExternalDictationService.CaptureKeyboardFocus() == focus
            && IsWindowEnabled(focus.Control) && (GetWindowLong(focus.Control, WindowStyle) & PasswordOrReadOnlyStyle) == 0;
        var field = focus.Control;
        if (!IsStillCurrent()) return true;
        var input = ReadInput(field);
        if (input is null || KeyboardLayoutCorrection.FindRunCommand(input.Value.Text, input.Value.Start, input.Value.End, IsKnownCommand) is not TypingLayoutCorrection correction
            || !IsStillCurrent() || ReadInput(field) != input || !SetSelection(field, correction.Start, correction.Start + correction.Length)) return true;
        var selected = (input.Value.Text, correction.Start, correction.Start + correction.Length);
        if (!IsStillCurrent() || ReadInput(field) != selected) return true;
        if (!ExternalDictationService.ReplaceFocusedSelection(focus, correction.Replacement, IsStillCurrent)) {
            // On failure the user's original selection is restored, but only if the field still
            // shows the selection made here.
            if (IsStillCurrent() && ReadInput(field) == selected) SetSelection(field, input.Value.Start, input.Value.End);
            return true;
        }
        // The layout switches only when the field holds exactly the expected text: for "abXYZ"
        // with Start 2, Length 3 and Replacement "cmd", that is "abcmd".
        if (IsStillCurrent() && ReadInput(field) is (var text, _, _) && text
            == input.Value.Text[..correction.Start] + correction.Replacement + input.Value.Text[(correction.Start + correction.Length)..])
            ExternalDictationService.SwitchTypingLayout(focus, TypingLayout.English);
        return true;
    }

    internal static bool IsKnownCommand(string command)
    {
        // A missing variable joins as an empty entry, which the split below drops.
        Span<string?> roots = [Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine),
            Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User)];
        return IsKnownCommand(command, string.Join(Path.PathSeparator, roots));
    }

    internal static bool IsKnownCommand(string command, string searchPath)
    {
        // A bare name is probed as an executable: "notepad" becomes "notepad.exe", while "run.cmd"
        // keeps its extension and skips the App Paths lookup.
        var file = Path.HasExtension(command) ? command : command + ".exe";
        if (File.Exists(Path.Combine(Environment.SystemDirectory, file))
            || (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && IsRegisteredApplication(file))) return true;
        foreach (var root in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Quotes are stripped and variables expanded, and entries that are still relative are
            // skipped.
            var expanded = Environment.ExpandEnvironmentVariables(root.Trim('"'));
            if (Path.IsPathFullyQualified(expanded) && File.Exists(Path.Combine(expanded, file))) return true;
        }
        return false;
    }

    private static bool IsRegisteredApplication(string name)
    {
        // Both hives and both registry views are searched, and an unreadable key is skipped so the
        // remaining ones are still tried.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32}) {
            try {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name);
                if (key?.GetValue(null) is string value && !string.IsNullOrWhiteSpace(value)) return true;
            }
            catch (Exception exception) when (exception is IOException or System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        return false;
    }

    private static (string Text, int Start, int End)? ReadInput(IntPtr field)
    {
        var text = new StringBuilder(MaximumCommandLength + 2);
        // Text over 4096 characters filled the buffer and may be cut short, so it is rejected, as
        // is a zero return from a failed or timed-out call.
        if (ReadWindowText(field, GetTextMessage, (IntPtr)text.Capacity, text, AbortIfHung, 200, out var length) == IntPtr.Zero
            || length.ToInt64() > MaximumCommandLength
            || SendEditMessage(field, GetSelectionMessage, IntPtr.Zero, IntPtr.Zero, AbortIfHung, 200, out var range) == IntPtr.Zero) return null;
        // The selection comes back packed, with the start in the low 16 bits and the end in the
        // next 16: 0x00050002 gives start 2 and end 5.
        var packed = range.ToInt64();
        var start = (int)(packed & ushort.MaxValue);
        var end = (int)((packed >> 16) & ushort.MaxValue);
        return start <= end && end <= text.Length ? (text.ToString(), start, end) : null;
    }

    private static bool SetSelection(IntPtr field, int start, int end)
        => SendEditMessage(field, SetSelectionMessage, (IntPtr)start, (IntPtr)end, AbortIfHung, 200, out _) != IntPtr.Zero;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent, IntPtr control);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr window);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr ReadWindowText(IntPtr window, uint message, IntPtr capacity, StringBuilder text, uint flags,
        uint timeout, out IntPtr result);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendEditMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags,
        uint timeout, out IntPtr result);
}
