using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using VoiceTypeServer;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.ViewModels;

namespace ZalvaRo.Windows.Tests;

/// <summary>The backend stand-in (stubs/VoiceTypeServer) on a loopback port, shared by the tests;
/// it serves <see cref="Downloads"/>, a temp folder, under /downloads.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    readonly StringWriter console = new();
    WebApplication app = null!;
    int phones;
    public HttpClient Http { get; private set; } = null!;
    public string Downloads { get; } = Directory.CreateTempSubdirectory("vt-downloads-").FullName;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free loopback port; the real address is read back from
        // app.Urls once started.
        app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--downloads", Downloads], console);
        await app.StartAsync();
        // The trailing slash keeps relative paths such as "stub/topup" under the base address
        // instead of replacing its last segment.
        Http = new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/") };
    }

    public async Task DisposeAsync() { Http.Dispose(); await app.DisposeAsync(); Directory.Delete(Downloads, true); }

    public VoiceTypeApi Api(string? token = null) => new(Http) { Token = token };

    /// <summary>
    /// Interlocked keeps phones distinct when tests run concurrently; the third call gives
    /// "09120000003", always eleven characters.
    /// </summary>
    public string NewPhone() => "0912" + Interlocked.Increment(ref phones).ToString("0000000");

    /// <summary>The sign-in code the stand-in printed for this phone.</summary>
    public string PrintedCode(string phone)
    {
        // Last match, so after a repeated request for the same phone the newest code is used.
        lock (console) return Regex.Matches(console.ToString(), $@"OTP {phone}: (\d+)").Last().Groups[1].Value;
    }

    /// <summary>
    /// With topUp 0 the wallet is left empty.
    /// </summary>
    public async Task<VoiceTypeApi> SignInAsync(string phone, long topUp = 0)
    {
        var api = Api();
        Assert.True((await api.RequestOtpAsync(phone)).Ok);
        api.Token = (await api.VerifyAsync(phone, PrintedCode(phone), "test")).Value!.Token;
        if (topUp > 0) (await Http.PostAsJsonAsync("stub/topup", new { phone, amount = topUp })).EnsureSuccessStatusCode();
        return api;
    }
}

public class BackendTests(BackendFixture server) : IClassFixture<BackendFixture>
{
    /// <summary>
    /// Silent audio at two bytes per sample; 3 s at 16000 Hz is 96,000 zero bytes before encoding.
    /// </summary>
    static byte[] Wav(double seconds, int rate = 16000) => WavEncoder.Encode(new byte[(int)(seconds * rate) * 2], rate);

    [Fact]
    public async Task SignIn_PrintedCodeAccepted_WrongCodeRefusedWithoutSignOut()
    {
        var phone = server.NewPhone();
        var api = server.Api();
        Assert.True((await api.RequestOtpAsync(phone)).Ok);

        // A wrong code is a 400 server error, not Unauthorized, so the client stays signed in.
        var wrong = await api.VerifyAsync(phone, "00000", "test");
        Assert.Equal(ApiErrorKind.Server, wrong.Error!.Kind);
        Assert.Equal(400, wrong.Error.Status);

        var login = await api.VerifyAsync(phone, server.PrintedCode(phone), "test");
        Assert.Equal(phone, login.Value!.Phone);
        api.Token = login.Value.Token;
        Assert.True((await api.GetMeAsync()).Ok);
    }

    [Fact]
    public async Task Dictation_RefusedOnEmptyWallet_AcceptedAfterTopUp()
    {
        var phone = server.NewPhone();
        var api = await server.SignInAsync(phone);

        // The empty wallet refuses even a three-second clip.
        var refused = await api.DictateAsync(Wav(3), "Standard", "");
        Assert.Equal(ApiErrorKind.InsufficientBalance, refused.Error!.Kind);

        (await server.Http.PostAsJsonAsync("stub/topup", new { phone, amount = 100_000 })).EnsureSuccessStatusCode();
        var r = await api.DictateAsync(Wav(3), "Premium", "Formal", "en", commands: true);
        Assert.Equal(3, r.Value!.Transcription.DurationSeconds, 3);
        Assert.Equal(r.Value.Output.Text, r.Value.FinalText);
    }

