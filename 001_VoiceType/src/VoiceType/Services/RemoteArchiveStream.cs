using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace VoiceType.Services;

/// <summary>
/// A read-only, seekable view of a remote file read through HTTP range requests, so an archive can
/// be opened and read selectively without downloading it whole. Every reply must carry the
/// identity (ETag, Last-Modified and length) of the first one; a file republished in between fails
/// the read with IOException.
/// </summary>
internal sealed class RemoteArchiveStream : Stream
{
    private readonly HttpClient client;
    private readonly Uri uri;
    private readonly CancellationToken token;
    private readonly Action<long>? onBytesReceived;
    /// <summary>
    /// An empty buffer at start 0 never contains a position, so the first read always fetches.
    /// </summary>
    private byte[] buffer = [];
    private long bufferStart;
    private long position;
    private long length;
    private long received;

    private RemoteArchiveStream(HttpClient client, Uri uri, CancellationToken token, Action<long>? onBytesReceived)
    {
        this.client = client;
        this.uri = uri;
        this.token = token;
        this.onBytesReceived = onBytesReceived;
    }

    internal string Identity { get; private set; } = "";

    /// <summary>
    /// Bytes fetched ahead of a read, so many small reads share one request.
    /// </summary>
    internal int ReadAheadSize { get; set; } = 0x4000;

    internal static RemoteArchiveStream Open(HttpClient client, Uri uri, CancellationToken token, Action<long>? onBytesReceived = null)
    {
        var stream = new RemoteArchiveStream(client, uri, token, onBytesReceived);
        // The first request fixes the length and the identity later requests must match.
        stream.Fetch(0, 1);
        return stream;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => length;

    public override long Position
    {
        get => position;
        // A position past the end is allowed, and Read then returns 0.
        set => position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override int Read(byte[] destination, int offset, int count)
    {
        if (count == 0 || position >= length)
        {
            return 0;
        }
        // A read that starts inside the buffer but runs past it returns only the buffered part,
        // which the Stream contract allows.
        if (position < bufferStart || position >= bufferStart + buffer.Length)
        {
            // Example: 100 bytes asked at 1000 of a 10000-byte file fetch min(16384, 9000), that
            // is bytes 1000 to 9999.
            Fetch(position, Math.Min(Math.Max(count, ReadAheadSize), length - position));
        }
        int available = (int)Math.Min(count, bufferStart + buffer.Length - position);
        Array.Copy(buffer, position - bufferStart, destination, offset, available);
        position += available;
        return available;
    }

    /// <summary>
    /// End counts back from the length. A negative result throws from the Position setter.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => position + offset,
        _ => length + offset
    };

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] source, int offset, int count) => throw new NotSupportedException();

    private void Fetch(long start, long count)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Range = new RangeHeaderValue(start, start + count - 1);
        using HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseContentRead, token);
        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
        // Only 206 with the asked start and a known total length is accepted. A 200 carrying the
        // whole file is rejected.
        if (response.StatusCode != HttpStatusCode.PartialContent || range?.From != start || range.Length is not { } total)
        {
            throw new IOException("The server did not return the requested part of the archive.");
        }
        // A missing ETag or Last-Modified adds an empty part, so the identity still holds the
        // length.
        string identity = response.Headers.ETag?.Tag + "|" + response.Content.Headers.LastModified?.UtcTicks + "|" + total;
        // Empty only until the first successful fetch.
        if (Identity.Length == 0)
        {
            Identity = identity;
            length = total;
        }
        else if (identity != Identity)
        {
            throw new IOException("The archive changed on the server while it was being read.");
        }
        byte[] data = response.Content.ReadAsByteArrayAsync(token).GetAwaiter().GetResult();
        // A body shorter than asked is accepted when Content-Range ends where the data does. An
        // empty, longer or mismatched body is rejected.
        if (data.Length == 0 || data.Length > count || range.To != start + data.Length - 1)
        {
            throw new IOException("The server returned an incomplete part of the archive.");
        }
        buffer = data;
        bufferStart = start;
        received += data.Length;
        // The callback gets the running total, not the bytes of this fetch.
        onBytesReceived?.Invoke(received);
    }
}
