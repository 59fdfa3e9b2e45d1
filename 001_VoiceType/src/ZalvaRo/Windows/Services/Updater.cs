using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;

/// <summary>latest.json published next to the release assets.</summary>
public record LatestRelease(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("notes")] string Notes);

/// <summary>Check the manifest and fetch the installer.</summary>
public sealed class Updater(VoiceTypeApi api, HttpClient http)
{
    public LatestRelease? Available { get; private set; }

    public async Task<LatestRelease?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var latest = await api.GetJsonAsync<LatestRelease>("downloads/windows/latest.json", ct);
            // Only a version strictly newer than the installed one is offered; an equal or
            // unparseable version gives null.
            Available = latest is not null && AppVersion.IsNewer(latest.Version, Installer.Version)
                ? latest : null;
        }
        // Only the expected failures: network, timeout, malformed JSON or a
        // missing file. Anything else must surface.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { Available = null; }
        // Available keeps the last result, so a failed check clears any earlier offer.
        return Available;
    }

    /// <summary>Download into the temp dir and verify the checksum first.</summary>
    public async Task<string> DownloadAsync(LatestRelease release, IProgress<double> progress, CancellationToken ct)
    {
        var directory = Path.Combine(Path.GetTempPath(), "VoiceType-update");
        Directory.CreateDirectory(directory);
        // The file name carries the version, so downloads of different versions do not overwrite
        // each other.
        var file = Path.Combine(directory, $"VoiceType-{release.Version}.exe");

        // The URL in the manifest resolves against the API base, so a relative path works there.
        using var response = await http.GetAsync(new Uri(api.BaseAddress!, release.Url),
            HttpCompletionOption.ResponseHeadersRead, ct);
        // An HTTP error throws here, before any file is written.
        response.EnsureSuccessStatusCode();

        // Without a Content-Length, total is 0 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(file))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // For example, 40 MB of 80 MB reports 0.5.
                if (total > 0) progress.Report((double)done / total);
            }
        }

        // The hash is taken from the file on disk after the write stream has closed, so it covers
        // exactly what will run.
        await using (var check = File.OpenRead(file))
        {
            var hex = Convert.ToHexString(await SHA256.HashDataAsync(check, ct));
            // The manifest hash may use either case; the comparison is case-insensitive against
            // the uppercase hex.
            if (!hex.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A file that fails verification is deleted, so it is never returned or run; the
                // hashing stream is closed first, since an open file cannot be deleted on Windows.
                await check.DisposeAsync();
                File.Delete(file);
                throw new InvalidDataException("فایل دانلودشده سالم نیست. دوباره امتحان کن.");
            }
        }
        return file;
    }
}
