/*
 * Appends timestamped lines to trace.log in the data folder. Calls are removed unless DEBUG is
 * defined, and I/O failures are ignored.
 */
using System.Diagnostics;
using System.IO;

namespace ZalvaRo.Windows.Services;

public static class DevTrace
{
    [Conditional("DEBUG")]
    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.AppendAllText(Path.Combine(AppPaths.DataDir, "trace.log"), $"{DateTime.Now:HH:mm:ss.fff} {message}\n");
        }
        catch (IOException)
        {
        }
    }
}
