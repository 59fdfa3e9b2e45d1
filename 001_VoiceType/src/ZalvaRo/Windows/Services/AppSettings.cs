/*
 * Holds user settings serialized as JSON by SettingsStore; the property initializers supply
 * defaults for new files and missing fields. HotkeyGesture parses the stored Hotkey string and
 * falls back to the default gesture when parsing fails.
 */
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;

public sealed class AppSettings
{
    public string? Mode { get; set; }
    public bool Translate { get; set; }
    public string? Language { get; set; }
    public string? MicrophoneName { get; set; }
    public bool OnboardingDone { get; set; }

    public HotkeyGesture HotkeyGesture =>
        HotkeyGesture.TryParse(Hotkey, out var gesture) ? gesture : HotkeyGesture.Default;

    public string Hotkey { get; set; } = HotkeyGesture.Default.ToString();
    public string Tier { get; set; } = "Standard";
    public bool AutoPaste { get; set; } = true;
    public bool Sounds { get; set; } = true;
    public bool RunAtStartup { get; set; } = true;
    /// <summary>
    /// -1 stands for the system default microphone entry built by the host.
    /// </summary>
    public int MicrophoneIndex { get; set; } = -1;
    public bool SpokenCommands { get; set; } = true;
    public List<AppModeRule> AppModes { get; set; } = [];
}
