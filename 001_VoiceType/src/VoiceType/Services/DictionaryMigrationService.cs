/*
 * Detects shared dictionaries that still need migration and migrates them. It first tries
 * in-process, and on a file-access error relaunches the executable elevated with
 * --migrate-dictionaries, then reads that process's JSON report. A deferral file in user data
 * stores the app version for which elevation was declined or failed. While that version matches,
 * later calls skip the prompt unless retryDeferred is set. A null result means nothing is left to
 * migrate; otherwise the localized deferred message is returned.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace VoiceType.Services;

public static class DictionaryMigrationService
{
    /// <summary>
    /// A single slot, so concurrent EnsureAsync calls run one after another.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string DeferredPath => Path.Combine(AppPaths.UserDataDirectory, "dictionary-migration-deferred.txt");

    public static bool NeedsMigration(
        string? installationDirectory = null,
        SharedDictionaryStore? store = null)
    {
        string root = Path.Combine(
            installationDirectory ?? AppPaths.ApplicationDirectory,
            "Data",
            "Dictionaries");
        // Either legacy files in the installation folder or a store that reports an old layout
        // triggers migration.
        return SharedDictionaryStore.HasLegacyFiles(root)
            || (store ?? SharedDictionaryStore.Default).NeedsLayoutMigration;
    }

    /// <summary>
    /// Migrates shared dictionaries behind the dictionary gate, escalating to an elevated process when direct migration fails.
    /// </summary>
    public static async Task<string?> EnsureAsync(bool retryDeferred = false, CancellationToken token = default)
    {
        // Awaited before the try, so a cancelled wait throws without reaching the Release in
        // finally.
        await Gate.WaitAsync(token);
        try
        {
            if (!NeedsMigration())
            {
                DeleteDeferral();
                return null;
            }

            try
            {
                // Only IOException and UnauthorizedAccessException lead on to elevation. Any other
                // error reaches the outer catch, which logs it and returns the deferred message.
                await Task.Run(() => InstallationHealthCheck.MigrateSharedDictionaries(AppPaths.ApplicationDirectory), token);
                DeleteDeferral();
                return null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AppLogger.WriteRecognitionError(exception);
            }

            // For example, if the file holds the current version and retryDeferred is false, no
            // prompt appears. After an update the contents differ, so elevation is tried again.
            if (!retryDeferred && File.Exists(DeferredPath)
                && File.ReadAllText(DeferredPath) == AppVersion.Current)
            {
                return Services.LocalizationService.Get("DictionaryCleanupDeferred");
            }

            string? processPath = Environment.ProcessPath;
            // Elevation is attempted only when running as VoiceType.exe. Otherwise the deferred
            // message is returned without saving a deferral.
            if (processPath is null || !Path.GetFileName(processPath)
                .Equals("VoiceType.exe", StringComparison.OrdinalIgnoreCase))
            {
                return Services.LocalizationService.Get("DictionaryCleanupDeferred");
            }

            // A unique report path for each attempt.
            string report = Path.Combine(Path.GetTempPath(),
                "VoiceType-dictionary-migration-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var start = new ProcessStartInfo(processPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                start.ArgumentList.Add("--migrate-dictionaries");
                start.ArgumentList.Add(AppPaths.ApplicationDirectory);
                start.ArgumentList.Add(report);
                using Process process = await Task.Run(() => Process.Start(start), token)
                    ?? throw new IOException("Не удалось запустить перенос словарей.");
                // Waits at most 30 seconds. A timeout throws TimeoutException, which the general
                // catch turns into a saved deferral.
                await process.WaitForExitAsync(token).WaitAsync(TimeSpan.FromSeconds(30), token);
                InstallationCheckResult? result = File.Exists(report)
                    ? System.Text.Json.JsonSerializer.Deserialize<InstallationCheckResult>(
                        await File.ReadAllTextAsync(report, token))
                    : null;
                // Success needs exit code 0, a parsed report with Success set, and a fresh check
                // showing nothing left to migrate.
                if (process.ExitCode != 0 || result is null || !result.Success
                    || NeedsMigration())
                {
                    throw new IOException(result?.Message ?? "Перенос словарей не завершён.");
                }

                DeleteDeferral();
                return null;
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Native error code 1223 from the elevated start saves a deferral without logging.
                SaveDeferral();
                return Services.LocalizationService.Get("DictionaryCleanupDeferred");
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not turned into a deferral.
                throw;
            }
            catch (Exception exception)
            {
                AppLogger.WriteRecognitionError(exception);
                SaveDeferral();
                return Services.LocalizationService.Get("DictionaryCleanupDeferred");
            }
            finally
            {
                // The report is removed in every outcome. File.Delete does not throw for a missing
                // file.
                try { File.Delete(report); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Errors here are logged but no deferral is saved, so the next call tries again.
            AppLogger.WriteRecognitionError(exception);
            return Services.LocalizationService.Get("DictionaryCleanupDeferred");
        }
        finally { Gate.Release(); }
    }

    private static void SaveDeferral()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.UserDataDirectory);
            File.WriteAllText(DeferredPath, AppVersion.Current);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void DeleteDeferral()
    {
        try { File.Delete(DeferredPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
