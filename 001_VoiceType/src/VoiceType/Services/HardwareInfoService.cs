using Microsoft.Win32;

namespace VoiceType.Services;

/// <summary>
/// The processor's marketing name, read once from the registry. Any failure gives "CPU".
/// </summary>
public static class HardwareInfoService
{
    private static readonly Lazy<string> ProcessorName = new(ReadProcessorName);

    public static string GetProcessorName() => ProcessorName.Value;

    private static string ReadProcessorName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Some vendors pad the name with spaces, so it is trimmed and collapsed.
            var name = (key?.GetValue("ProcessorNameString") as string)?.Trim();
            return string.IsNullOrEmpty(name)
                ? "CPU"
                : string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
        catch
        {
            return "CPU";
        }
    }
}
