namespace ZalvaRo.Windows.Views;
using Native = ZalvaRo.Windows.Native.Native;

using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalvaRo.Windows.Core;
using ZalvaRo.Windows.Services;
using ZalvaRo.Windows.ViewModels;

/// <summary>
/// One audio file from upload to text: the server measures it, the user picks a range and tier,
/// the job is queued and polled until it finishes. Closing the window stops the upload and the
/// polling; a job already queued still finishes on the server and shows up in History.
/// </summary>
public partial class FileWindow : Window
{
    /// <summary>How often a queued or running job is asked for its status.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly AppHost _host;
    private readonly FileJobViewModel _vm;
    private readonly CancellationTokenSource _closing = new();
    /// <summary>"Convert another part" depends on the upload's expiry, which no property change announces.</summary>
    private readonly DispatcherTimer _expiry = new() { Interval = TimeSpan.FromSeconds(30) };
    private Guid? _resultId;

    public FileWindow(AppHost host, string path)
    {
        _host = host;
        FilePath = path;
        _vm = new FileJobViewModel(path, host.Settings.Tier);
        InitializeComponent();
        DataContext = _vm;
        _expiry.Tick += (_, _) => _vm.RaiseConvertAnother();
        Loaded += async (_, _) => await UploadAsync();
        Closed += (_, _) =>
        {
            _expiry.Stop();
            _closing.Cancel();
        };
    }

    public string FilePath { get; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        var round = 2;
        Native.DwmSetWindowAttribute(handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        ThemeManager.ApplyWindowFrame(handle);
    }

    private async Task UploadAsync()
    {
        _vm.UploadProgress = 0;
        _vm.Stage = FileStage.Uploading;
        try
        {
            if (new FileInfo(FilePath).Length > AudioFiles.MaxBytes)
            {
                _vm.Fail($"فایل بزرگ‌تر از {Fa.Digits(AudioFiles.MaxBytes / 1024 / 1024)} مگابایت است.");
                return;
            }
            var result = await _host.Api.EstimateAsync(() => File.OpenRead(FilePath), _vm.FileName,
                new Progress<double>(p => _vm.UploadProgress = p), _closing.Token);
            if (!result.Ok)
            {
                await HandleErrorAsync(result.Error!, enqueue: false);
                return;
            }
            _vm.Estimate = result.Value;
            _vm.Stage = FileStage.Estimate;
            _expiry.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _vm.Fail("فایل خوانده نشد: " + ex.Message);
        }
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanSubmit || _vm.Estimate is not { } estimate) return;
        _vm.Stage = FileStage.Submitting;
        try
        {
            var result = await _host.Api.EnqueueUploadAsync(estimate.UploadId, _vm.Tier, _vm.RequestStart, _vm.RequestEnd, _closing.Token);
            if (!result.Ok)
            {
                await HandleErrorAsync(result.Error!, enqueue: true);
                return;
            }
            ApplyWallet(result.Value!.Wallet);
            _vm.Stage = FileStage.Waiting;
            await PollAsync(result.Value.Job);
        }
        catch (OperationCanceledException) { }
    }

    private async Task PollAsync(TranscriptionJob job)
    {
        while (!job.IsFinished)
        {
            _vm.ShowJob(job);
            await Task.Delay(PollInterval, _closing.Token);
            var result = await _host.Api.GetJobAsync(job.Id, _closing.Token);
            if (!result.Ok)
            {
                // A passing network or server hiccup does not end the job; the next poll tries again.
                if (result.Error!.CanRetry) continue;
                await HandleErrorAsync(result.Error, enqueue: false);
                return;
            }
            ApplyWallet(result.Value!.Wallet);
            job = result.Value.Job;
        }

        if (job.Status == "Completed" && job.Result is { } done)
        {
            _resultId = done.Id;
            _vm.ResultText = done.Text;
            _vm.Charged = done.ChargedAmount;
            _vm.Stage = FileStage.Done;
            _vm.RaiseConvertAnother();
            _host.OnNewTranscription();
        }
        else
        {
            _vm.Fail(string.IsNullOrWhiteSpace(job.Error) ? "تبدیل این فایل انجام نشد." : job.Error);
        }
    }

    private void ApplyWallet(WalletInfo? wallet)
    {
        if (wallet is null) return;
        _vm.Wallet = wallet;
        _host.Vm.Wallet = wallet;
    }

    private async Task HandleErrorAsync(ApiError error, bool enqueue)
    {
        switch (error.Kind)
        {
            case ApiErrorKind.Unauthorized:
                // Signed out, the file waits in the host's queue and opens again after sign-in.
                await _host.SignOutAsync(false);
                Close();
                _host.OpenFiles([FilePath]);
                break;
            case ApiErrorKind.InsufficientBalance:
                _ = _host.RefreshMeAsync();
                _vm.Fail(error.Message, needsCharge: true);
                break;
            case ApiErrorKind.NotFound when enqueue:
                // The server no longer holds the upload; only sending the file again can fix it.
                _vm.Fail("مهلت فایل ارسال‌شده روی سرور تمام شده است؛ دوباره بفرستش.", reupload: true);
                break;
            default:
                _vm.Fail(error.Message);
                break;
        }
    }

    private void OnSelectWhole(object sender, RoutedEventArgs e) => _vm.SelectWhole();

    private void OnShorten(object sender, RoutedEventArgs e) => _vm.ShortenToAffordable();

    private void OnWallet(object sender, RoutedEventArgs e) => _host.OpenWallet();

    private async void OnReupload(object sender, RoutedEventArgs e) => await UploadAsync();

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_vm.ResultText) || !await TextInserter.SetClipboardTextAsync(_vm.ResultText)) return;
        CopyButton.Content = "کپی شد";
        await Task.Delay(1600);
        CopyButton.Content = "کپی متن";
    }

    private void OnOpenHistory(object sender, RoutedEventArgs e)
    {
        if (_resultId is { } id) _host.ShowHistory(id);
        else _host.ShowHistory();
    }

    /// <summary>Back to the range picker on the same upload, while the server still holds it.</summary>
    private void OnConvertAnother(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanConvertAnother) return;
        _vm.ResultText = null;
        _vm.Stage = FileStage.Estimate;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
