namespace VoiceType.Services;

/// <summary>
/// One file to fetch: its address, exact size and SHA-256 digest (64 hex characters, compared
/// without regard to case).
/// </summary>
public sealed record ComponentDownloadSource(Uri Uri, long Bytes, string Sha256);

/// <summary>
/// A GPU runtime archive and the signed-catalog prefix its files install under, such as
/// "runtimes/cuda/". A null Files list takes every signed file under Destination; otherwise
/// exactly the named files are taken.
/// </summary>
internal sealed record GpuDownloadPackage(ComponentDownloadSource Source, string Destination, string[]? Files)
{
    /// <summary>
    /// The archive's own file name, stable between runs so an interrupted download resumes.
    /// </summary>
    internal string CacheName => Path.GetFileName(Source.Uri.AbsolutePath);
}
