using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SharpCompress.Archives.SevenZip;

namespace VoiceType.Services;

/// <summary>
/// The settings window's update check: reads the signed release, tells whether a newer
/// VoiceType.exe is published, plans the VoiceType Data components and downloads the application
/// package when the user accepts it.
/// </summary>
internal sealed class ComponentUpdateService
{
    /// <summary>
    /// The application package is published beside the Data package.
    /// </summary>
    internal static readonly Uri ApplicationPackageUri = new(DataPackageUpdateService.PackageUri, "VoiceType-App.7z.001");
    private readonly AppSettingsService settings;

    public ComponentUpdateService(AppSettingsService settings)
    {
        this.settings = settings;
    }

    internal async Task<ComponentUpdateResult> CheckAndUpdateAsync(IProgress<string> progress, CancellationToken token)
    {
        VerifiedUpdateRelease release = await MachineUpdateClient.ReadPublishedReleaseAsync(ResumableComponentDownload.Client, token);
        SignedUpdateCatalog catalog = release.Catalog;
        var messages = new List<string>();
        // Verify accepts only "a.b.c" versions, so the catalog version always parses.
        Version published = Version.Parse(catalog.Version);
        bool newer = Version.TryParse(AppVersion.Current, out Version? installed) && published > installed;
        ApplicationUpdateInfo? application = null;
        if (newer)
        {
            SignedUpdateFile executable = catalog.Files.Single(file => file.Key == SignedPackagePaths.ApplicationKey);
            application = new ApplicationUpdateInfo(published, catalog.Version, executable.Size, executable.Sha256);
        }

        DataPackageUpdatePlan? data = null;
        if (catalog.ComponentSources is not null)
        {
            data = await DataPackages(release).CheckAsync(application is not null, progress, token);
            messages.AddRange(data.Messages);
            // A release that would downgrade the installed data holds the application back too.
            if (data.BlocksApplication)
            {
                application = null;
            }
            else if (data.Entries.Count == 0)
            {
                messages.Add(DataPackageUpdateService.Text("VoiceType Data актуальны.", "VoiceType Data is up to date."));
            }
        }
        messages.Add(!newer
            ? DataPackageUpdateService.Text($"Установлена актуальная версия VoiceType {AppVersion.Current}.", $"VoiceType {AppVersion.Current} is up to date.")
            : DataPackageUpdateService.Text($"Доступна VoiceType {catalog.Version}.", $"VoiceType {catalog.Version} is available."));

        // Only a completed check is recorded; a failed or cancelled one has thrown before this.
        settings.Save(settings.Current with { LastComponentsCheckUtc = DateTimeOffset.UtcNow });
        return new ComponentUpdateResult(messages, data, release, application);
    }

    internal CatalogComponentUpdateService DataPackages(VerifiedUpdateRelease release) => new(
        ResumableComponentDownload.Client,
        release.Catalog,
        DataPackagePaths.Current,
        AppPaths.UpdatesDirectory,
        MachineUpdateLocations.IsMachineInstallation);

    /// <summary>
    /// Downloads VoiceType-App.7z.001 and takes VoiceType.exe out of it as VoiceType-version.exe,
    /// checked against the signed size and SHA-256. With activate false the package is not handed
    /// on for the application update script (the data update worker takes only the executable) and
    /// is deleted at once.
    /// </summary>
    internal async Task<ApplicationUpdateDownloadResult> DownloadApplicationUpdateAsync(
        ApplicationUpdateInfo update, IProgress<string> progress, CancellationToken token, bool activate = true)
    {
        string package = Path.Combine(AppPaths.UpdatesDirectory, "VoiceType-App.7z.001");
        string executable = Path.Combine(AppPaths.UpdatesDirectory, "VoiceType-" + update.VersionText + ".exe");
        try
        {
            Directory.CreateDirectory(AppPaths.UpdatesDirectory);
            progress.Report(DataPackageUpdateService.Text($"Скачиваем VoiceType {update.VersionText}…", $"Downloading VoiceType {update.VersionText}…"));
            using (HttpResponseMessage response = await ResumableComponentDownload.Client.GetAsync(ApplicationPackageUri, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(token);
                await using FileStream output = File.Create(package);
                await source.CopyToAsync(output, token);
            }

            using (var archive = SevenZipArchive.OpenArchive(package))
            {
                var entry = archive.Entries.Single(item => !item.IsDirectory
                    && DataPackagePaths.Normalize(item.Key ?? "") == SignedPackagePaths.ApplicationKey);
                using Stream source = entry.OpenEntryStream();
                using FileStream output = File.Create(executable);
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Copy throws when the entry is longer or shorter than the signed size.
                DataFileCrc.Copy(source, output, update.ExecutableSize, token, digest);
                if (!new SignedUpdateFile(SignedPackagePaths.ApplicationKey, update.ExecutableSize, update.ExecutableSha256)
                        .MatchesDigest(digest.GetHashAndReset()))
                {
                    throw new InvalidDataException("VoiceType.exe does not match the signed release.");
                }
            }

            if (!activate)
            {
                File.Delete(package);
            }
            return new ApplicationUpdateDownloadResult(true, executable, activate ? package : null,
                DataPackageUpdateService.Text($"VoiceType {update.VersionText} скачана.", $"VoiceType {update.VersionText} downloaded."));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            AppLogger.WriteRecognitionError(exception);
            try { File.Delete(executable); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            return new ApplicationUpdateDownloadResult(false, null, null, DataPackageUpdateService.Text(
                "Не удалось скачать обновление VoiceType: " + exception.Message,
                "Could not download the VoiceType update: " + exception.Message));
        }
    }
}

internal sealed record ComponentUpdateResult(
    IReadOnlyList<string> Messages,
    DataPackageUpdatePlan? DataUpdate,
    VerifiedUpdateRelease? SignedRelease,
    ApplicationUpdateInfo? ApplicationUpdate);

/// <summary>
/// A newer published VoiceType.exe: VersionText is the catalog's "a.b.c", and the size and SHA-256
/// are the signed ones the downloaded executable must match.
/// </summary>
public sealed record ApplicationUpdateInfo(Version Version, string VersionText, long ExecutableSize, string ExecutableSha256);
