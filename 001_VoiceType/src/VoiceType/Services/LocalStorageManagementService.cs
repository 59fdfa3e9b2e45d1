/*
 * Reports the on-disk state of three local components (speech models, the Silero VAD model and the
 * bundled CUDA runtime), removes the bundled CUDA copy, and moves the components into one shared
 * folder, leaving symbolic links at their old paths. The instance methods do no file changes
 * themselves: they restart the same executable elevated with a worker flag, a command and a TEMP
 * result path. In that process, RunWorker dispatches to RemoveBundledCuda or
 * RelocateLocalComponents and writes a result file whose first line is OK or ERROR, followed by
 * message lines. The caller combines that file with the exit code and then deletes it. Relocation
 * writes a marker file into the shared root, and IsManagedStorageTarget requires that marker
 * before any folder outside the logical paths is deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace VoiceType.Services;

/// <summary>
/// Выполняет только локальные файловые операции с каталогами VoiceType.
/// </summary>
public sealed class LocalStorageManagementService
{
    /// <summary>
    /// Passed as the second worker argument and matched against these same constants in RunWorker,
    /// so the caller and the elevated process stay in agreement.
    /// </summary>
    public const string RemoveBundledCudaCommand = "remove-bundled-cuda";
    public const string RelocateComponentsCommand = "relocate-components";

    /// <summary>
    /// First worker argument; IsWorkerInvocation compares it ignoring case.
    /// </summary>
    private const string WorkerArgument = "--local-storage-maintenance";
    /// <summary>
    /// Written into the shared root by RelocateLocalComponents. IsManagedStorageTarget looks for it
    /// in the parent of a component folder, so only folders sitting directly under a marked root
    /// count as managed.
    /// </summary>
    private const string StorageMarkerFileName = ".voicetype-storage";

    /// <summary>
    /// Removal is offered only when the system toolkit is the selected source, the bundled folder
    /// exists and holds data, and the selected runtime folder does not overlap the bundled one, so
    /// the runtime in use is never the one deleted. Each read walks the folder again to get the
    /// size.
    /// </summary>
    public bool CanRemoveBundledCuda =>
        AppPaths.CudaRuntime.Source == CudaRuntimeSource.InstalledToolkit
        && Directory.Exists(AppPaths.EffectiveBundledCudaDirectory)
        && BundledCudaSizeBytes > 0
        && !PathsOverlap(AppPaths.CudaRuntime.Directory, AppPaths.EffectiveBundledCudaDirectory);

    /// <summary>
    /// Recomputed on every read; 0 when the folder is missing or cannot be enumerated.
    /// </summary>
    public long BundledCudaSizeBytes => GetDirectorySize(AppPaths.EffectiveBundledCudaDirectory);

    public string BundledCudaRemovalToolTip
    {
        get
        {
            // FormatVersion puts a localized placeholder into the text when the toolkit version is
            // null.
            var removableSize = StorageSizeFormatter.Format(BundledCudaSizeBytes);
            return LocalizationService.Translate(LocalizationService.IsEnglish
                ? $"System NVIDIA CUDA Toolkit {FormatVersion(AppPaths.CudaRuntime.ToolkitVersion)} was detected and is used by VoiceType. The bundled CUDA runtime can be removed without affecting the Windows CUDA Toolkit. About {LocalizationService.Translate(removableSize)} will be recovered."
                : $"Обнаружен системный NVIDIA CUDA Toolkit {FormatVersion(AppPaths.CudaRuntime.ToolkitVersion)}, и VoiceType использует его. Встроенную копию CUDA runtime можно удалить, не затрагивая CUDA Toolkit Windows. Будет освобождено около {removableSize}.");
        }
    }

    /// <summary>
    /// Returns one entry per managed definition, in definition order; each entry resolves links and
    /// sums file sizes, so this call reads the disk.
    /// </summary>
    public LocalComponentsStorageState GetLocalComponentsStorageState()
    {
        return new LocalComponentsStorageState(GetManagedComponentDefinitions()
            .Select(CreateComponentState)
            .ToArray());
    }

    public string GetDefaultStorageDestination()
        => "D:\\NeuralModels\\VoiceType";

    /// <summary>
    /// Neither operation throws to the caller: every failure, including a declined elevation
    /// prompt, comes back as an unsuccessful result with a message.
    /// </summary>
    public Task<LocalStorageMaintenanceResult> RemoveBundledCudaAsync()
        => RunElevatedWorkerAsync(RemoveBundledCudaCommand);

    public Task<LocalStorageMaintenanceResult> RelocateComponentsAsync(string destinationDirectory)
        => RunElevatedWorkerAsync(RelocateComponentsCommand, destinationDirectory);

    /// <summary>
    /// At least three arguments are needed (flag, operation, result path); relocation needs a
    /// fourth, which RunWorker checks separately.
    /// </summary>
    public static bool IsWorkerInvocation(IReadOnlyList<string> arguments)
        => arguments.Count >= 3
           && string.Equals(arguments[0], WorkerArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exit codes: 2 when the arguments are not a worker invocation (no result file is written), 0
    /// with an OK file on success, and 1 on any exception, with an ERROR file written when
    /// possible.
    /// </summary>
    public static int RunWorker(IReadOnlyList<string> arguments)
    {
        if (!IsWorkerInvocation(arguments))
            return 2;

        var operation = arguments[1];
        var resultPath = arguments[2];

        try
        {
            // The result path is checked before anything else. If it lies outside TEMP,
            // TryWriteWorkerFailure also refuses to write there, and exit code 1 is the only
            // signal.
            ValidateResultPath(resultPath);
            // File operations are refused unless the process token is in the Administrators role,
            // even when the worker arguments are passed directly.
            if (!IsAdministrator())
                throw new UnauthorizedAccessException("Операция требует повышения прав Windows.");

            // A relocate command without a destination argument falls to the default arm and fails
            // with exit code 1.
            var message = operation switch
            {
                RemoveBundledCudaCommand => RemoveBundledCuda(),
                RelocateComponentsCommand when arguments.Count >= 4 => RelocateLocalComponents(arguments[3]),
                _ => throw new InvalidDataException("Неизвестная операция локального хранилища.")
            };

            WriteWorkerResult(resultPath, true, message);
            return 0;
        }
        catch (Exception exc)
        {
            TryWriteWorkerFailure(resultPath, exc.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds an argument list such as [--local-storage-maintenance, relocate-components,
    /// &lt;TEMP&gt;\VoiceType-Storage-&lt;guid&gt;.result, D:\NeuralModels\VoiceType] and waits for
    /// the elevated process. It then reads the result file it named, so the two processes share
    /// state only through that file and the exit code.
    /// </summary>
    private static async Task<LocalStorageMaintenanceResult> RunElevatedWorkerAsync(
        string command,
        string? value = null)
    {
        var processPath = Environment.ProcessPath;
        // When the process is the dotnet host, the worker arguments would go to the host rather
        // than to the application, so the operation is declined.
        if (string.IsNullOrWhiteSpace(processPath)
            || string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return new LocalStorageMaintenanceResult(
                false,
                "Операция доступна в установленной сборке VoiceType.");
        }

        // A fresh GUID per call keeps concurrent or stale result files from being mistaken for
        // this run's result.
        var resultPath = Path.Combine(
            Path.GetTempPath(),
            $"VoiceType-Storage-{Guid.NewGuid():N}.result");

        try
        {
            // Verb "runas" triggers the Windows elevation prompt, which requires UseShellExecute;
            // ArgumentList quotes paths that contain spaces.
            var startInfo = new ProcessStartInfo
            {
                FileName = processPath,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add(WorkerArgument);
            startInfo.ArgumentList.Add(command);
            startInfo.ArgumentList.Add(resultPath);
            // An empty or whitespace value omits the fourth argument; for relocation the worker
            // then fails in its default switch arm.
            if (!string.IsNullOrWhiteSpace(value))
                startInfo.ArgumentList.Add(value);

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Не удалось запустить административную операцию.");
            // No timeout: this waits until the elevated process exits.
            await process.WaitForExitAsync();

            if (File.Exists(resultPath))
            {
                var lines = await File.ReadAllLinesAsync(resultPath);
                // Both are required: a file that says OK but comes with a non-zero exit code is
                // still reported as failed, carrying the file's message.
                var success = lines.Length > 0
                              && lines[0] == "OK"
                              && process.ExitCode == 0;
                // The lines after the status line form the message; with a status line only, a
                // generic text is chosen from the success flag.
                var message = lines.Length > 1
                    ? string.Join(Environment.NewLine, lines.Skip(1))
                    : success ? "Операция завершена." : "Операция не выполнена.";

                return new LocalStorageMaintenanceResult(success, message);
            }

            // Reached when no file was written, for example exit code 2 from unrecognised
            // arguments or a result path refused by validation.
            return new LocalStorageMaintenanceResult(
                false,
                $"Административная операция завершилась с кодом {process.ExitCode}.");
        }
        catch (Win32Exception exc) when (exc.NativeErrorCode == 1223)
        {
            return new LocalStorageMaintenanceResult(
                false,
                "Операция отменена пользователем.");
        }
        catch (Exception exc)
        {
            return new LocalStorageMaintenanceResult(false, exc.Message);
        }
        finally
        {
            // Runs on every path, success or failure; deletion errors are ignored.
            try
            {
                if (File.Exists(resultPath))
                    File.Delete(resultPath);
            }
            catch
            {
                // Временный маркер операции не влияет на состояние VoiceType.
            }
        }
    }

    /// <summary>
    /// Removes the bundled runtime in one of three layouts: a logical folder that is a link (delete
    /// the managed target, then the link), a registered fallback location (delete it, then an empty
    /// logical folder), or a plain folder (recursive delete). It refuses unless the configured path
    /// is exactly &lt;app&gt;\runtimes\cuda.
    /// </summary>
    private static string RemoveBundledCuda()
    {
        var target = Path.GetFullPath(AppPaths.BundledCudaDirectory);
        var expected = Path.GetFullPath(Path.Combine(
            AppPaths.ApplicationDirectory,
            "runtimes",
            "cuda"));
        if (!target.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неожиданный путь встроенного CUDA runtime.");

        // The selection is recomputed in this process rather than taken from the caller, and
        // removal is refused unless the system toolkit is chosen and lies outside the bundled
        // folder.
        var selection = CudaRuntimeSelector.Select(
            AppPaths.ApplicationDirectory,
            AppPaths.EffectiveBundledCudaDirectory);
        if (selection.Source != CudaRuntimeSource.InstalledToolkit
            || PathsOverlap(selection.Directory, AppPaths.EffectiveBundledCudaDirectory))
        {
            throw new InvalidOperationException(
                "Системный совместимый NVIDIA CUDA Toolkit не выбран. Встроенный runtime сохранён.");
        }

        var location = AppPaths.BundledCudaLocation;
        // A missing runtime is reported as success, giving exit code 0.
        if (!Directory.Exists(location.EffectiveDirectory))
            return "Встроенная копия CUDA runtime уже отсутствует.";

        // Measured before deletion so the message can state the recovered size.
        var size = GetDirectorySize(location.EffectiveDirectory);

        var directory = new DirectoryInfo(target);
        var linkTarget = directory.LinkTarget;
        if (!string.IsNullOrWhiteSpace(linkTarget))
        {
            // ResolveLinkTarget(true) follows a chain of links to the final target; when it yields
            // null, the raw target text is resolved against the link's parent.
            var resolvedTarget = directory.ResolveLinkTarget(true)?.FullName
                                 ?? ResolveLinkPath(directory, linkTarget);
            if (!IsManagedStorageTarget(resolvedTarget))
                throw new InvalidDataException("Перенесённый CUDA runtime не относится к хранилищу VoiceType и не будет удалён автоматически.");

            // The target contents go first, then the link itself non-recursively, and the
            // relocation record is removed last, so the resolver no longer points at the deleted
            // folder.
            Directory.Delete(resolvedTarget, true);
            Directory.Delete(target, false);
            RelocatedStorageResolver.Unregister(AppPaths.CommonDataDirectory, "cuda-runtime");
        }
        else if (location.UsesFallbackLocation)
        {
            if (!IsManagedStorageTarget(location.EffectiveDirectory))
                throw new InvalidDataException("Перенесённый CUDA runtime не относится к хранилищу VoiceType и не будет удалён автоматически.");

            Directory.Delete(location.EffectiveDirectory, true);
            // The logical folder is removed only when it is empty, so files placed there directly
            // are kept.
            if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any())
                Directory.Delete(target, false);
            RelocatedStorageResolver.Unregister(AppPaths.CommonDataDirectory, "cuda-runtime");
        }
        else
        {
            Directory.Delete(target, true);
        }

        // A logical folder that is still present turns the run into a failure (exit code 1), even
        // though some files may already be gone.
        if (Directory.Exists(target))
            throw new IOException("Каталог встроенного CUDA runtime не был удалён полностью.");

        return "Встроенная копия CUDA runtime удалена. Освобождено около "
               + StorageSizeFormatter.Format(size) + ".";
    }

    /// <summary>
    /// The root is trimmed, made absolute, stripped of trailing separators, validated, created and
    /// marked before any component moves. Each component goes to
    /// &lt;root&gt;\&lt;TargetFolderName&gt;, for example D:\NeuralModels\VoiceType\SpeechModels,
    /// and is registered right after its own move. An exception in a later component stops the
    /// loop, leaving earlier components moved and registered.
    /// </summary>
    private static string RelocateLocalComponents(string destinationRoot)
    {
        var normalizedRoot = NormalizeDirectoryPath(Path.GetFullPath(destinationRoot.Trim()));
        ValidateStorageRoot(normalizedRoot);
        Directory.CreateDirectory(normalizedRoot);
        // The marker must exist before old folders are cleaned up, because IsManagedStorageTarget
        // checks for it.
        File.WriteAllText(Path.Combine(normalizedRoot, StorageMarkerFileName),
            "VoiceType local component storage");

        var messages = new List<string>();
        foreach (var definition in GetManagedComponentDefinitions())
        {
            var destinationDirectory = Path.Combine(normalizedRoot, definition.TargetFolderName);
            messages.Add(RelocateManagedDirectory(definition, destinationDirectory));
            RelocatedStorageResolver.Register(
                AppPaths.CommonDataDirectory,
                definition.Id,
                destinationDirectory);
        }

        return "Локальные компоненты размещены в " + normalizedRoot
               + ". На прежних путях оставлены символические ссылки-каталоги.\n"
               + string.Join(Environment.NewLine, messages);
    }

    /// <summary>
    /// Returns a one-line status. There are three outcomes: a link already pointing at the
    /// destination is left alone; data already at the destination through a fallback gets its link
    /// recreated; otherwise the data is copied to staging, renamed into the destination, the
    /// logical path is replaced by a verified link, and old data is removed. Failures before
    /// verification are rolled back and rethrown.
    /// </summary>
    private static string RelocateManagedDirectory(
        StorageComponentDefinition definition,
        string destinationDirectory)
    {
        var displayName = definition.DisplayName;
        var linkDirectory = NormalizeDirectoryPath(Path.GetFullPath(definition.LogicalDirectory));
        var normalizedDestination = NormalizeDirectoryPath(Path.GetFullPath(destinationDirectory));
        var directory = new DirectoryInfo(linkDirectory);
        string? linkTarget = null;
        // The resolver's answer is the starting point; when the logical path is itself a link, the
        // link target read below replaces it.
        var currentLocation = ResolveDirectoryLocation(definition);
        var currentDirectory = currentLocation.PhysicalDirectory;
        try
        {
            linkTarget = directory.LinkTarget;
            if (!string.IsNullOrWhiteSpace(linkTarget))
            {
                currentDirectory = directory.ResolveLinkTarget(true)?.FullName
                    ?? ResolveLinkPath(directory, linkTarget);
            }
        }
        catch (Exception exc)
        {
            throw new IOException(
                "Не удалось определить текущее расположение компонента «" + displayName + "».",
                exc);
        }

        currentDirectory = NormalizeDirectoryPath(Path.GetFullPath(currentDirectory));
        // Only an existing link to the destination counts as already done; a fallback at the
        // destination is handled by the next branch.
        if (!string.IsNullOrWhiteSpace(linkTarget)
            && currentDirectory.Equals(normalizedDestination, StringComparison.OrdinalIgnoreCase))
        {
            return displayName + ": уже находится в выбранной папке.";
        }

        // The data already sits at the destination but the logical path is not a link. The logical
        // folder must be empty (it is created if absent) and is replaced by a link, and nothing is
        // copied.
        if (currentLocation.UsesFallbackLocation
            && currentDirectory.Equals(normalizedDestination, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(linkDirectory);
            if (Directory.EnumerateFileSystemEntries(linkDirectory).Any())
                throw new IOException(
                    "Нельзя восстановить ссылку «" + displayName
                    + "»: исходная папка содержит файлы.");
            Directory.Delete(linkDirectory, false);
            Directory.CreateSymbolicLink(linkDirectory, normalizedDestination);
            VerifyRelocatedDirectory(linkDirectory, normalizedDestination);
            return displayName + ": ссылка на существующее хранилище восстановлена.";
        }

        // Rejects drive roots and any destination inside, equal to, or containing the current
        // logical or physical folder.
        ValidateComponentDestination(
            linkDirectory,
            currentDirectory,
            normalizedDestination);
        // When the physical folder is the logical one, this lets an absent component be copied as
        // an empty folder, and it gives the later move to backup a source.
        Directory.CreateDirectory(linkDirectory);
        // An existing but empty destination is accepted and deleted just before staging is renamed
        // into place; a non-empty one is refused, so no data is overwritten.
        if (Directory.Exists(normalizedDestination)
            && Directory.EnumerateFileSystemEntries(normalizedDestination).Any())
        {
            throw new IOException(
                "Папка компонента «" + displayName + "» уже содержит файлы: " + normalizedDestination);
        }

        var parent = Path.GetDirectoryName(normalizedDestination);
        if (parent is null)
            throw new InvalidDataException("Не удалось определить родительскую папку назначения.");
        Directory.CreateDirectory(parent);

        // The whole source size is compared with free space on the destination drive before
        // copying begins.
        EnsureEnoughFreeSpace(currentDirectory, normalizedDestination);
        // Staging sits in the destination's parent, so moving it into place is a rename on the
        // same volume and a failed copy never touches the destination. The backup sits next to the
        // logical folder.
        var staging = Path.Combine(parent, $".VoiceType-component-staging-{Guid.NewGuid():N}");
        var backup = linkDirectory + $".relocation-backup-{Guid.NewGuid():N}";
        // These flags record which steps finished, so the catch block undoes only those steps, in
        // reverse order.
        var createdDestination = false;
        var movedOriginalAsBackup = false;
        var removedOriginalJunction = false;
        var createdReplacementLink = false;
        var relocationVerified = false;
        try
        {
            CopyDirectoryVerified(currentDirectory, staging);
            if (Directory.Exists(normalizedDestination))
                Directory.Delete(normalizedDestination, false);
            Directory.Move(staging, normalizedDestination);
            createdDestination = true;

            // For a link, only the link is removed and the old target's data stays until
            // verification passes; a real folder is renamed to a backup rather than deleted.
            if (!string.IsNullOrWhiteSpace(linkTarget))
            {
                Directory.Delete(linkDirectory, false);
                removedOriginalJunction = true;
            }
            else
            {
                Directory.Move(linkDirectory, backup);
                movedOriginalAsBackup = true;
            }

            Directory.CreateSymbolicLink(linkDirectory, normalizedDestination);
            createdReplacementLink = true;
            // From here on, failures are no longer rolled back.
            VerifyRelocatedDirectory(linkDirectory, normalizedDestination);
            relocationVerified = true;

            // Measured at the destination after the move, for the status text.
            var movedSize = GetDirectorySize(normalizedDestination);
            try
            {
                // Old data is deleted only after the link is verified. This is either the backup
                // folder, or the former link target when it does not overlap the destination and
                // carries the storage marker.
                if (movedOriginalAsBackup && Directory.Exists(backup))
                {
                    Directory.Delete(backup, true);
                    movedOriginalAsBackup = false;
                }
                else if (removedOriginalJunction
                         && !PathsOverlap(currentDirectory, normalizedDestination)
                         && Directory.Exists(currentDirectory))
                {
                    // A former target without the marker in its parent is kept and reported, so
                    // folders not created by an earlier relocation are never deleted.
                    if (!IsManagedStorageTarget(currentDirectory))
                        return displayName + ": новая ссылка создана и проверена, но прежняя папка "
                               + currentDirectory + " оставлена для безопасного ручного удаления.";

                    Directory.Delete(currentDirectory, true);
                }
            }
            catch (Exception exc)
            {
                return $"{displayName}: перенесено в {normalizedDestination}, ссылка создана и проверена. "
                       + $"Объём {StorageSizeFormatter.Format(movedSize)}. "
                       + $"Старую папку не удалось удалить автоматически: {exc.Message}";
            }

            return displayName + ": " + StorageSizeFormatter.Format(movedSize) + ".";
        }
        catch
        {
            // After verification, the exception is rethrown without rollback, leaving the new
            // layout in place.
            if (relocationVerified)
                throw;

            // The new link is removed first, then the old link or the backup folder is restored,
            // then the copied destination and any leftover staging are deleted, and the original
            // exception is rethrown.
            if (createdReplacementLink && Directory.Exists(linkDirectory))
                Directory.Delete(linkDirectory, false);
            if (removedOriginalJunction && !string.IsNullOrWhiteSpace(linkTarget))
                Directory.CreateSymbolicLink(linkDirectory, currentDirectory);
            else if (movedOriginalAsBackup && Directory.Exists(backup))
                Directory.Move(backup, linkDirectory);
            if (createdDestination && Directory.Exists(normalizedDestination))
                Directory.Delete(normalizedDestination, true);
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            throw;
        }
    }

    /// <summary>
    /// Rejects a drive root: for example, "D:\" becomes "D:" after trimming and equals its own
    /// trimmed root. Then, for each component, the destination must not overlap its logical or
    /// physical folder. The exception is a component that is already a link to
    /// &lt;destination&gt;\&lt;TargetFolderName&gt;, which allows running relocation again to the
    /// same root.
    /// </summary>
    private static void ValidateStorageRoot(string destination)
    {
        var root = Path.GetPathRoot(destination)?.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) || destination.Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Выберите отдельную папку, например D:\\NeuralModels\\VoiceType, а не корень диска.");

        foreach (var definition in GetManagedComponentDefinitions())
        {
            var current = ResolveDirectoryLocation(definition);
            var expectedCurrent = Path.GetFullPath(Path.Combine(
                destination,
                definition.TargetFolderName));
            var alreadyManaged = current.IsSymbolicLink
                                 && current.PhysicalDirectory.Equals(
                                     expectedCurrent,
                                     StringComparison.OrdinalIgnoreCase);
            if (!alreadyManaged
                && (PathsOverlap(destination, definition.LogicalDirectory)
                    || PathsOverlap(destination, current.PhysicalDirectory)))
            {
                throw new InvalidDataException(
                    "Общая папка назначения должна находиться вне текущих каталогов VoiceType.");
            }
        }
    }

    /// <summary>
    /// Runs per component after the shared-root check, against the exact physical folder found for
    /// this run.
    /// </summary>
    private static void ValidateComponentDestination(
        string logicalSourceDirectory,
        string physicalSourceDirectory,
        string destination)
    {
        var root = Path.GetPathRoot(destination)?.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) || destination.Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Нельзя использовать корень диска как папку компонента.");

        if (PathsOverlap(logicalSourceDirectory, destination)
            || PathsOverlap(physicalSourceDirectory, destination)
            || (destination.StartsWith(logicalSourceDirectory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Новая папка компонента должна находиться вне текущего хранилища.");
        }
    }

    /// <summary>
    /// Copies files only, so empty subdirectories are not recreated. Every destination path must
    /// stay under the destination folder, existing files are never overwritten, and each copy must
    /// match the source's length or the copy is aborted.
    /// </summary>
    private static void CopyDirectoryVerified(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, sourceFile);
            var destinationFile = Path.GetFullPath(Path.Combine(destinationDirectory, relative));
            if (!destinationFile.StartsWith(destinationDirectory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Обнаружен небезопасный путь локального компонента.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(sourceFile, destinationFile, false);
            var sourceLength = new FileInfo(sourceFile).Length;
            var destinationLength = new FileInfo(destinationFile).Length;
            if (sourceLength != destinationLength)
                throw new IOException("Размер скопированного файла не совпадает: " + relative);
        }
    }

    /// <summary>
    /// Confirms the logical path is now a link and that every file under the target can be reached
    /// through it with the same length; an empty target only gets the link check.
    /// </summary>
    private static void VerifyRelocatedDirectory(string linkDirectory, string targetDirectory)
    {
        var directory = new DirectoryInfo(linkDirectory);
        if (string.IsNullOrWhiteSpace(directory.LinkTarget))
            throw new IOException("На прежнем пути не удалось создать системную ссылку.");

        foreach (var sourceFile in Directory.EnumerateFiles(targetDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(targetDirectory, sourceFile);
            var localSource = new FileInfo(sourceFile);
            var localThroughLink = new FileInfo(Path.Combine(linkDirectory, relative));
            if (!localThroughLink.Exists || localThroughLink.Length != localSource.Length)
                throw new IOException("Не прошла проверка ссылки для " + relative + ".");
        }
    }

    /// <summary>
    /// Zero size skips the check entirely, which also happens when the source is missing or cannot
    /// be read, because GetDirectorySize returns 0 then.
    /// </summary>
    private static void EnsureEnoughFreeSpace(string sourceDirectory, string destinationDirectory)
    {
        var size = GetDirectorySize(sourceDirectory);
        if (size == 0)
            return;

        var root = Path.GetPathRoot(destinationDirectory);
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidDataException("Не удалось определить диск новой папки компонентов.");

        var drive = new DriveInfo(root);
        if (!drive.IsReady)
            throw new IOException("Диск " + root + " недоступен.");

        if (drive.AvailableFreeSpace < size)
            throw new IOException(
                $"На диске {root} недостаточно свободного места. "
                + $"Нужно не менее {StorageSizeFormatter.Format(size)}, "
                + $"доступно {StorageSizeFormatter.Format(drive.AvailableFreeSpace)}.");
    }

    /// <summary>
    /// The ids are matched literally in CreateComponentState and ResolveDirectoryLocation, and are
    /// used as registration keys with RelocatedStorageResolver. The last field is the subfolder
    /// name under the shared root.
    /// </summary>
    private static IReadOnlyList<StorageComponentDefinition> GetManagedComponentDefinitions()
    {
        return
        [
            new StorageComponentDefinition(
                "speech-models",
                "Модели распознавания речи",
                AppPaths.ModelsDirectory,
                "SpeechModels"),
            new StorageComponentDefinition(
                "voice-activity",
                "Модель определения речи Silero VAD",
                AppPaths.VadDirectory,
                "VoiceActivity"),
            new StorageComponentDefinition(
                "cuda-runtime",
                "Локальный NVIDIA CUDA runtime",
                AppPaths.BundledCudaDirectory,
                "CUDA")
        ];
    }

    /// <summary>
    /// The status text is chosen by id and size; for example, speech models with 0 bytes show as
    /// not installed. The VAD status depends on the model file existing rather than on size, and a
    /// component counts as relocated when it is a link or uses a fallback.
    /// </summary>
    private static LocalStorageComponentState CreateComponentState(StorageComponentDefinition definition)
    {
        var location = ResolveDirectoryLocation(definition);
        var size = GetDirectorySize(location.PhysicalDirectory);
        string status = definition.Id switch
        {
            "speech-models" when size > 0 => StorageSizeFormatter.Format(size),
            "speech-models" => "Модели не установлены",
            "voice-activity" when File.Exists(AppPaths.VadModelPath) =>
                "Silero VAD · " + StorageSizeFormatter.Format(size),
            "voice-activity" => "Модель Silero VAD не найдена",
            "cuda-runtime" when size > 0 =>
                "CUDA " + FormatVersion(AppPaths.CudaRuntime.BundledToolkitVersion)
                + " · " + StorageSizeFormatter.Format(size),
            "cuda-runtime" => AppPaths.CudaRuntime.Source == CudaRuntimeSource.InstalledToolkit
                ? "Локальная копия удалена; используется системный CUDA Toolkit"
                : "Локальный CUDA runtime не найден",
            _ => "Локальный CUDA runtime не найден"
        };

        return new LocalStorageComponentState(
            definition.Id,
            definition.DisplayName,
            definition.LogicalDirectory,
            location.PhysicalDirectory,
            location.IsSymbolicLink || location.UsesFallbackLocation,
            size > 0,
            size,
            status);
    }

    /// <summary>
    /// A link on the logical path takes precedence; otherwise the resolver decides from registered
    /// relocations. Errors while reading the link are ignored and fall through to the resolver, and
    /// unknown ids map to the logical path unchanged.
    /// </summary>
    private static ResolvedDirectoryLocation ResolveDirectoryLocation(StorageComponentDefinition definition)
    {
        var normalizedPath = NormalizeDirectoryPath(Path.GetFullPath(definition.LogicalDirectory));
        var directory = new DirectoryInfo(normalizedPath);
        try
        {
            var linkTarget = directory.LinkTarget;
            if (!string.IsNullOrWhiteSpace(linkTarget))
            {
                var resolved = directory.ResolveLinkTarget(true)?.FullName
                    ?? ResolveLinkPath(directory, linkTarget);
                return new ResolvedDirectoryLocation(Path.GetFullPath(resolved), true, false);
            }
        }
        catch
        {
            // Если не удалась проверка junction, размер показывается для разрешённого пути ниже.
        }

        var resolution = definition.Id switch
        {
            "speech-models" => RelocatedStorageResolver.ResolveSpeechModels(
                normalizedPath,
                AppPaths.CommonDataDirectory,
                null,
                true),
            "voice-activity" => RelocatedStorageResolver.ResolveVoiceActivity(
                normalizedPath,
                AppPaths.CommonDataDirectory,
                true),
            "cuda-runtime" => RelocatedStorageResolver.ResolveCudaRuntime(
                normalizedPath,
                AppPaths.CommonDataDirectory,
                true),
            _ => new StorageDirectoryResolution(normalizedPath, normalizedPath, false, false, null)
        };

        return new ResolvedDirectoryLocation(
            resolution.EffectiveDirectory,
            resolution.IsSymbolicLink,
            resolution.UsesFallbackLocation);
    }

    /// <summary>
    /// Example: D:\NeuralModels\VoiceType\CUDA is managed when
    /// D:\NeuralModels\VoiceType\.voicetype-storage exists. Any error yields false, which blocks
    /// deletion.
    /// </summary>
    private static bool IsManagedStorageTarget(string physicalDirectory)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(physicalDirectory));
            return !string.IsNullOrWhiteSpace(directory)
                   && File.Exists(Path.Combine(directory, StorageMarkerFileName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sums the lengths of all files recursively. Any error during enumeration returns 0 rather
    /// than a partial sum.
    /// </summary>
    private static long GetDirectorySize(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory
                    .EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                    .Sum(path => new FileInfo(path).Length)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// True when the paths are equal or one is an ancestor of the other, ignoring case. The
    /// appended separator keeps C:\Data and C:\Data2 from counting as overlapping.
    /// </summary>
    private static bool PathsOverlap(string firstPath, string secondPath)
    {
        var first = NormalizeDirectoryPath(Path.GetFullPath(firstPath));
        var second = NormalizeDirectoryPath(Path.GetFullPath(secondPath));
        return first.Equals(second, StringComparison.OrdinalIgnoreCase)
               || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDirectoryPath(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// A relative link target is resolved against the link's parent folder; with no parent, it is
    /// resolved against the current directory.
    /// </summary>
    private static string ResolveLinkPath(DirectoryInfo link, string linkTarget)
    {
        return Path.GetFullPath(Path.IsPathRooted(linkTarget)
            ? linkTarget
            : Path.Combine(link.Parent?.FullName ?? string.Empty, linkTarget));
    }

    /// <summary>
    /// The file must lie strictly inside TEMP: the TEMP folder itself, or a sibling whose name
    /// merely starts with the same text, fails because a separator is appended.
    /// </summary>
    private static void ValidateResultPath(string resultPath)
    {
        var fullPath = Path.GetFullPath(resultPath);
        var tempPath = Path.GetFullPath(Path.GetTempPath()).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!fullPath.StartsWith(tempPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Диагностический файл должен находиться в TEMP.");
    }

    /// <summary>
    /// This is the format that RunElevatedWorkerAsync parses: a status line, then the message
    /// lines.
    /// </summary>
    private static void WriteWorkerResult(string resultPath, bool success, string message)
    {
        File.WriteAllText(resultPath, (success ? "OK" : "ERROR") + Environment.NewLine + message);
    }

    /// <summary>
    /// Validation is repeated here because the failure being reported may be the validation itself.
    /// </summary>
    private static void TryWriteWorkerFailure(string resultPath, string message)
    {
        try
        {
            ValidateResultPath(resultPath);
            WriteWorkerResult(resultPath, false, message);
        }
        catch
        {
            // Код выхода даёт дополнительный сигнал даже без файла результата.
        }
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static string FormatVersion(Version? version)
        => version?.ToString()
           ?? LocalizationService.Translate(LocalizationService.IsEnglish ? "(version unknown)" : "(версия не определена)");

    private sealed record StorageComponentDefinition(
        string Id,
        string DisplayName,
        string LogicalDirectory,
        string TargetFolderName);

    /// <summary>
    /// PhysicalDirectory is where the data actually lives. IsSymbolicLink is set when the logical
    /// path is a link, and UsesFallbackLocation when the resolver points elsewhere without a link.
    /// </summary>
    private sealed record ResolvedDirectoryLocation(
        string PhysicalDirectory,
        bool IsSymbolicLink,
        bool UsesFallbackLocation);
}
