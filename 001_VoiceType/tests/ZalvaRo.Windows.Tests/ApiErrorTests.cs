using System.Net;
using System.Text;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class ApiErrorTests
{
    /// <summary>Answers every request itself; nothing leaves the process.</summary>
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
    }

    /// <summary>
    /// The base address is never contacted, because the handler answers every request. The
    /// 100-second default keeps the timeout out of tests that pass none.
    /// </summary>
    private static VoiceTypeApi Api(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer, TimeSpan? timeout = null) =>
        new(new HttpClient(new Handler(answer)) { BaseAddress = new Uri("http://127.0.0.1/") })
        {
            Token = "t",
            DefaultTimeout = timeout ?? TimeSpan.FromSeconds(100),
        };

    private static VoiceTypeApi Answer(int status, string body) => Api((_, _) => Task.FromResult(
        new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }));

    /// <summary>
    /// The client's own text replaces the server's for 401, 404, 429, 500 and an unreadable body.
    /// The server's error string is shown for 402, 503 and 400. A non-string error gets a generic
    /// text. Only unauthorized, low balance, not found and rate-limited answers are not retryable.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":"server text"}""", (int)ApiErrorKind.Unauthorized, "ورودت منقضی شده است. دوباره وارد شو.", false)]
    [InlineData(402, """{"error":"کم است"}""", (int)ApiErrorKind.InsufficientBalance, "کم است", false)]
    [InlineData(404, "", (int)ApiErrorKind.NotFound, "پیدا نشد.", false)]
    [InlineData(429, "<html>", (int)ApiErrorKind.RateLimited, "درخواست‌ها زیاد شد. چند ثانیه صبر کن.", false)]
    [InlineData(503, """{"error":"شلوغ"}""", (int)ApiErrorKind.Busy, "شلوغ", true)]
    [InlineData(500, """{"error":"stack trace"}""", (int)ApiErrorKind.Server, "خطای سرور. کمی بعد دوباره امتحان کن.", true)]
    [InlineData(400, """{"error":"کد درست نیست"}""", (int)ApiErrorKind.Server, "کد درست نیست", true)]
    [InlineData(403, """{"error":42}""", (int)ApiErrorKind.Server, "درخواست انجام نشد.", true)]
    [InlineData(200, "null", (int)ApiErrorKind.Server, "پاسخ سرور قابل خواندن نبود.", true)]
    public async Task Status_maps_to_error_kind_and_retry(int status, string body, int kind, string message, bool canRetry)
    {
        var result = await Answer(status, body).GetMeAsync();

        Assert.False(result.Ok);
        Assert.Equal((ApiErrorKind)kind, result.Error!.Kind);
        Assert.Equal(message, result.Error.Message);
        Assert.Equal(canRetry, result.Error.CanRetry);
    }

    [Fact]
    public async Task No_connection_is_offline_and_retryable()
    {
        var result = await Api((_, _) => throw new HttpRequestException("refused")).GetMeAsync();
        Assert.Equal(ApiErrorKind.Offline, result.Error!.Kind);
        Assert.True(result.Error.CanRetry);
    }

    [Fact]
    public async Task Slow_server_is_a_timeout_but_a_caller_cancel_throws()
    {
        // The handler waits until its token is cancelled, so only the 50 ms timeout ends the call.
        var slow = Api(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return new HttpResponseMessage(); },
            TimeSpan.FromMilliseconds(50));

        var result = await slow.GetMeAsync();
        Assert.Equal(ApiErrorKind.Timeout, result.Error!.Kind);
        // A timeout is reported as an error that cannot be retried.
        Assert.False(result.Error.CanRetry);

        // The caller's token fires at 20 ms, well inside the 100-second default. That cancellation
        // escapes as an exception instead of a result.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(20));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Api(async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        }).GetMeAsync(cancel.Token));
    }
}