    [Fact]
    public async Task File_EstimatedShortenedToBalance_EnqueuedAndPolledToCompletion()
    {
        var api = await server.SignInAsync(server.NewPhone(), topUp: 10_000);
        var path = Path.Combine(Path.GetTempPath(), $"vt-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(path, Wav(65, 8000));
        try
        {
            var vm = new FileJobViewModel(path, "Standard");
            var estimate = await api.EstimateAsync(() => File.OpenRead(path), vm.FileName, null);
            vm.Estimate = estimate.Value;
            vm.Stage = FileStage.Estimate;
            Assert.Equal(65, vm.Duration, 3);
            // 65 s costs more than the balance; the view model offers the part the balance covers.
            Assert.False(vm.CanSubmit);
            // Moves the requested range so its price fits the balance; CanSubmit was false before
            // this.
            vm.ShortenToAffordable();
            Assert.True(vm.CanSubmit);

            vm.Stage = FileStage.Submitting;
            var queued = await api.EnqueueUploadAsync(vm.Estimate!.UploadId, vm.Tier, vm.RequestStart, vm.RequestEnd);
            vm.Wallet = queued.Value!.Wallet;
            vm.Stage = FileStage.Waiting;
            var job = queued.Value.Job;
            // At most 100 polls 200 ms apart, about 20 s, before the status is asserted.
            for (var i = 0; !job.IsFinished && i < 100; i++)
            {
                vm.ShowJob(job);
                await Task.Delay(200);
                job = (await api.GetJobAsync(job.Id)).Value!.Job;
            }

            Assert.Equal("Completed", job.Status);
            // The charge equals the price shown for the shortened range, not for the full 65 s.
            Assert.Equal(vm.Price, job.Result.ChargedAmount);
            Assert.True(vm.CanConvertAnother);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task History_ListedSearchedEditedRevertedConvertedDeleted()
    {
        var api = await server.SignInAsync(server.NewPhone(), topUp: 100_000);
        // Three clips of 1, 2 and 3 s; the newest is listed first, so Items[0] is the 3 s clip.
        foreach (var seconds in new[] { 1, 2, 3 }) Assert.True((await api.DictateAsync(Wav(seconds), "Standard", "")).Ok);
        var me = (await api.GetMeAsync()).Value!;
        var history = new HistoryViewModel(() => api, () => me.Pricing);
        WalletInfo? wallet = null;
        history.WalletChanged += w => wallet = w;

        await history.OpenAsync();
        Assert.Equal(3, history.Total);
        Assert.Equal(3, history.Items[0].Item.DurationSeconds, 3);

        history.SearchText = "2.0";
        await history.ApplySearchAsync();
        Assert.Equal(2, Assert.Single(history.Items).Item.DurationSeconds, 3);
        await history.ClearSearchAsync();
        Assert.Equal(3, history.Items.Count);

        var item = history.Selected!;
        history.StartEdit();
        item.Draft = "متن ویرایش‌شده";
        // A null result means the save succeeded.
        Assert.Null(await history.SaveEditAsync());
        Assert.Equal("متن ویرایش‌شده", item.WorkingText);
        Assert.Null(await history.SaveEditAsync(revert: true));
        Assert.False(item.IsEdited);

        Assert.Null(await history.ConvertAsync("Summary"));
        Assert.Contains(item.Versions, v => v.Kind == VersionKind.Output && v.Mode == "Summary");
        // A server that leaves out an editorial output's language still replaces that version.
        item.ApplyOutput(new TranscriptionOutputInfo("Summary", null!, "خلاصه", "دوباره", 0, true));
        Assert.Single(item.Versions, v => v.Mode == "Summary");
        // The conversion was charged, and the new balance arrived through WalletChanged.
        Assert.True(wallet!.Available < me.Wallet.Available);

        history.AskDelete(item);
        Assert.Null(await history.ConfirmAsync());
        await history.LoadAsync();
        Assert.Equal(2, history.Total);
        Assert.DoesNotContain(history.Items, i => i.Id == item.Id);

        history.AskDeleteAll();
        Assert.Null(await history.ConfirmAsync());
        await history.LoadAsync();
        Assert.Equal(0, history.Total);
    }

    [Fact]
    public async Task History_NextPageArrivingAfterANewSearch_IsDropped()
    {
        var signedIn = await server.SignInAsync(server.NewPhone(), topUp: 1_000_000);
        // Enough clips that a second page exists; the single 2 s clip is the one the search finds.
        foreach (var seconds in Enumerable.Repeat(1, 31).Append(2)) Assert.True((await signedIn.DictateAsync(Wav(seconds), "Standard", "")).Ok);
        var nextPage = new TaskCompletionSource();
        var api = new VoiceTypeApi(new HttpClient(new HoldSecondPage(nextPage.Task)) { BaseAddress = server.Http.BaseAddress }) { Token = signedIn.Token };
        var history = new HistoryViewModel(() => api);
        await history.OpenAsync();

        // The second page is held back by HoldSecondPage while a search replaces the items; once
        // released, its stale rows must not be appended.
        var more = history.LoadMoreAsync();
        history.SearchText = "2.0";
        await history.ApplySearchAsync();
        nextPage.SetResult();
        await more;
        Assert.Equal(2, Assert.Single(history.Items).Item.DurationSeconds, 3);
    }

    sealed class HoldSecondPage(Task release) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The trailing "&" keeps this from matching page=20 and the like.
            if (request.RequestUri!.Query.Contains("page=2&")) await release;
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Glossary_SavedAndLoadedBack()
    {
        var api = await server.SignInAsync(server.NewPhone());
        var writing = new WritingViewModel(() => api, MainViewModel.CreateModes());
        await writing.LoadGlossaryAsync();
        writing.Glossary = "ویس‌تایپ، خاتم";
        Assert.Null(await writing.SaveGlossaryAsync());

        var reopened = new WritingViewModel(() => api, MainViewModel.CreateModes());
        await reopened.LoadGlossaryAsync();
        Assert.Equal("ویس‌تایپ، خاتم", reopened.Glossary);
        Assert.False(reopened.GlossaryDirty);
    }

    [Fact]
    public async Task Feedback_Sent()
    {
        var api = await server.SignInAsync(server.NewPhone());
        var sent = await api.SendFeedbackAsync("Suggestion", "پیشنهاد آزمایشی", null, "1.2.3", "Linux x64");
        Assert.True(sent.Ok);
    }

    [Fact]
    public async Task Update_NewerOfferedDownloadedAndVerified_TamperedFileRefusedAndDeleted()
    {
        var installed = Version.Parse(Installer.Version);
        // One build above the installed version, so the offer counts as newer.
        var version = $"{installed.Major}.{installed.Minor}.{installed.Build + 1}";
        var windows = Directory.CreateDirectory(Path.Combine(server.Downloads, "windows")).FullName;
        var exe = Path.Combine(windows, "VoiceType.exe");
        await File.WriteAllTextAsync(exe, "installer");
        // Lower-case hex, as written into latest.json.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(exe)));
        await File.WriteAllTextAsync(Path.Combine(windows, "latest.json"),
            $$"""{"version":"{{version}}","url":"downloads/windows/VoiceType.exe","sha256":"{{sha256}}","notes":""}""");
        var updater = new Updater(server.Api(), server.Http);

        var release = await updater.CheckAsync();
        Assert.Equal(version, release?.Version);
        var file = await updater.DownloadAsync(release!, new Progress<double>(), CancellationToken.None);
        Assert.Equal("installer", await File.ReadAllTextAsync(file));

        // The same release again, but the file on the server no longer matches the manifest's checksum.
        await File.WriteAllTextAsync(exe, "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(release!, new Progress<double>(), CancellationToken.None));
        // The refused download leaves no file at the earlier download path.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Announcements_ReadWithoutSignIn()
    {
        var feed = await server.Api().GetAnnouncementsAsync();
        Assert.NotEmpty(feed.Value!.Items);
    }

    [Fact]
    public async Task RevokedToken_Answered401_AndMappedToSignOut()
    {
        var api = await server.SignInAsync(server.NewPhone());
        // Signing out revokes the token, so later calls are answered 401.
        Assert.True((await api.LogoutAsync()).Ok);

        var history = new HistoryViewModel(() => api);
        var signedOut = false;
        history.Unauthorized += () => signedOut = true;
        // The view model raises Unauthorized rather than returning an error.
        await history.OpenAsync();
        Assert.True(signedOut);
        var me = await api.GetMeAsync();
        Assert.Equal(ApiErrorKind.Unauthorized, me.Error!.Kind);
        Assert.Equal(401, me.Error.Status);
    }
}
