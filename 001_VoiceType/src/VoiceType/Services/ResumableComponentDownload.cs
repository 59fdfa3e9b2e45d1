/*
 * Downloads a component file to a path, resuming from any partial file already there, then checks
 * its length and SHA-256 digest. ReceiveAsync picks the resume offset and calls TransferAsync only
 * when bytes are missing; TransferAsync sends a ranged GET, checks the reply against that offset
 * and appends the body while reporting progress. A file failing the digest is deleted, so the next
 * call starts from zero.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace VoiceType.Services;

internal static class ResumableComponentDownload
{
    internal static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static async Task ReceiveAsync(ComponentDownloadSource file, string path, IProgress<ModelDownloadProgress>? progress, CancellationToken token,
        HttpClient? client = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var partial = new FileInfo(path);
        // A file longer than expected cannot be a prefix, so it restarts: with 1000 expected
        // bytes, 400 on disk resumes at 400, while 1200 restarts at 0.
        var offset = partial.Exists && partial.Length <= file.Bytes ? partial.Length : 0;
        if (offset != file.Bytes) await TransferAsync(client ?? Client, file, path, offset, progress, token);
        await using var final = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (final.Length != file.Bytes) throw new IOException(LocalizationService.Get("ComponentDownloadIncomplete"));
        if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(final, token))
            .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Disposing first closes the file so the delete can succeed.
            await final.DisposeAsync(); File.Delete(path); throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIntegrity"));
        }
    }

    private static async Task TransferAsync(HttpClient client, ComponentDownloadSource file, string path, long offset,
        IProgress<ModelDownloadProgress>? progress, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, file.Uri);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // On a rejected range the partial file is dropped and the download reruns from 0 without a
        // Range header, so this recursion goes only one level deep.
        if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(path);
            await TransferAsync(client, file, path, 0, progress, token);
            return;
        }
        response.EnsureSuccessStatusCode();
        var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        var range = response.Content.Headers.ContentRange;
        // For 1000 bytes resumed at 400, the Content-Range must read 400-999/1000.
        if (resumed && (range is null || range.From != offset || range.To != file.Bytes - 1 || range.Length != file.Bytes)) throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIncomplete"));
        // Any other success status sends the whole file, so writing restarts at 0 and
        // FileMode.Create truncates the old bytes.
        if (!resumed) offset = 0;
        var expected = response.Content.Headers.ContentLength;
        if (expected is not null && expected.Value != file.Bytes - offset)
            throw new InvalidDataException(LocalizationService.Get("ComponentDownloadIncomplete"));
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var output = new FileStream(path, resumed ? FileMode.OpenOrCreate : FileMode.Create,
            FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
        // OpenOrCreate keeps the existing bytes, and this check catches a file whose length
        // changed after ReceiveAsync measured it.
        if (resumed && output.Length != offset) throw new IOException(LocalizationService.Get("ComponentDownloadIncomplete"));
        output.Position = offset;
        var buffer = new byte[128 * 1024];
        using var activity = CancellationTokenSource.CreateLinkedTokenSource(token);
        progress?.Report(new(offset, file.Bytes));
        while (offset < file.Bytes)
        {
            // Each read gets a 30-second idle limit, and the when filter separates caller
            // cancellation from that timeout.
            activity.CancelAfter(TimeSpan.FromSeconds(30));
            int read;
            try { read = await source.ReadAsync(buffer, activity.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { throw new TimeoutException(LocalizationService.Get("NetworkIdleTimeout")); }
            activity.CancelAfter(Timeout.InfiniteTimeSpan);
            // Zero bytes before the expected size means the body ended early.
            if (read == 0 || read > file.Bytes - offset) throw new IOException(LocalizationService.Get("ComponentDownloadIncomplete"));
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            offset += read;
            progress?.Report(new(offset, file.Bytes));
        }
        await output.FlushAsync(token);
    }
}
