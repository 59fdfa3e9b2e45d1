/*
 * Hands a downloaded VoiceType executable to an elevated, hidden Windows PowerShell script. That
 * script waits for the running process to exit, swaps the EXE while keeping a backup, runs the new
 * build's installation check and dictionary migration, and restarts it. TryStart validates the
 * source, target and package paths and the versions before building the script. After that the
 * script talks back to the application only through files in the updates directory. The restarted
 * process must call AcknowledgeStartup to write the ack file the script waits for, and a later
 * startup calls ConsumeCompletion once to read the OK or ERROR result; BeginCleanupStaleFiles
 * removes leftover downloads and committed data stages in the background.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace VoiceType.Services;

public static class ApplicationUpdateApplyService
{
    /// <summary>
    /// Written only by the elevated script: the first line is OK or ERROR, followed by a message.
    /// ConsumeCompletion reads and deletes it.
    /// </summary>
    private const string ResultFileName = "last-application-update.result";
    /// <summary>
    /// The running file must have exactly this name before it may be replaced.
    /// </summary>
    private const string ApplicationFileName = "VoiceType.exe";

    /// <summary>
    /// Started is true once the elevated script has been launched, not once the update is
    /// installed. Failures inside the try become Started false with a message rather than an
    /// exception.
    /// </summary>
    public static ApplicationUpdateApplyResult TryStart(
        ApplicationUpdateInfo update,
        ApplicationUpdateDownloadResult download)
    {
        // A failed or incomplete download passes through with its own message, so no file checks
        // run.
        if (!download.Success ||
            string.IsNullOrWhiteSpace(download.ExecutablePath) ||
            string.IsNullOrWhiteSpace(download.PackagePath))
        {
            return new ApplicationUpdateApplyResult(false, download.Message);
        }

        try
        {
            var processPath = Environment.ProcessPath;
            // Without a process path, or when running under the dotnet host, there is no VoiceType
            // EXE to replace.
            if (string.IsNullOrWhiteSpace(processPath) ||
                string.Equals(
                    Path.GetFileNameWithoutExtension(processPath),
                    "dotnet",
                    StringComparison.OrdinalIgnoreCase))
            {
                return new ApplicationUpdateApplyResult(
                    false,
                    "Автоматическая замена EXE доступна только в установленной сборке VoiceType.");
            }

            var source = ValidateUpdateSource(download.ExecutablePath, update.Version);
            var target = ValidateTargetPath(processPath);
            // Throws into the catch below if the install directory fails the baseline policy. This
            // happens before the updates directory is created or an old result is deleted.
            UpdateBaselinePolicy.RequireInstalledBaseline(Path.GetDirectoryName(target));
            var package = ValidatePackagePath(download.PackagePath);
            // An update is refused only when major and minor match and its build is not newer.
            // With 1.4.7 installed, 1.4.7 or 1.4.2 stops here, while 1.4.8 and 1.5.0 continue. An
            // unreadable installed version skips the check.
            var installedVersion = ParseVersion(
                FileVersionInfo.GetVersionInfo(target).FileVersion);
            if (installedVersion is not null &&
                update.Version.Major == installedVersion.Major &&
                update.Version.Minor == installedVersion.Minor &&
                update.Version.Build <= installedVersion.Build)
            {
                return new ApplicationUpdateApplyResult(
                    false,
                    $"VoiceType {installedVersion.Major}.{installedVersion.Minor}.{installedVersion.Build} уже установлена.");
            }
            Directory.CreateDirectory(AppPaths.UpdatesDirectory);
            var resultPath = Path.Combine(AppPaths.UpdatesDirectory, ResultFileName);
            // A result left by an earlier run is removed so ConsumeCompletion cannot report it for
            // this update.
            TryDeleteFile(resultPath);

            // Uses the full system-folder path rather than a PATH lookup to reach the system copy
            // of Windows PowerShell.
            var powerShell = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
            if (!File.Exists(powerShell))
            {
                throw new FileNotFoundException(
                    "Не найден системный Windows PowerShell для применения обновления.",
                    powerShell);
            }

            // The PID together with the process start time lets the script tell this process apart
            // from a later one that reuses the same PID.
            var script = BuildElevatedUpdateScript(
                source,
                target,
                package,
                resultPath,
                update.VersionText,
                Environment.ProcessId,
                Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks);
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            // UseShellExecute with the runas verb raises the UAC elevation prompt. Each
            // ArgumentList entry is passed as one argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = powerShell,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppPaths.UpdatesDirectory,
                ArgumentList =
                {
                    "-NoProfile",
                    "-NonInteractive",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-EncodedCommand",
                    encodedScript
                }
            };

            // Process.Start can return null without starting a process; that is treated as a
            // launch failure.
            if (Process.Start(startInfo) is null)
            {
                throw new InvalidOperationException("Не удалось запустить модуль обновления.");
            }

            // Success here means the script is now waiting. It only proceeds once this PID exits
            // or is force-stopped after 10 seconds.
            return new ApplicationUpdateApplyResult(
                true,
                "VoiceType " + update.VersionText + " будет установлена после закрытия текущего процесса.");
        }
        catch (System.ComponentModel.Win32Exception exception)
            when (exception.NativeErrorCode == 1223)
        {
            // Error 1223 is the Win32 cancellation code the shell reports when the user declines
            // the elevation prompt.
            return new ApplicationUpdateApplyResult(
                false,
                "Обновление отменено пользователем.");
        }
        catch (Exception exception)
        {
            return new ApplicationUpdateApplyResult(
                false,
                "Не удалось запустить обновление VoiceType: " + exception.Message);
        }
    }

    /// <summary>
    /// Called by a freshly started process to finish the script's handshake. If pending-startup.txt
    /// names this executable and this exact version, this process's PID is written into the ack
    /// file. The script polls for that file for up to 30 seconds before rolling back. A missing
    /// file or any mismatch writes nothing.
    /// </summary>
    public static void AcknowledgeStartup(IReadOnlyList<string> arguments)
    {
        _ = arguments;
        var pending = Path.Combine(
            AppPaths.UpdatesDirectory,
            "pending-startup.txt");
        if (!File.Exists(pending))
        {
            return;
        }

        try
        {
            // Malformed JSON or a missing property throws into the catch and is logged to the
            // recognition error log instead of propagating.
            using var json = JsonDocument.Parse(File.ReadAllText(pending));
            var root = json.RootElement;
            if (!string.Equals(
                    root.GetProperty("Executable").GetString(),
                    Environment.ProcessPath,
                    StringComparison.OrdinalIgnoreCase) ||
                root.GetProperty("Version").GetString() != AppVersion.Current)
            {
                return;
            }

            // The ack path comes from a file, so it is accepted only inside the updates directory,
            // with a startup- prefix and a .ack extension, matching the name the script generates.
            // Anything else is ignored.
            var ackPath = Path.GetFullPath(root.GetProperty("Ack").GetString()!);
            var expectedDirectory = Path.GetFullPath(AppPaths.UpdatesDirectory);
            if (!ackPath.StartsWith(
                    expectedDirectory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(ackPath).StartsWith("startup-", StringComparison.Ordinal) ||
                Path.GetExtension(ackPath) != ".ack")
            {
                return;
            }

            // The script reads this text back with an [int] cast as the new process id.
            File.WriteAllText(ackPath, Environment.ProcessId.ToString());
        }
        catch (Exception exception)
        {
            AppLogger.WriteRecognitionError(exception);
        }
    }

    /// <summary>
    /// Reports the result once: the file is deleted right after reading, so a second call returns
    /// null. A first line of exactly OK means success. The remaining lines form the message, or a
    /// default text is used when there are none. Read or delete errors also give null.
    /// </summary>
    public static ApplicationUpdateCompletion? ConsumeCompletion()
    {
        var resultPath = Path.Combine(AppPaths.UpdatesDirectory, ResultFileName);
        try
        {
            if (!File.Exists(resultPath))
            {
                return null;
            }

            var lines = File.ReadAllLines(resultPath);
            File.Delete(resultPath);
            if (lines.Length == 0)
            {
                return null;
            }

            return new ApplicationUpdateCompletion(
                string.Equals(lines[0], "OK", StringComparison.Ordinal),
                lines.Length > 1 ? string.Join(Environment.NewLine, lines.Skip(1)) : "Обновление VoiceType завершено.");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fire-and-forget cleanup of up to 12 passes, 250 ms apart. It stops early once a pass leaves
    /// nothing pending or the updates directory is gone.
    /// </summary>
    public static void BeginCleanupStaleFiles()
    {
        _ = Task.Run(static async () =>
        {
            for (var attempt = 0; attempt < 12; attempt++)
            {
                var remain = false;
                try
                {
                    if (!Directory.Exists(AppPaths.UpdatesDirectory))
                    {
                        break;
                    }

                    foreach (var stage in Directory.EnumerateDirectories(
                                 AppPaths.UpdatesDirectory,
                                 "data-stage-*"))
                    {
                        // A stage without committed.json is never deleted here. If a live worker
                        // still owns it, another pass is scheduled; otherwise it is just skipped.
                        if (!File.Exists(Path.Combine(stage, "committed.json")))
                        {
                            if (DataUpdateWorker.HasLiveOwner(stage))
                            {
                                remain = true;
                            }
                            continue;
                        }

                        try
                        {
                            // Only committed stages are removed. A deletion error triggers another
                            // pass.
                            DataPackageUpdateService.DeleteStage(
                                stage,
                                AppPaths.UpdatesDirectory);
                        }
                        catch
                        {
                            remain = true;
                        }
                    }

                    // Downloaded update executables match this pattern, and one that cannot be
                    // deleted yet causes a retry.
                    foreach (var candidate in Directory.EnumerateFiles(
                                 AppPaths.UpdatesDirectory,
                                 "VoiceType-*.exe"))
                    {
                        try
                        {
                            File.Delete(candidate);
                        }
                        catch
                        {
                            remain = true;
                        }
                    }
                    // The downloaded package is deleted best-effort and never requests a retry.
                    TryDeleteFile(Path.Combine(AppPaths.UpdatesDirectory, "VoiceType-App.7z.001"));
                }
                catch
                {
                    remain = true;
                }

                if (!remain)
                {
                    break;
                }
                await Task.Delay(250);
            }
        });
    }

    /// <summary>
    /// Produces the PowerShell source as one interpolated verbatim string, so PowerShell braces are
    /// doubled and a doubled quote yields one double quote. Paths are embedded as Base64 of UTF-8
    /// and decoded inside the script, so quotes or other characters in a path cannot break its
    /// single-quoted literals.
    /// </summary>
    private static string BuildElevatedUpdateScript(
        string sourcePath,
        string targetPath,
        string packagePath,
        string resultPath,
        string expectedVersion,
        int processId,
        long processStartTimeUtcTicks)
    {
        var source = EncodePath(sourcePath);
        var target = EncodePath(targetPath);
        var package = EncodePath(packagePath);
        var result = EncodePath(resultPath);
        // explorer.exe is used to start the target both after success and after a rollback. The
        // rollback branch also deletes the handshake files and the candidate, stops VoiceType
        // processes running from the target path, copies the backup over the target and writes an
        // ERROR result.
        var explorer = EncodePath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "explorer.exe"));
        // Keeps only letters, digits, '.', '-' and '+' so the version can sit inside single-quoted
        // script literals. For example, 1.4.8 stays unchanged, and the script's [Version] cast
        // still has to parse it.
        expectedVersion = new string((expectedVersion ?? string.Empty)
            .Where(character => char.IsLetterOrDigit(character) || character is '.' or '-' or '+')
            .ToArray());
        // The script waits up to 10 seconds for the verified original process, then force-stops
        // only that PID and waits again. Next it copies the source to a candidate, checks the
        // candidate's major, minor and build, and calls File.Replace so a backup exists. The
        // replaced EXE must pass --verify-installation and --migrate-dictionaries within 30
        // seconds each. Only then are the pending file and OK result written and the new build
        // relaunched, and the backup survives until the ack arrives.
        return $@"$ErrorActionPreference = 'Stop'
function Decode-VoiceTypePath([string]$Value) {{
    return [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($Value))
}}
$source = Decode-VoiceTypePath '{source}'
$target = Decode-VoiceTypePath '{target}'
$package = Decode-VoiceTypePath '{package}'
$result = Decode-VoiceTypePath '{result}'
$explorer = Decode-VoiceTypePath '{explorer}'
$candidate = $target + '.update-candidate'
$backup = $target + '.update-backup'
$ack = Join-Path ([IO.Path]::GetDirectoryName($result)) ('startup-' + [Guid]::NewGuid().ToString('N') + '.ack')
$pending = Join-Path ([IO.Path]::GetDirectoryName($result)) 'pending-startup.txt'
$healthReport = Join-Path ([IO.Path]::GetDirectoryName($result)) ('health-' + [Guid]::NewGuid().ToString('N') + '.json')
$migrationReport = $healthReport + '.migration'
$newProcessId = $null
$log = Join-Path ([IO.Path]::GetDirectoryName($result)) 'application-update.log'
function Write-UpdateLog([string]$Message) {{
    [IO.File]::AppendAllText(
        $log,
        ([DateTime]::Now.ToString('yyyy-MM-dd HH:mm:ss.fff') + ' ' + $Message + ""`r`n""),
        [Text.Encoding]::UTF8)
}}
function Get-OriginalVoiceTypeProcess {{
    $process = Get-Process -Id {processId} -ErrorAction SilentlyContinue
    if ($null -eq $process) {{
        return $null
    }}

    try {{
        $runningPath = [IO.Path]::GetFullPath($process.Path)
        $runningStartTicks = $process.StartTime.ToUniversalTime().Ticks
        if (-not $runningPath.Equals(
                [IO.Path]::GetFullPath($target),
                [StringComparison]::OrdinalIgnoreCase) -or
            $runningStartTicks -ne {processStartTimeUtcTicks}) {{
            return $null
        }}
    }}
    catch {{
        throw 'Не удалось безопасно проверить завершаемый процесс VoiceType.'
    }}

    return $process
}}
try {{
    Write-UpdateLog 'Запущено применение обновления; ожидается завершение VoiceType PID {processId}.'
    $voiceTypeProcess = Get-OriginalVoiceTypeProcess
    if ($null -ne $voiceTypeProcess -and -not $voiceTypeProcess.WaitForExit(10000)) {{
        Write-UpdateLog 'Штатное завершение заняло более 10 секунд; завершается только проверенный исходный процесс VoiceType.'
        Stop-Process -Id {processId} -Force -ErrorAction Stop
        if (-not $voiceTypeProcess.WaitForExit(10000)) {{
            throw 'VoiceType не удалось завершить для установки обновления.'
        }}
    }}
    if ($null -ne (Get-OriginalVoiceTypeProcess)) {{
        throw 'VoiceType продолжает работать после команды завершения.'
    }}
    Write-UpdateLog 'Исходный процесс завершён; начинается замена EXE.'
    Remove-Item -LiteralPath $candidate -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue
    [IO.File]::Copy($source, $candidate, $false)
    $candidateVersion = [Version](Get-Item -LiteralPath $candidate).VersionInfo.FileVersion
    $expectedVersion = [Version]'{expectedVersion}'
    if (($candidateVersion.Major -ne $expectedVersion.Major) -or
        ($candidateVersion.Minor -ne $expectedVersion.Minor) -or
        ($candidateVersion.Build -ne $expectedVersion.Build)) {{
        throw 'Версия подготовленного VoiceType.exe не совпадает с ожидаемой.'
    }}
    if (-not [IO.File]::Exists($target)) {{
        throw 'Установленный VoiceType.exe не найден.'
    }}
    [IO.File]::Replace($candidate, $target, $backup, $true)
    $installedVersion = [Version](Get-Item -LiteralPath $target).VersionInfo.FileVersion
    if (($installedVersion.Major -ne $expectedVersion.Major) -or
        ($installedVersion.Minor -ne $expectedVersion.Minor) -or
        ($installedVersion.Build -ne $expectedVersion.Build)) {{
        throw 'После замены не удалось подтвердить версию VoiceType.exe.'
    }}
    $installDirectory = [IO.Path]::GetDirectoryName($target)
    $checkArgs = '--verify-installation ""' + $installDirectory + '"" ""' + $healthReport + '""'
    $check = Start-Process -FilePath $target -ArgumentList $checkArgs -WindowStyle Hidden -PassThru
    if (-not $check.WaitForExit(30000)) {{
        $check.Kill()
        throw 'Проверка обновлённой программы не завершилась за 30 секунд.'
    }}
    if ($check.ExitCode -ne 0 -or -not (Test-Path -LiteralPath $healthReport)) {{
        throw 'Новая версия не прошла проверку запуска и совместимости с компонентами.'
    }}
    $health = Get-Content -LiteralPath $healthReport -Raw | ConvertFrom-Json
    if (-not $health.Success) {{ throw $health.Message }}
    $migrationArgs = '--migrate-dictionaries ""' + $installDirectory + '"" ""' + $migrationReport + '""'
    $migration = Start-Process -FilePath $target -ArgumentList $migrationArgs -WindowStyle Hidden -PassThru
    if (-not $migration.WaitForExit(30000)) {{
        $migration.Kill()
        throw 'Подготовка общего хранилища словарей не завершилась.'
    }}
    if ($migration.ExitCode -ne 0) {{ throw 'Не удалось подготовить общее хранилище словарей.' }}
    # The existing EXE remains recoverable until the main window acknowledges startup.
    [IO.File]::WriteAllText($pending, (@{{ Ack = $ack; Executable = $target; Version = '{expectedVersion}' }} | ConvertTo-Json -Compress))
    [IO.File]::WriteAllText($result, ""OK`r`nVoiceType обновлена до версии {expectedVersion}."")
    Start-Process -FilePath $explorer -ArgumentList ('""' + $target + '""') -WindowStyle Hidden
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while (-not (Test-Path -LiteralPath $ack) -and [DateTime]::UtcNow -lt $deadline) {{ Start-Sleep -Milliseconds 100 }}
    if (-not (Test-Path -LiteralPath $ack)) {{ throw 'Новая версия не подтвердила запуск. Восстановлена предыдущая версия.' }}
    $newProcessId = [int](Get-Content -LiteralPath $ack -Raw)
    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $source -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $package -Force -ErrorAction SilentlyContinue
    Write-UpdateLog 'VoiceType.exe успешно заменён версией {expectedVersion}.'
    Remove-Item -LiteralPath $ack, $pending, $healthReport, $migrationReport -Force -ErrorAction SilentlyContinue
    exit 0
}}
catch {{
    Write-UpdateLog ('Ошибка применения обновления: ' + $_.Exception.Message)
    Remove-Item -LiteralPath $pending, $ack, $healthReport, $migrationReport -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $candidate -Force -ErrorAction SilentlyContinue
    if (Test-Path -LiteralPath $backup -PathType Leaf) {{
        Get-Process -Name VoiceType -ErrorAction SilentlyContinue | Where-Object {{ $_.Path -eq $target }} | Stop-Process -Force -ErrorAction SilentlyContinue
        [IO.File]::Copy($backup, $target, $true)
        Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue
    }}
    [IO.File]::WriteAllText($result, ""ERROR`r`nОбновить VoiceType.exe не удалось: "" + $_.Exception.Message)
    if (Test-Path -LiteralPath $target -PathType Leaf) {{
        Start-Process -FilePath $explorer -ArgumentList ('""' + $target + '""') -WindowStyle Hidden
    }}
    exit 1
}}";
    }

    /// <summary>
    /// Matches Decode-VoiceTypePath in the script. The Base64 alphabet has no single quote, so the
    /// value cannot end the single-quoted literal early.
    /// </summary>
    private static string EncodePath(string path)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
    }

    private static string ValidateUpdateSource(string path, Version expectedVersion)
    {
        var fullPath = Path.GetFullPath(path);
        var updatesDirectory = Path.GetFullPath(AppPaths.UpdatesDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!fullPath.StartsWith(updatesDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !ExecutableMatchesExpectedVersion(fullPath, expectedVersion))
        {
            throw new InvalidDataException("Некорректный файл обновления VoiceType.");
        }

        return fullPath;
    }

    /// <summary>
    /// Throws when the running file is not named VoiceType.exe (case-insensitive) or no longer
    /// exists.
    /// </summary>
    private static string ValidateTargetPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetFileName(fullPath), ApplicationFileName, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath))
        {
            throw new InvalidDataException("Запущенный файл не является VoiceType.exe: " + fullPath);
        }

        return fullPath;
    }

    /// <summary>
    /// The package is accepted only at its one fixed download location in the updates directory;
    /// any other path throws.
    /// </summary>
    private static string ValidatePackagePath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var expected = Path.GetFullPath(
            Path.Combine(AppPaths.UpdatesDirectory, "VoiceType-App.7z.001"));
        if (!fullPath.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Некорректный путь пакета обновления.");
        }
        return fullPath;
    }

    private static bool ExecutableMatchesExpectedVersion(string path, Version expectedVersion)
    {
        try
        {
            var versionText = FileVersionInfo.GetVersionInfo(path).FileVersion;
            var actualVersion = versionText is null ? null : ParseVersion(versionText);
            return actualVersion is not null &&
                   actualVersion.Major == expectedVersion.Major &&
                   actualVersion.Minor == expectedVersion.Minor &&
                   actualVersion.Build == expectedVersion.Build;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null rather than throwing for null or unparsable text. This lets callers treat an
    /// unknown version as a non-match or skip a check.
    /// </summary>
    private static Version? ParseVersion(string? value)
    {
        return Version.TryParse(value, out var version) ? version : null;
    }

    /// <summary>
    /// Best-effort delete for files whose leftover copy does no harm; all errors are swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Started is true only when the elevated script process was launched; Message explains the
/// outcome.
/// </summary>
public sealed record ApplicationUpdateApplyResult(bool Started, string Message);

/// <summary>
/// Built from the script's result file, with Success taken from a first line of exactly OK.
/// </summary>
public sealed record ApplicationUpdateCompletion(bool Success, string Message);
