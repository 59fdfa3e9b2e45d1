/*
 * Lets the app run as a separate verifier process that checks an installation directory or
 * prepares the shared dictionary store, then writes the outcome as a JSON InstallationCheckResult
 * to a report file. CheckCandidateAsync is the caller's side: it starts a candidate executable
 * with VerifySwitch, waits for it with a time limit, and reads back the report the child's
 * RunAsync wrote. The report file, not the exit code, carries the verdict between the two
 * processes.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VoiceType.Models;

namespace VoiceType.Services;

/// <summary>
/// Isolated verification entry point used by an old worker and by the newly
/// installed EXE. It verifies both the product data contract and the presence of
/// local inference dll/models.
/// </summary>
public static class InstallationHealthCheck
{
    public const string VerifySwitch = "--verify-installation";
    public const string MigrateSwitch = "--migrate-dictionaries";
    public const int SupportedDataSchema = 1;

    /// <summary>
    /// Arguments are positional: the switch, the installation directory and the report path, so
    /// fewer than three never counts as an invocation.
    /// </summary>
    public static bool IsInvocation(IReadOnlyList<string> args) =>
        args.Count >= 3 && (args[0] == VerifySwitch || args[0] == MigrateSwitch);

    /// <summary>
    /// Exit code 0 means success, 1 means a check failed, and 2 means the report could not be
    /// written.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        string report = args[2];
        var result = new InstallationCheckResult(false, "");
        try
        {
            string installation = Path.GetFullPath(args[1]);
            if (!Directory.Exists(installation))
                throw new DirectoryNotFoundException("Installation directory not found.");
            if (args[0] == MigrateSwitch)
            {
                // An optional fourth argument is passed on as the incoming Wiktionary file.
                MigrateSharedDictionaries(installation, args.Count > 3 ? args[3] : null);
                result = new(true, "Общее хранилище словарей подготовлено.");
            }
            else
            {
                UpdateBaselinePolicy.RequireInstalledBaseline(installation);
                VerifyDataContract(installation);
                WhisperRuntimeConfigurator.PrepareForRecognition(ComputeBackend.Cpu);
                using var detector = new SpeechActivityDetector(null);
                // Running detection on a buffer of 4800 silent samples makes the local inference
                // components load and run once, so a missing or incompatible library fails here.
                await detector.AnalyzeSamplesAsync(new float[4800], CancellationToken.None);
                result = new(true, "Приложение и локальные компоненты совместимы.");
            }
        }
        catch (Exception ex)
        {
            // Any failure becomes a report with its exception message, so the caller still gets a
            // readable result.
            result = new(false, ex.Message);
        }
        try
        {
            await File.WriteAllTextAsync(report, JsonSerializer.Serialize(result));
        }
        catch { return 2; }
        return result.Success ? 0 : 1;
    }

    public static void VerifyDataContract(string installationDirectory) =>
        InstallationDataContract.Verify(installationDirectory);

    public static async Task<InstallationCheckResult> CheckCandidateAsync(
        string executable, string installationDirectory, CancellationToken token)
    {
        // A fresh GUID name keeps concurrent checks from sharing a report file.
        string reportPath = Path.Combine(Path.GetTempPath(), "VoiceType-compatibility-" +
            Guid.NewGuid().ToString("N") + ".json");
        try
        {
            ProcessStartInfo start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = installationDirectory
            };
            start.ArgumentList.Add(VerifySwitch);
            start.ArgumentList.Add(installationDirectory);
            start.ArgumentList.Add(reportPath);
            using Process process = Process.Start(start) ??
                throw new IOException("Не удалось проверить новый EXE.");
            try
            {
                // A hung shell/runtime must not block the worker forever.
                await process.WaitForExitAsync(token).WaitAsync(
                    TimeSpan.FromSeconds(30), token);
            }
            catch
            {
                // On timeout or cancellation the child is terminated before the exception
                // continues.
                RecognitionWorkerClient.TryTerminate(process);
                throw;
            }

            // A missing report means the child exited or crashed before RunAsync could write it.
            if (!File.Exists(reportPath))
                return new(false, "Новая версия не прошла проверку запуска. Может требоваться обновление .NET или VoiceType Data.");
            string json = await File.ReadAllTextAsync(reportPath, token);
            return JsonSerializer.Deserialize<InstallationCheckResult>(json) ??
                new(false, "Пустой результат проверки совместимости.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Timeouts from WaitAsync land here as a failed result; only cancellation is rethrown.
            return new(false, "Проверка совместимости не выполнена: " + ex.Message);
        }
        finally
        {
            // The temporary report is removed on every path, and a failed delete is ignored.
            try { File.Delete(reportPath); } catch { }
        }
    }

    public static void MigrateSharedDictionaries(string installationDirectory, string? incomingWiktionary = null)
    {
        DirectoryInfo shared = Directory.CreateDirectory(AppPaths.SharedDictionariesDirectory);
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The access rule is only added when running elevated.
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            DirectorySecurity acl = shared.GetAccessControl();
            // Built-in Users get Modify on the folder and, through inheritance, on its files and
            // subfolders, so later unelevated runs can update the store.
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            shared.SetAccessControl(acl);
        }
        string bundled = Path.Combine(installationDirectory, "Data", "Dictionaries");
        SharedDictionaryStore.Default.NormalizeLayout();
        // User dictionaries are imported before bundled ones and a usable pair already in the
        // store is kept, so on a name clash the user's copy wins; imported files are removed.
        SharedDictionaryStore.Default.ImportLegacy(AppPaths.UserDictionariesDirectory, true);
        SharedDictionaryStore.Default.ImportLegacy(bundled, true);
        SharedDictionaryStore.Default.RemoveObsoleteBaselineFiles();
        SupplementalDictionaryService.InstallBundledFiles(null, true, incomingWiktionary);
        // The bundled folder is deleted only once it is empty after the imports.
        if (Directory.Exists(bundled) && !Directory.EnumerateFileSystemEntries(bundled).Any())
            Directory.Delete(bundled);
    }
}

/// <summary>
/// Serialized by RunAsync and deserialized by CheckCandidateAsync, so its property names form the
/// report format.
/// </summary>
public sealed record InstallationCheckResult(bool Success, string Message);
