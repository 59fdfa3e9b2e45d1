/*
 * Installs the running executable for the current user. InstallSelf copies it into a folder under
 * local application data, then adds a Start menu shortcut, a shell menu registration and an
 * uninstall entry in the user's registry hive. Uninstall removes those entries, the startup value
 * and the data folder, then starts a delayed command shell that deletes the install folder once
 * this process has had time to exit. Run-at-startup is stored as a value under the user's Run key
 * and is written only for a single-file build.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalvaRo.Windows.Services;

/// <summary>
/// Per-user install into %LocalAppData%\Programs\VoiceType, with an uninstall entry; no elevation
/// is needed.
/// </summary>
public static class Installer
{
    /// <summary>
    /// Written as the program's name in the uninstall entry.
    /// </summary>
    public const string DisplayName = "ویس‌تایپ";

    /// <summary>
    /// Both keys live under HKEY_CURRENT_USER, so writing them needs no administrator rights.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VoiceType";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "VoiceType";
    public static string InstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "VoiceType");

    public static string InstalledExe => Path.Combine(InstallDir, "VoiceType.exe");

    /// <summary>
    /// Empty when the runtime cannot report the process path.
    /// </summary>
    public static string CurrentExe => Environment.ProcessPath ?? "";

    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ویس‌تایپ.lnk");

    /// <summary>
    /// True for a single-file build, where the assembly has no location on disk. Only such a build
    /// gets a run-at-startup entry.
    /// </summary>
    public static bool IsPackaged => string.IsNullOrEmpty(typeof(Installer).Assembly.Location);

    /// <summary>
    /// Compares full paths without regard to case, as Windows file names are, so a different casing
    /// of the same path still counts as installed.
    /// </summary>
    public static bool IsRunningInstalled =>
        string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>From the assembly version, e.g. 1.1.0.0 -> 1.1.0.</summary>
    public static string Version
    {
        get
        {
            var v = typeof(Installer).Assembly.GetName().Version;
            // Drops the revision number, and reports 1.0.0 when the assembly has no version.
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static void InstallSelf()
    {
        Directory.CreateDirectory(InstallDir);
        // Up to 20 IOExceptions are retried 250 ms apart, about five seconds in all; the exception
        // from the 21st attempt is not caught and fails the install.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(CurrentExe, InstalledExe, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < 20)
            {
                // A previous instance can take a moment to release the file.
                Thread.Sleep(250);
            }
        }

        CreateShortcut();
        ShellMenu.Register(InstalledExe);

        // The uninstall entry is written only after the copy, shortcut and shell registration
        // steps have returned.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", DisplayName);
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", RunValue);
        key.SetValue("DisplayIcon", InstalledExe);
        key.SetValue("InstallLocation", InstallDir);
        // Windows runs this command to uninstall, starting the installed executable with
        // --uninstall; the quotes keep a path with spaces as one argument.
        key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
        key.SetValue("URLInfoAbout", "https://product.example");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The value is in kilobytes: for example, a 52,428,800-byte file gives 51,200, and integer
        // division drops any remainder.
        key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
    }

    /// <summary>Start menu shortcut to reach the app.</summary>
    private static void CreateShortcut()
    {
        try
        {
            // The class and interface GUIDs must match the shell's COM definitions for this cast
            // to succeed.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(InstalledExe);
            link.SetWorkingDirectory(InstallDir);
            link.SetIconLocation(InstalledExe, 0);
            link.SetDescription("ویس‌تایپ — ویس و صداتو به متن تبدیل کن");
            ((IPersistFile)link).Save(ShortcutPath, true);
            // Releases the COM object once the link has been saved.
            Marshal.ReleaseComObject(link);
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
        {
            // The shortcut is a convenience; a failed COM call must not fail the install.
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// Methods are declared in vtable order and none may be left out, even unused ones, because COM
    /// calls are dispatched by position.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, nint findData, uint flags);
        void GetIDList(out nint pidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// Only Save is called; the other members keep their vtable slots in order.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010b-0000-0000-C000-000000000046")]
    private interface IPersistFile
    {
        void GetClassID(out Guid clsid);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Bool)] bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string file);
    }

    public static void SetRunAtStartup(bool enabled)
    {
        if (!IsPackaged) return; // only a single-file build gets a startup entry (see IsPackaged)
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled && IsPackaged)
            key.SetValue(RunValue, $"\"{InstalledExe}\" --background");
        else
            key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    public static void Uninstall()
    {
        // The registry and file deletions below tolerate targets that are already gone.
        SetRunAtStartup(false);
        ShellMenu.Unregister();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        try { File.Delete(ShortcutPath); } catch (IOException) { }

        // Failure to delete the data folder is ignored so the remaining steps still run.
        try { Directory.Delete(AppPaths.DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        // The install folder is removed after a short delay, once this process has released its files.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"{InstallDir}\"",
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Starts the executable directly rather than through the shell, with its own folder as the
    /// working directory; args is passed as one command-line string.
    /// </summary>
    public static void Launch(string exe, string args)
    {
        Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)
        });
    }
}
