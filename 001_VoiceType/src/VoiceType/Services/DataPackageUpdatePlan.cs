namespace VoiceType.Services;

/// <summary>
/// The files one check found to install. Identity names what was checked (the signed catalog
/// version or the archive identity), so a plan is only prepared against the same release.
/// BlocksApplication is set when the release would downgrade the installed data, which holds back
/// the application update as well.
/// </summary>
public sealed record DataPackageUpdatePlan(
    string Identity,
    IReadOnlyList<DataPackageEntry> Entries,
    IReadOnlyList<string> Messages,
    bool RelocatedOnly,
    bool BlocksApplication,
    long DownloadBytes = 0)
{
    /// <summary>
    /// Bytes the entries take once installed, used for the free-space checks.
    /// </summary>
    public long InstalledBytes => Entries.Sum(entry => entry.Size);
}

/// <summary>
/// A plan whose payloads are staged in Directory as NNN.payload, numbered by position in
/// Plan.Entries.
/// </summary>
public sealed record PreparedDataUpdate(string Directory, DataPackageUpdatePlan Plan);
