/*
 * Applies a Data update in two processes. The running app (TryStart) writes job.json into a
 * staging directory, copies its own executable there as a helper, and launches that copy elevated
 * through PowerShell with the --apply-data-update switch. The helper (RunAsync) validates the job
 * and takes a machine-wide semaphore. It then waits for the launching app to exit, applies the
 * transaction and checks the result with a --verify-installation child. Finally it restarts the
 * app and commits only after the restarted app creates an acknowledgement file. Processes
 * coordinate through files: job.json, owner.txt, health.json, status.txt, pending-startup.txt, the
 * .ack file and last-application-update.result. OfferInterruptedRecovery relaunches the worker for
 * stages left with a transaction.json and no live owner.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace VoiceType.Services;

internal static class DataUpdateWorker
{
    internal const string Switch = "--apply-data-update";

    /// <summary>
    /// Matches exactly the two arguments BuildLaunchScript passes: the switch and the job path.
    /// </summary>
    internal static bool IsInvocation(IReadOnlyList<string> args)
    {
        return args.Count == 2
               && args[0] == Switch;
    }

    internal static ApplicationUpdateApplyResult TryStart(
        PreparedDataUpdate prepared,
        ApplicationUpdateDownloadResult? application,
        string? version,
        byte[] release)
    {
        try
        {
            var currentPath = Environment.ProcessPath ?? throw new IOException("Missing executable.");
            // The helper copy is started as VoiceType.exe, and HasLiveOwner and RunAsync's
            // rollback find processes by the name "VoiceType", so other executable names are
            // refused.
            if (Path.GetFileName(currentPath) != "VoiceType.exe")
            {
                throw new IOException("Use a published VoiceType build.");
            }
            UpdateBaselinePolicy.RequireInstalledBaseline(AppPaths.ApplicationDirectory);
            var entries = prepared.Plan.Entries.ToList();
            // A successfully downloaded executable is staged as the next numbered payload. With
            // seven plan entries it is copied to "007.payload", and the entry appended at index 7
            // refers to it. The entry carries the replacement's size and CRC and the identity and
            // CRC of the installed file it replaces.
            if (application is { Success: true, ExecutablePath: { } replacement })
            {
                var targetPath = Path.Combine(AppPaths.ApplicationDirectory, "VoiceType.exe");
                File.Copy(
                    replacement,
                    Path.Combine(prepared.Directory, $"{entries.Count:D3}.payload"));
                entries.Add(
                    new DataPackageEntry(
                        "VoiceType.exe",
                        new FileInfo(replacement).Length,
                        DataFileCrc.Compute(replacement, CancellationToken.None),
                        null,
                        targetPath,
                        DataFileIdentity.Get(targetPath),
                        DataFileCrc.Compute(targetPath, CancellationToken.None)));
            }
            // ParentPid and ParentStarted (UTC ticks) let the worker confirm it is waiting on this
            // process and not on an unrelated one that reused the same ID.
            var job = new DataUpdateJob(
                AppPaths.ApplicationDirectory,
                AppPaths.CommonDataDirectory,
                AppPaths.UpdatesDirectory,
                Environment.ProcessId,
                Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
                version ?? AppVersion.Current,
                LocalizationService.IsEnglish,
                entries,
                LocalizationService.CurrentLanguageCode,
                release);
            var jobPath = Path.Combine(prepared.Directory, "job.json");
            File.WriteAllText(jobPath, JsonSerializer.Serialize(job));
            var helper = Path.Combine(prepared.Directory, "VoiceType.exe");
            // RunAsync refuses to run unless its own executable is in the stage directory, so the
            // worker must be started from this copy.
            File.Copy(currentPath, helper);
            StartElevatedWorker(helper, jobPath);
            return new ApplicationUpdateApplyResult(
                true,
                DataPackageUpdateService.Text("Обновление данных подготовлено. VoiceType будет перезапущена.", "Data update is ready. VoiceType will restart."));
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return new ApplicationUpdateApplyResult(
                false,
                DataPackageUpdateService.Text("Обновление отменено пользователем.", "Update cancelled by the user."));
        }
        catch (Exception exception)
        {
            AppLogger.WriteRecognitionError(exception);
            return new ApplicationUpdateApplyResult(
                false,
                DataPackageUpdateService.Text("Не удалось подготовить обновление данных. Текущая версия не изменена.", "Could not prepare the data update. The current version was not changed."));
        }
    }

    internal static async Task<int> RunAsync(string jobPath)
    {
        DataUpdateJob? job = null;
        var validated = false;
        Semaphore? gate = null;
        var entered = false;
        var stage = Path.GetDirectoryName(Path.GetFullPath(jobPath));
        try
        {
            // The worker must run from the stage that holds the job. The file must be named
            // job.json and be at most 1,000,000 bytes before it is deserialized.
            if (Path.GetDirectoryName(Environment.ProcessPath) != stage
                || Path.GetFileName(jobPath) != "job.json"
                || new FileInfo(jobPath).Length > 1_000_000)
            {
                throw new IOException("Invalid worker job.");
            }
            job = JsonSerializer.Deserialize<DataUpdateJob>(File.ReadAllText(jobPath))
                ?? throw new IOException("Missing update job.");
            // A job without an interface language falls back to its English flag, choosing "en" or
            // "ru".
            LocalizationService.Initialize(job.InterfaceLanguage ?? (job.English ? "en" : "ru"));
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new UnauthorizedAccessException();
            }
            // CommonRoot must be exactly the CommonApplicationData\VoiceType folder. The stage
            // must be a direct child of UpdatesRoot named data-stage-*, the same rule
            // DataUpdateStaging.DeleteStage enforces.
            if (Path.GetFullPath(job.CommonRoot)
                    != Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VoiceType")
                || Path.GetDirectoryName(stage) != Path.GetFullPath(job.UpdatesRoot)
                || !Path.GetFileName(stage).StartsWith("data-stage-", StringComparison.Ordinal))
            {
                throw new IOException("Unexpected data root.");
            }
            var target = Path.Combine(job.InstallRoot, "VoiceType.exe");
            if (FileVersionInfo.GetVersionInfo(target).ProductName != "VoiceType")
            {
                throw new IOException("Target is not VoiceType.");
            }
            UpdateBaselinePolicy.RequireInstalledBaseline(job.InstallRoot);
            // From here on, once the semaphore is held, a failure writes a result file and
            // restarts the app; earlier failures only return 1.
            validated = true;
            gate = new Semaphore(1, 1, @"Global\VoiceType.DataUpdate");
            // A zero timeout means a second worker fails at once instead of queueing. Because
            // entered stays false, it writes no result and triggers no restart.
            entered = gate.WaitOne(0);
            if (!entered)
            {
                throw new IOException("Another Data update is already running.");
            }
            // HasLiveOwner reads this PID, so OfferInterruptedRecovery skips the stage while this
            // worker is alive.
            File.WriteAllText(Path.Combine(stage, "owner.txt"), Environment.ProcessId.ToString());
            try
            {
                // GetProcessById throws ArgumentException when the parent has already exited,
                // which the catch below absorbs. A matching start time guards against a reused
                // PID.
                using var parent = Process.GetProcessById(job.ParentPid);
                if (parent.StartTime.ToUniversalTime().Ticks == job.ParentStarted)
                {
                    await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));
                }
            }
            // The launching process may already have exited. A genuine
            // wait timeout is intentionally not accepted here.
            catch (ArgumentException)
            {
            }
            using var transaction = new DataUpdateTransaction(stage, new DataPackagePaths(job.InstallRoot, job.CommonRoot, null).ResolveSigned);
            // Recover runs before Apply on every run, including stages relaunched by
            // OfferInterruptedRecovery that already contain a transaction.json.
            transaction.Recover(job.Entries);
            transaction.Apply(job.Entries, null);
            DateTime? restartedAt = null;
            var ack = Path.Combine(
                job.UpdatesRoot,
                "startup-data-" + Guid.NewGuid().ToString("N") + ".ack");
            var pending = Path.Combine(job.UpdatesRoot, "pending-startup.txt");
            try
            {
                var report = Path.Combine(stage, "health.json");
                // Runs the updated executable in check mode, passing the install root and the
                // report path it must write.
                var check = new ProcessStartInfo(target)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                check.ArgumentList.Add("--verify-installation");
                check.ArgumentList.Add(job.InstallRoot);
                check.ArgumentList.Add(report);
                using var verification = Process.Start(check)
                    ?? throw new IOException("Unable to verify updated application.");
                try
                {
                    await verification.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch
                {
                    // On a 30-second timeout or any other failure while waiting, the check process
                    // is killed before the exception propagates to the rollback.
                    verification.Kill();
                    throw;
                }
                // All three conditions must hold. A report that deserializes to null counts as
                // failure, the same as Success being false.
                if (verification.ExitCode != 0
                    || !File.Exists(report)
                    || JsonSerializer.Deserialize<InstallationCheckResult>(File.ReadAllText(report))?.Success != true)
                {
                    throw new IOException("Updated components failed the compatibility check.");
                }
                // job.Version is the downloaded version, or AppVersion.Current when none was
                // given, so the installed file must now carry exactly that version.
                if (FileVersionInfo.GetVersionInfo(target).ProductVersion != job.Version)
                {
                    throw new IOException("Unexpected application version after update.");
                }
                WritePendingStartup(pending, ack, target, job.Version);
                File.WriteAllText(
                    Path.Combine(job.UpdatesRoot, "last-application-update.result"),
                    "OK\n" + DataPackageUpdateService.Text("VoiceType Data обновлены. Модели, библиотеки и словари готовы к работе.", "VoiceType Data updated. Models, libraries and dictionaries are ready."));
                // Recorded just before the restart. The catch below kills only VoiceType processes
                // started at or after this moment, and while it is still null nothing is killed.
                restartedAt = DateTime.UtcNow;
                File.WriteAllText(Path.Combine(stage, "status.txt"), "Waiting for acknowledgement: " + ack);
                Restart(target);
                // Polls every 200 ms for up to 30 seconds. The restarted app is expected to create
                // the ack file named in pending-startup.txt.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!File.Exists(ack) && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(200);
                }
                if (!File.Exists(ack))
                {
                    throw new IOException("The updated application did not acknowledge startup.");
                }
                // Commit happens only after the acknowledgement. Storing the release record and
                // cleaning up backups come afterwards, and errors in both are passed to the logger
                // instead of failing the update.
                transaction.Commit();
                if (job.Release is not null)
                {
                    DataUpdateTransaction.StoreReleaseRecord(
                        Path.Combine(job.InstallRoot, "Data", "Components", SignedUpdateCatalog.FileName),
                        job.Release,
                        error => AppLogger.WriteRecognitionError(error));
                }
                transaction.CleanupCommittedBackups(error => AppLogger.WriteRecognitionError(error));
                return 0;
            }
            catch
            {
                if (restartedAt is { } started)
                {
                    foreach (var candidate in Process.GetProcessesByName("VoiceType"))
                    {
                        using (candidate)
                        {
                            try
                            {
                                // Excludes this worker and any instance started before the
                                // restart, and compares the module path case-insensitively with
                                // the target. Reading StartTime or MainModule can throw, so each
                                // process is handled in its own try.
                                if (candidate.Id != Environment.ProcessId
                                    && candidate.StartTime.ToUniversalTime() >= started
                                    && string.Equals(
                                        candidate.MainModule?.FileName,
                                        target,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    candidate.Kill();
                                    candidate.WaitForExit(5_000);
                                }
                            }
                            catch (Exception ex)
                            {
                                AppLogger.WriteRecognitionError(ex);
                            }
                        }
                    }
                }
                // Rollback runs after the restarted instance is killed. The rethrow then lets the
                // outer handler write the ERROR result and start the app again.
                transaction.Rollback();
                throw;
            }
            finally
            {
                // The ack and pending files are removed on success and failure alike, so a later
                // start does not find a stale pending startup.
                if (File.Exists(ack))
                {
                    File.Delete(ack);
                }
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
            }
        }
        catch (Exception exception)
        {
            // Invalid or unverified jobs, and a worker that found another update running, leave no
            // result file and cause no restart.
            if (validated && entered && job is not null)
            {
                // failure.txt keeps the full exception in the stage. The result file tells the
                // restarted app that the update failed.
                var message = DataPackageUpdateService.Text("Обновить VoiceType Data не удалось. Проверьте доступность папок и повторите попытку. Предыдущие файлы сохранены.", "Could not update VoiceType Data. Check folder access and try again. Previous files were retained.");
                File.WriteAllText(
                    Path.Combine(stage, "failure.txt"),
                    exception.ToString());
                File.WriteAllText(
                    Path.Combine(job.UpdatesRoot, "last-application-update.result"),
                    "ERROR\n" + message);
                Restart(Path.Combine(job.InstallRoot, "VoiceType.exe"));
            }
            return 1;
        }
        finally
        {
            // Release is called only when WaitOne succeeded; the handle is disposed in every case,
            // including when it was never created.
            if (entered)
            {
                gate!.Release();
            }
            gate?.Dispose();
        }
    }

    /// <summary>
    /// Written with the names ApplicationUpdateApplyService.AcknowledgeStartup reads, as the
    /// application update script writes them.
    /// </summary>
    internal static void WritePendingStartup(string pending, string ack, string executable, string version)
    {
        File.WriteAllText(
            pending,
            JsonSerializer.Serialize(new
            {
                Ack = ack,
                Executable = executable,
                Version = version
            }));
    }

    internal static bool OfferInterruptedRecovery()
    {
        if (!Directory.Exists(AppPaths.UpdatesDirectory))
        {
            return false;
        }
        // At most 32 stage directories are examined, in enumeration order.
        var candidates = Directory.EnumerateDirectories(
                AppPaths.UpdatesDirectory,
                "data-stage-*")
            .Take(32);
        foreach (var directory in candidates)
        {
            var file = Path.Combine(directory, "job.json");
            // Only stages with both a transaction.json and a job.json of at most 1,000,000 bytes
            // are candidates.
            if (!File.Exists(Path.Combine(directory, "transaction.json"))
                || !File.Exists(file)
                || new FileInfo(file).Length > 1_000_000)
            {
                continue;
            }
            try
            {
                var job = JsonSerializer.Deserialize<DataUpdateJob>(File.ReadAllText(file));
                if (job is null
                    || !string.Equals(
                        job.InstallRoot,
                        AppPaths.ApplicationDirectory,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A stage whose worker is still running, or whose owner cannot be checked, is
                // skipped.
                if (HasLiveOwner(directory))
                {
                    continue;
                }
                // Only the job's English flag is used here, not its interface language.
                LocalizationService.Initialize(job.English ? "en" : "ru");
                var title = DataPackageUpdateService.Text("Предыдущее обновление VoiceType Data было прервано. Восстановить файлы и завершить обновление? Потребуется подтверждение Windows.", "The previous VoiceType Data update was interrupted. Restore the files and complete the update? Windows approval is required.");
                if (ThemedMessageBox.Show(
                        title,
                        "VoiceType Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes)
                    != MessageBoxResult.Yes)
                {
                    // Declining stops the scan; later stages are not offered in the same call.
                    return false;
                }
                // The parent is rewritten to this process, so the relaunched worker waits for the
                // current app to exit and not for the one that started the interrupted update.
                job = job with
                {
                    ParentPid = Environment.ProcessId,
                    ParentStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks
                };
                File.WriteAllText(file, JsonSerializer.Serialize(job));
                StartElevatedWorker(Path.Combine(directory, "VoiceType.exe"), file);
                return true;
            }
            catch (Exception exception)
            {
                // A bad job or a failed launch is logged, and the loop moves on to the next stage.
                AppLogger.WriteRecognitionError(exception);
            }
        }
        return false;
    }

    /// <summary>
    /// A missing or unparsable owner.txt means no live owner. Otherwise the result is true only if
    /// a process named VoiceType has that ID.
    /// </summary>
    internal static bool HasLiveOwner(string directory)
    {
        try
        {
            var ownerFile = Path.Combine(directory, "owner.txt");
            if (!File.Exists(ownerFile)
                || !int.TryParse(File.ReadAllText(ownerFile), out var owner))
            {
                return false;
            }
            var live = false;
            foreach (var candidate in Process.GetProcessesByName("VoiceType"))
            {
                using (candidate)
                {
                    if (candidate.Id == owner)
                    {
                        live = true;
                    }
                }
            }
            return live;
        }
        catch
        {
            // Any error counts as a live owner, which keeps the stage from being recovered while
            // its state is uncertain.
            return true;
        }
    }

    internal static string BuildLaunchScript(string helper, string jobPath)
    {
        // Each value is embedded in a PowerShell single-quoted string, where a quote is escaped by
        // doubling: C:\a'b\VoiceType.exe becomes 'C:\a''b\VoiceType.exe'. The job path is wrapped
        // in double quotes inside the argument list so spaces survive. The script waits for the
        // worker and exits with its exit code.
        return "$ErrorActionPreference='Stop'; $worker=Start-Process -FilePath '"
               + helper.Replace("'", "''")
               + "' -ArgumentList '"
               + ($"{Switch} \"{jobPath}\"").Replace("'", "''")
               + "' -WindowStyle Hidden -PassThru; $worker.WaitForExit(); exit $worker.ExitCode";
    }

    private static void StartElevatedWorker(string helper, string jobPath)
    {
        var script = BuildLaunchScript(helper, jobPath);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        var bytes = Encoding.Unicode.GetBytes(script);
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        // The "runas" verb with shell execute requests elevation. If the user declines, a
        // Win32Exception is thrown, which TryStart handles.
        var launcher = new ProcessStartInfo(powerShell)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        foreach (var argument in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-EncodedCommand",Convert.ToBase64String(bytes)})
        {
            launcher.ArgumentList.Add(argument);
        }
        // The returned process is disposed at once; neither caller waits for the worker.
        using var started = Process.Start(launcher) ?? throw new IOException("Unable to start data updater.");
    }

    private static void Restart(string target)
    {
        // The target path is handed to explorer.exe instead of being started directly. No process
        // object is kept, so RunAsync's rollback finds the new instance by start time and module
        // path.
        Process.Start(
            new ProcessStartInfo(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "explorer.exe"))
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { target }
            });
    }

}
