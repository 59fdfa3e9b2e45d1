/*
 * Appends timestamped error and diagnostic reports to named log files under the application's logs
 * directory; each public method only chooses the file name. Every report carries the time, the
 * executable path and the application and user data directories ahead of the body. The caller gets
 * back the path that was written, or a readable message when no file could be written.
 */
using System.IO;
using System.Text;

namespace VoiceType.Services;

public static class AppLogger
{
    public static string WriteFatal(Exception exception)
    {
        return WriteException("startup-error.log", exception);
    }

    public static string WriteRecognitionError(Exception exception)
    {
        return WriteException("recognition-error.log", exception);
    }

    public static string WriteGpuPreparationRecovery(Exception exception)
    {
        return WriteException("gpu-preparation-recovery.log", exception);
    }

    public static string WriteGpuRecognitionFallback(Exception exception)
    {
        return WriteException("gpu-recognition-fallback.log", exception);
    }

    public static string WriteDiagnostic(string title, string details)
    {
        return WriteException("diagnostics.log", title + Environment.NewLine + details);
    }

    /// <summary>
    /// Takes any object so WriteDiagnostic can pass a plain string. Its ToString output becomes the
    /// body, which for an exception includes the stack trace.
    /// </summary>
    private static string WriteException(string fileName, object exception)
    {
        var directories = new[]
        {
            AppPaths.LogsDirectory,
        };

        // Tries each listed directory in turn and returns at the first successful append. A
        // failure is swallowed so the next directory gets a chance.
        foreach (var directory in directories)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, fileName);
                var builder = new StringBuilder();
                // The round-trip "O" format keeps the UTC offset, so entries appended by different
                // sessions stay comparable.
                builder.AppendLine(DateTimeOffset.Now.ToString("O"));
                builder.AppendLine($"Executable: {Environment.ProcessPath}");
                builder.AppendLine($"Application directory: {AppPaths.ApplicationDirectory}");
                builder.AppendLine($"User data directory: {AppPaths.UserDataDirectory}");
                builder.AppendLine();
                builder.AppendLine(exception.ToString());
                File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                return path;
            }
            catch
            {
            }
        }

        return "журнал создать не удалось";
    }
}
