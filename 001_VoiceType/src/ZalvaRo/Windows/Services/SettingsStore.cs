/*
 * Loads and saves AppSettings as indented JSON in the data folder. A missing, unreadable or
 * malformed file gives defaults, while Save lets errors reach its caller.
 */
using System.IO;
using System.Text.Json;

namespace ZalvaRo.Windows.Services;

public static class SettingsStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // Writes a temporary file and then moves it over the target, so a write that fails partway
        // leaves the previous file intact.
        string temp = AppPaths.SettingsFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, AppPaths.SettingsFile, true);
    }
}
