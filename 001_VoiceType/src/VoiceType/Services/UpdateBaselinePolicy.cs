using System.IO;

namespace VoiceType.Services;

/// <summary>
/// An update is applied only over a published installation: one that holds VoiceType.exe and the
/// signed release record in Data/Components (shipped by its installer, rewritten by each data
/// update) at 4.1.101 or later, the release from which optional components and live models are
/// served through the signed catalog.
/// </summary>
internal static class UpdateBaselinePolicy
{
    private static readonly Version MinimumBaseline = new(4, 1, 101);

    internal static void RequireInstalledBaseline(string? installationDirectory)
    {
        string release = Path.Combine(installationDirectory ?? "", "Data", "Components", SignedUpdateCatalog.FileName);
        // The message reaches the user, so it says what to do.
        string refusal = DataPackageUpdateService.Text(
            "Эта копия VoiceType не подходит для обновления. Установите VoiceType заново из установщика.",
            "This copy of VoiceType cannot be updated. Reinstall VoiceType from the installer.");
        if (string.IsNullOrEmpty(installationDirectory)
            || !File.Exists(Path.Combine(installationDirectory, SignedPackagePaths.ApplicationKey))
            || !File.Exists(release)
            || new FileInfo(release).Length > SignedUpdateCatalog.MaximumEnvelopeSize)
        {
            throw new InvalidDataException(refusal);
        }
        // Verify accepts only "a.b.c" versions, so the signed version always parses.
        if (System.Version.Parse(SignedUpdateCatalog.Verify(File.ReadAllBytes(release)).Version) < MinimumBaseline)
        {
            throw new InvalidDataException(refusal);
        }
    }
}
