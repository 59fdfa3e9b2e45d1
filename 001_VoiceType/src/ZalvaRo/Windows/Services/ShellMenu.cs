using Microsoft.Win32;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;

/// <summary>
/// The Explorer "convert to text" verb on every supported audio extension, per user under
/// HKCU\Software\Classes\SystemFileAssociations. Writing it again is harmless, and neither call
/// throws: both run during install and uninstall.
/// </summary>
public static class ShellMenu
{
    private const string Verb = "VoiceType";

    private static string VerbKey(string extension) => $@"Software\Classes\SystemFileAssociations\{extension}\shell\{Verb}";

    public static void Register(string exePath)
    {
        try
        {
            foreach (var extension in AudioFiles.Extensions)
            {
                using var key = Registry.CurrentUser.CreateSubKey(VerbKey(extension));
                key.SetValue("", "تبدیل به متن با ویس‌تایپ");
                // Multi-select starts one process per file; each reaches the running copy.
                using var command = key.CreateSubKey("command");
                command.SetValue("", $"\"{exePath}\" --transcribe \"%1\"");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }

    public static void Unregister()
    {
        try
        {
            foreach (var extension in AudioFiles.Extensions)
                Registry.CurrentUser.DeleteSubKeyTree(VerbKey(extension), throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }
}
