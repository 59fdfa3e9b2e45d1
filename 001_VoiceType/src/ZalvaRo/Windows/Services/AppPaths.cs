/*
 * Works out the per-user data paths. Setting VOICETYPE_SERVER to any non-empty value switches to a
 * separate dev data folder and the ".Dev" instance suffix, so dev settings and token stay apart.
 */
using System.IO;

namespace ZalvaRo.Windows.Services;

public static class AppPaths
{
    public static string InstanceSuffix => IsDevServer ? ".Dev" : "";
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string TokenFile => Path.Combine(DataDir, "token.bin");

    public static bool IsDevServer { get; } = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VOICETYPE_SERVER"));

    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        IsDevServer ? "VoiceType-dev" : "VoiceType");
}
