/*
 * Wraps an HttpClient for a transcription and dictation server, using a single JSON-over-HTTP
 * request path. Most endpoint methods pass a request-building delegate to SendAsync, which
 * attaches the bearer Token, applies a linked timeout and turns every outcome into an ApiResult.
 * Non-success responses go through ReadErrorAsync, which maps the status code to an ApiErrorKind
 * and a message. The audio download and the announcements feed run their own send logic with
 * separate time limits. ProgressStreamContent reports upload progress, and WavEncoder builds PCM16
 * WAV bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaRo.Windows.Core;

/// <summary>
/// Relative URLs resolve against the HttpClient's BaseAddress. Token is read on every request, so
/// changing it affects all later calls that go through SendAsync or DownloadAudioAsync.
/// </summary>
public sealed class VoiceTypeApi
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for both
    /// request bodies and responses.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only the estimate upload uses this, because it sends a whole file through the content stream
    /// before any response arrives.
    /// </summary>
    static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(30);

    readonly HttpClient http;

    public VoiceTypeApi(HttpClient http)
    {
        this.http = http;
        // SendAsync uses this whenever a call passes no timeout of its own; being init-only, an
        // object initializer can override the 100 seconds.
        DefaultTimeout = TimeSpan.FromSeconds(100);
    }

    public string? Token { get; set; }
    public TimeSpan DefaultTimeout { get; init; }
    public Uri? BaseAddress => http.BaseAddress;

    /// <summary>
    /// With noContent the body is never read and the success value is default(bool), which is
    /// false, so callers should check for success rather than the value.
    /// </summary>
    public Task<ApiResult<bool>> RequestOtpAsync(string phone, CancellationToken ct = default) =>
        SendAsync<bool>(() => JsonRequest(HttpMethod.Post, "api/auth/otp/request", new { phone }), ct, noContent: true);

    public Task<ApiResult<LoginResult>> VerifyAsync(string phone, string code, string deviceName, CancellationToken ct = default) =>
        SendAsync<LoginResult>(() => JsonRequest(HttpMethod.Post, "api/auth/otp/verify",
            new { phone, code, deviceName, platform = "windows" }), ct);

    public Task<ApiResult<MeInfo>> GetMeAsync(CancellationToken ct = default) =>
        SendAsync<MeInfo>(() => new HttpRequestMessage(HttpMethod.Get, "api/me"), ct);

    public Task<ApiResult<bool>> LogoutAsync(CancellationToken ct = default) =>
        SendAsync<bool>(() => new HttpRequestMessage(HttpMethod.Post, "api/auth/logout"), ct, noContent: true);

    /// <summary>
    /// The form is built inside the delegate; tier is always sent, mode and language are left out
    /// when null or empty, and commands is sent only when true.
    /// </summary>
    public Task<ApiResult<DictationResult>> DictateAsync(
        byte[] wav, string tier, string mode, string? language = null, bool commands = false, CancellationToken ct = default) =>
        SendAsync<DictationResult>(() =>
        {
            var form = new MultipartFormDataContent();
            var audio = new ByteArrayContent(wav);
            audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(audio, "audio", "dictation.wav");
            form.Add(new StringContent(tier), "tier");
            if (!string.IsNullOrEmpty(mode)) form.Add(new StringContent(mode), "mode");
            if (!string.IsNullOrEmpty(language)) form.Add(new StringContent(language!), "language");
            if (commands) form.Add(new StringContent("true"), "commands");
            return new HttpRequestMessage(HttpMethod.Post, "api/dictation") { Content = form };
        }, ct);

    /// <summary>
    /// open() runs while the request is being built, so the stream belongs to the content and is
    /// disposed together with the request in SendAsync.
    /// </summary>
    public Task<ApiResult<AudioEstimate>> EstimateAsync(
        Func<Stream> open, string fileName, IProgress<double>? progress, CancellationToken ct = default)
    {
        return SendAsync<AudioEstimate>(() =>
        {
            var form = new MultipartFormDataContent();
            var audio = new ProgressStreamContent(open(), progress);
            audio.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(audio, "audio", fileName);
            return new HttpRequestMessage(HttpMethod.Post, "api/transcriptions/estimate") { Content = form };
        }, ct, timeout: UploadTimeout);
    }

    /// <summary>
    /// start and end are serialized as JSON null when absent, because the Web defaults keep null
    /// properties.
    /// </summary>
    public Task<ApiResult<JobEnvelope>> EnqueueUploadAsync(Guid uploadId, string tier, double? start, double? end, CancellationToken ct = default) =>
        SendAsync<JobEnvelope>(() => JsonRequest(HttpMethod.Post, $"api/transcriptions/uploads/{uploadId}",
            new { tier, start, end }), ct, timeout: TimeSpan.FromMinutes(5));

    public Task<ApiResult<JobEnvelope>> GetJobAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<JobEnvelope>(() => new HttpRequestMessage(HttpMethod.Get, $"api/transcriptions/{id}/status"), ct);

    public Task<ApiResult<FeedbackSent>> SendFeedbackAsync(string kind, string message, string? contact,
        string? appVersion, string? deviceInfo, CancellationToken ct = default) =>
        SendAsync<FeedbackSent>(() => JsonRequest(HttpMethod.Post, "api/feedback",
            new { kind, message, contact, platform = "windows", appVersion, deviceInfo }), ct);

    /// <summary>
    /// A whitespace-only q is dropped; otherwise it is trimmed and escaped, e.g. page 2, size 20, q
    /// " a b " gives api/transcriptions?page=2&amp;pageSize=20&amp;q=a%20b.
    /// </summary>
    public Task<ApiResult<TranscriptionPage>> ListTranscriptionsAsync(int page, int pageSize, string? q = null, CancellationToken ct = default) =>
        SendAsync<TranscriptionPage>(() => new HttpRequestMessage(HttpMethod.Get,
            $"api/transcriptions?page={page}&pageSize={pageSize}{(string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()))}"), ct);

    /// <summary>واژه\u200Cنامه شخصی کاربر از سرور.</summary>
    public Task<ApiResult<GlossaryInfo>> GetGlossaryAsync(CancellationToken ct = default) =>
        SendAsync<GlossaryInfo>(() => new HttpRequestMessage(HttpMethod.Get, "api/me/glossary"), ct);

    /// <summary>ذخیرهٔ واژه\u200Cنامه شخصی کاربر روی سرور.</summary>
    public Task<ApiResult<GlossaryInfo>> SaveGlossaryAsync(string text, CancellationToken ct = default) =>
        SendAsync<GlossaryInfo>(() => JsonRequest(HttpMethod.Put, "api/me/glossary", new { text }), ct);

    public Task<ApiResult<TranscriptionItem>> EditTranscriptionTextAsync(Guid id, string text, CancellationToken ct = default) =>
        SendAsync<TranscriptionItem>(() => JsonRequest(HttpMethod.Put, $"api/transcriptions/{id}/text", new { text }), ct);

    public Task<ApiResult<ProcessResult>> ProcessTranscriptionAsync(Guid id, string mode, string? language, CancellationToken ct = default) =>
        SendAsync<ProcessResult>(() => JsonRequest(HttpMethod.Post, $"api/transcriptions/{id}/process", new { mode, language }), ct,
            timeout: TimeSpan.FromMinutes(3));

    public Task<ApiResult<bool>> DeleteTranscriptionAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<bool>(() => new HttpRequestMessage(HttpMethod.Delete, $"api/transcriptions/{id}"), ct, noContent: true);

    /// <summary>همهٔ متن‌های ذخیره‌شدهٔ کاربر را روی سرور پاک می‌کند.</summary>
    public Task<ApiResult<DeleteAllResult>> DeleteAllTranscriptionsAsync(CancellationToken ct = default) =>
        SendAsync<DeleteAllResult>(() => new HttpRequestMessage(HttpMethod.Delete, "api/transcriptions"), ct);

    /// <summary>صدای یک ضبط را دانلود و روی دیسک ذخیره می‌کند.</summary>
    public async Task<ApiResult<bool>> DownloadAudioAsync(Guid id, string path, CancellationToken ct = default)
    {
        // This method bypasses SendAsync, so it sets its own five-minute limit instead of
        // DefaultTimeout.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromMinutes(5));
        // The body is written to a .part file first and moved at the end, so path never holds a
        // half-written download.
        var partial = path + ".part";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/transcriptions/{id}/audio");
            if (!string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // audio in memory.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (!response.IsSuccessStatusCode)
                return ApiResult<bool>.Fail(await ReadErrorAsync(response, limit.Token));

            // path must contain a directory part; the null-forgiving operator assumes
            // GetDirectoryName returns one.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(partial))
                await response.Content.CopyToAsync(file, limit.Token);
            // Replaces any existing file at path.
            File.Move(partial, path, overwrite: true);
            return ApiResult<bool>.Success(true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the internal limit fired; if the caller cancelled, the filter
            // fails and the exception propagates.
            return ApiResult<bool>.Fail(new ApiError(ApiErrorKind.Timeout, "دانلود فایل صوتی طول کشید. دوباره امتحان کن.", 0));
        }
        catch (HttpRequestException)
        {
            return ApiResult<bool>.Fail(new ApiError(ApiErrorKind.Offline, "اتصال به ویس‌تایپ برقرار نشد. اینترنت را بررسی کن.", 0));
        }
        catch (IOException)
        {
            return ApiResult<bool>.Fail(new ApiError(ApiErrorKind.Server, "فایل صوتی ذخیره نشد.", 0));
        }
        finally
        {
            // After a successful move the .part file no longer exists; on any failure the leftover
            // is removed, and delete errors are ignored.
            try { if (File.Exists(partial)) File.Delete(partial); }
            catch (IOException) { }
        }
    }

    public async Task<ApiResult<AnnouncementFeed>> GetAnnouncementsAsync(CancellationToken ct = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // No Authorization header is attached here.
            using var response = await http.GetAsync("api/app/announcements", limit.Token);
            if (!response.IsSuccessStatusCode)
                return ApiResult<AnnouncementFeed>.Fail(await ReadErrorAsync(response, limit.Token));
            var feed = await response.Content.ReadFromJsonAsync<AnnouncementFeed>(Json, limit.Token);
            // A null feed or null Items becomes an empty list, and items with blank Text are
            // dropped; RotateSeconds defaults to 0.
            var items = (feed?.Items ?? [])
                .Where(i => !string.IsNullOrWhiteSpace(i.Text))
                .ToList();
            return ApiResult<AnnouncementFeed>.Success(new AnnouncementFeed(feed?.RotateSeconds ?? 0, items));
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or JsonException)
        {
            // Unlike SendAsync, caller cancellation is also caught here and reported as Offline.
            return ApiResult<AnnouncementFeed>.Fail(new ApiError(ApiErrorKind.Offline, "اطلاع‌رسانی خوانده نشد.", 0));
        }
    }

    /// <summary>
    /// Sends no token, applies only the HttpClient's own timeout, throws on a non-success status,
    /// and returns null for a JSON null body.
    /// </summary>
    public async Task<T?> GetJsonAsync<T>(string url, CancellationToken ct = default)
    {
        using var response = await http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    static HttpRequestMessage JsonRequest(HttpMethod method, string url, object body) =>
        new(method, url) { Content = JsonContent.Create(body, options: Json) };

    /// <summary>
    /// Core send path: build runs inside the try, and both the request and the response are
    /// disposed before returning.
    /// </summary>
    async Task<ApiResult<T>> SendAsync<T>(Func<HttpRequestMessage> build, CancellationToken ct, bool noContent = false, TimeSpan? timeout = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers the whole exchange, including reading the body; the default completion
        // option buffers the full response before the status check.
        limit.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            using var request = build();
            if (!string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

            using var response = await http.SendAsync(request, limit.Token);
            if (response.IsSuccessStatusCode)
            {
                if (noContent) return ApiResult<T>.Success(default);
                var payload = await response.Content.ReadFromJsonAsync<T>(Json, limit.Token);
                // A body that deserializes to null, such as the literal null, counts as a server
                // error and keeps the real status code.
                return payload is null
                    ? ApiResult<T>.Fail(new ApiError(ApiErrorKind.Server, "پاسخ سرور قابل خواندن نبود.", (int)response.StatusCode))
                    : ApiResult<T>.Success(payload);
            }

            return ApiResult<T>.Fail(await ReadErrorAsync(response, limit.Token));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter tells the internal timeout apart from caller cancellation, which is
            // rethrown unchanged.
            return ApiResult<T>.Fail(new ApiError(ApiErrorKind.Timeout, "پاسخ سرور طول کشید. دوباره امتحان کن.", 0));
        }
        catch (HttpRequestException)
        {
            return ApiResult<T>.Fail(new ApiError(ApiErrorKind.Offline, "اتصال به ویس‌تایپ برقرار نشد. اینترنت را بررسی کن.", 0));
        }
    }

    /// <summary>
    /// Reads the body, and if it is a JSON object with a string "error" property, that text becomes
    /// the message; e.g. a 402 with {"error":"x"} gives InsufficientBalance with message x.
    /// </summary>
    internal static async Task<ApiError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        string? message = null;
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // The leading-brace check skips parsing of HTML or plain-text error pages.
            if (body.Length > 0 && body.TrimStart().StartsWith('{'))
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("error", out var text) && text.ValueKind == JsonValueKind.String)
                    message = text.GetString();
            }
        }
        catch (JsonException) { }

        // Arms are checked in order, so 503 maps to Busy before the >= 500 arm. 401 and other 5xx
        // codes always use the fixed message and ignore the server's text.
        return status switch
        {
            401 => new ApiError(ApiErrorKind.Unauthorized, "ورودت منقضی شده است. دوباره وارد شو.", status),
            402 => new ApiError(ApiErrorKind.InsufficientBalance, message ?? "اعتبارت کافی نیست.", status),
            404 => new ApiError(ApiErrorKind.NotFound, message ?? "پیدا نشد.", status),
            429 => new ApiError(ApiErrorKind.RateLimited, message ?? "درخواست‌ها زیاد شد. چند ثانیه صبر کن.", status),
            503 => new ApiError(ApiErrorKind.Busy, message ?? "سرویس الان شلوغ است. دوباره بگو.", status),
            >= 500 => new ApiError(ApiErrorKind.Server, "خطای سرور. کمی بعد دوباره امتحان کن.", status),
            _ => new ApiError(ApiErrorKind.Server, message ?? "درخواست انجام نشد.", status),
        };
    }
}

/// <summary>Wraps upload content so UI clients can show real byte progress.</summary>
public sealed class ProgressStreamContent(Stream source, IProgress<double>? progress, int bufferSize = 81920) : HttpContent
{
    /// <summary>
    /// Reports the fraction sent after each chunk, e.g. 200,000 bytes with an 81,920 buffer gives
    /// about 0.41, 0.82 and 1.0, and then a final 1. A non-seekable source has total 0, so only the
    /// final 1 is reported.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
    {
        var buffer = new byte[bufferSize];
        long sent = 0, total = source.CanSeek ? source.Length : 0;
        for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            sent += read;
            if (total > 0) progress?.Report(sent / (double)total);
        }
        progress?.Report(1);
    }

    /// <summary>
    /// The overload without a token delegates with CancellationToken.None.
    /// </summary>
    protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    /// <summary>
    /// A seekable source reports its Length, so the enclosing multipart content can compute its
    /// total size; otherwise the length is unknown.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = source.CanSeek ? source.Length : 0;
        return source.CanSeek;
    }

    protected override void Dispose(bool disposing)
    {
        // The content owns the source stream and closes it when disposed.
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Builds WAV byte arrays from PCM16 samples and computes durations; every header field assumes 16
/// bits per sample.
/// </summary>
public static class WavEncoder
{
    /// <summary>
    /// RIFF descriptor (12 bytes) plus fmt chunk (24) plus data chunk header (8).
    /// </summary>
    public const int HeaderSize = 44;

    /// <summary>
    /// Wraps raw 16-bit little-endian PCM in a 44-byte WAV header.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> pcm16, int sampleRate, short channels = 1)
    {
        // Bytes per sample frame: 2 for mono, 4 for stereo.
        short blockAlign = (short)(channels * 16 / 8);
        var output = new byte[HeaderSize + pcm16.Length];
        var span = output.AsSpan();

        "RIFF"u8.CopyTo(span);
        // The RIFF size counts everything after its own 8 bytes, e.g. 32,000 PCM bytes gives
        // 32,036.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm16.Length);
        "WAVE"u8.CopyTo(span[8..]);

        "fmt "u8.CopyTo(span[12..]);
        // fmt chunk length 16 and format code 1, which marks uncompressed PCM.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[22..], channels);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        // Byte rate, e.g. 16,000 Hz mono gives 32,000 bytes per second.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * blockAlign);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[32..], blockAlign);
        // Bits per sample, which must agree with the blockAlign computed above.
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);

        "data"u8.CopyTo(span[36..]);
        // The data chunk size is the raw PCM byte count, copied unchanged after the header.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm16.Length);
        pcm16.CopyTo(span[HeaderSize..]);

        return output;
    }

    /// <summary>
    /// Builds a short sequence of pure sine notes as a WAV file (PCM16 mono). Each note gets a short
    /// linear attack/release ramp so there is no click at its edges.
    /// </summary>
    public static byte[] Tones(int sampleRate, double volume, params (double Hz, int Ms)[] notes)
    {
        // Sample counts are truncated per note, e.g. 120 ms at 16,000 Hz gives 1,920 samples; the
        // same formula is reused below so offsets line up.
        int total = notes.Sum(n => sampleRate * n.Ms / 1000);
        // Two bytes per mono PCM16 sample.
        var pcm = new byte[total * 2];
        int offset = 0;
        foreach (var (hz, ms) in notes)
        {
            int count = sampleRate * ms / 1000;
            // The ramp is the smaller of a quarter of the note and 8 ms, at least 1 sample; for
            // 1,920 samples at 16,000 Hz that is min(480, 128) = 128.
            int ramp = Math.Max(1, Math.Min(count / 4, sampleRate * 8 / 1000));
            for (int i = 0; i < count; i++)
            {
                // The envelope rises linearly over the first ramp samples, holds at 1, and falls
                // symmetrically toward the last sample.
                double env = Math.Min(1.0, (double)Math.Min(i, count - 1 - i) / ramp);
                // Phase restarts at zero for each note, and volume 1.0 maps the peak to
                // short.MaxValue.
                double value = Math.Sin(2 * Math.PI * hz * i / sampleRate) * volume * env;
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((offset + i) * 2), (short)(value * short.MaxValue));
            }
            offset += count;
        }
        return Encode(pcm, sampleRate);
    }

    /// <summary>
    /// E.g. 32,000 bytes at 16,000 Hz mono is 32,000 / 32,000 = 1.0 second.
    /// </summary>
    public static double DurationSeconds(int pcmBytes, int sampleRate, short channels = 1) =>
        pcmBytes / (double)(sampleRate * channels * 2);
}

public enum ApiErrorKind
{
    /// <summary>
    /// Timeout and Offline are created locally with status 0; the other kinds come from the status
    /// mapping in ReadErrorAsync.
    /// </summary>
    Server, Unauthorized, InsufficientBalance, NotFound, Busy, RateLimited, Offline, Timeout
}

/// <summary>
/// Win32 modifier bitmask values for <c>RegisterHotKey</c>.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// The values are bit flags and combine with bitwise OR, e.g. Control | Shift is 0x0006.
    /// </summary>
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
}
