using System.Runtime.InteropServices;
using System.Windows;
using ZalvaRo.Windows.Native;

namespace ZalvaRo.Windows.Services;

/// <summary>Copy to the clipboard and paste into the window that was active
/// when recording started.</summary>
public static class TextInserter
{
    // A medium-integrity process cannot paste into an elevated window, and
    // refuses to write the clipboard while one has it open.
    private static readonly bool IsSelfElevated = Native.Native.IsProcessElevated((uint)Environment.ProcessId);

    public static nint CaptureTarget() => Native.Native.GetForegroundWindow();

    /// <summary>Paste into <paramref name="target"/> and restore the original
    /// clipboard shortly afterwards.</summary>
    public static async Task<InsertOutcome> InsertAsync(string text, nint target, bool autoPaste)
    {
        // Anything short of a verified, non-elevated, still-open target falls back to a plain
        // copy, so the transcript ends up on the clipboard for a manual paste.
        if (!autoPaste || target == nint.Zero || !Native.Native.IsWindow(target) || TargetIsElevated(target))
        {
            return await SetClipboardTextAsync(text) ? InsertOutcome.CopiedOnly : InsertOutcome.NotCopied;
        }

        // Backup comes before our write; once SetText runs, the user's original content is gone.
        var backup = BackupClipboard();
        if (!await SetClipboardTextAsync(text)) return InsertOutcome.NotCopied;

        // We record the sequence number produced by OUR write, not the one
        // observed just before SendInput. The clipboard service clears it to
        // zero while rendering delayed-render formats, so the value read
        // before sending can already be stale and never match again.
        var ourSequence = Native.Native.GetClipboardSequenceNumber();

        // A focus change during recording moves the paste; refocus and check again, because
        // SetForegroundWindow can be refused.
        if (Native.Native.GetForegroundWindow() != target)
        {
            Native.Native.SetForegroundWindow(target);
            await Task.Delay(60);
            if (Native.Native.GetForegroundWindow() != target)
                return InsertOutcome.CopiedOnly; // kept our transcript in the clipboard
        }

        // Ctrl+V with Shift, Alt or Win still held becomes another shortcut; wait up to 50 x 20 ms
        // = 1 s for them to be released, then paste anyway.
        for (var i = 0; i < 50 && ModifiersDown(); i++) await Task.Delay(20);

        if (!Native.Native.SendCtrlV()) return InsertOutcome.CopiedOnly;

        // The receiver reads the clipboard asynchronously. Give it a real
        // window instead of racing with it.
        if (backup is not null)
        {
            // The receiver reads the clipboard asynchronously, so it needs time before the
            // original content is put back.
            await Task.Delay(450);
            // A changed sequence number means something else wrote the clipboard after us;
            // restoring then would overwrite that newer content.
            if (Native.Native.GetClipboardSequenceNumber() == ourSequence)
                RestoreClipboard(backup);
        }
        return InsertOutcome.Pasted;
    }

    public static Task<bool> SetClipboardTextAsync(string text)
        => RetryClipboard(() => Clipboard.SetText(text));

    /// <summary>User still holding the Shift/Alt/Win/Ctrl key they used to start or stop.</summary>
    private static bool ModifiersDown()
        => Native.Native.IsKeyDown(Native.Native.VK_SHIFT) || Native.Native.IsKeyDown(Native.Native.VK_MENU)
        || Native.Native.IsKeyDown(Native.Native.VK_LWIN) || Native.Native.IsKeyDown(Native.Native.VK_RWIN)
        || Native.Native.IsKeyDown(Native.Native.VK_CONTROL);

    /// <summary>
    /// Pasting only fails when the target is elevated and this process is not; an elevated process
    /// can paste anywhere.
    /// </summary>
    private static bool TargetIsElevated(nint hwnd)
    {
        Native.Native.GetWindowThreadProcessId(hwnd, out var pid);
        // Our own windows never count as elevated targets.
        return pid != (uint)Environment.ProcessId
            && Native.Native.IsProcessElevated(pid) && !IsSelfElevated;
    }

    private static DataObject? BackupClipboard()
    {
        try
        {
            var data = Clipboard.GetDataObject();
            if (data is null) return null;
            var copy = new DataObject();
            var any = false;
            // Copy format by format: some formats throw on a non-rehydrating
            // GetData, and skipping them keeps the rest of the backup.
            foreach (var format in data.GetFormats(false))
            {
                try
                {
                    var value = data.GetData(format, false);
                    if (value is null) continue;
                    copy.SetData(format, value, false);
                    any = true;
                }
                catch (Exception)
                { // this format cannot be re-read; skip it, keep the rest
                }
            }
            // A clipboard with no readable formats returns null, so no restore is attempted after
            // the paste.
            return any ? copy : null;
        }
        catch (COMException) { return null; }
    }

    private static void RestoreClipboard(DataObject backup)
    {
        // Best effort: if another program grabbed the clipboard, leaving our
        // transcript there is acceptable, and surfacing shutdown races with
        // ExternalException is not.
        try { Clipboard.SetDataObject(backup, copy: true); }
        catch (COMException) { }
        catch (ExternalException) { }
    }

    private static async Task<bool> RetryClipboard(Action action)
    {
        // Another process may hold the clipboard open; 8 tries 40 ms apart give it about 320 ms
        // before we report failure.
        for (var i = 0; i < 8; i++)
        {
            try { action(); return true; }
            // CLIPBRD_E_CANT_OPEN and its kin derive from ExternalException.
            catch (COMException) { await Task.Delay(40); }
            catch (ExternalException) { await Task.Delay(40); }
        }
        return false;
    }
}
