/*
 * Keeps one reusable recognition worker alive across transcriptions and prepares a new one only
 * when the requested configuration differs from the retained one. One semaphore guards every read
 * and replacement of the session, so preparation, idle release and suspension take turns. Callers
 * bracket work with BeginOperation and FinishOperation. Finishing applies a ready-mode policy that
 * may schedule a delayed release, and every new operation revokes such a release by bumping a
 * generation counter. A failed transcription is retried once on a fresh worker with the same
 * configuration.
 */
using Engine = VoiceType.Models.SpeechRecognitionEngine;
using ComputeBackend = VoiceType.Models.ComputeBackend;
using ModelReadyMode = VoiceType.Models.ModelReadyMode;

namespace VoiceType.Services;

/// <summary>
/// Every field is passed both to Matches and to worker preparation, so changing any one of them
/// causes the retained worker to be replaced.
/// </summary>
public sealed record RecognitionConfiguration(
    Engine Engine,
    string ModelPath,
    string LanguageCode,
    string CustomDictionaryPrompt,
    ComputeBackend Backend,
    int GpuDeviceIndex,
    bool TranslateToEnglish = false);

public sealed class RecognitionSessionManager : IAsyncDisposable
{
    private readonly RecognitionWorkerClient _client = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private ReusableRecognitionWorkerSession? _session;
    private CancellationTokenSource? _release;
    /// <summary>
    /// Bumped by each CancelRelease; a scheduled release captures it and gives up if it has changed
    /// by the time the release holds the gate.
    /// </summary>
    private long _generation;
    private bool _disposed;
    /// <summary>
    /// Set between BeginOperation and FinishOperation; while set, no idle release disposes the
    /// worker.
    /// </summary>
    private bool _active;

    public void BeginOperation()
    {
        _active = true;
        CancelRelease();
    }

    /// <summary>
    /// Cancellation is swallowed and other failures are only logged, so a later transcription can
    /// still try to prepare the worker again.
    /// </summary>
    public async Task PrepareAsync(RecognitionConfiguration configuration)
    {
        try
        {
            var session = await GetSessionAsync(configuration, _lifetime.Token).ConfigureAwait(false);
            await session.WaitUntilReadyAsync(_lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppLogger.WriteGpuPreparationRecovery(exception);
        }
    }

    public async Task<RecognitionWorkerResult> TranscribeAsync(
        RecognitionConfiguration configuration,
        string audioPath,
        CancellationToken token,
        bool retrySameConfiguration = true)
    {
        // A new operation can arrive while an idle-release task is waiting for the
        // gate. Revoke that pending release before using the retained worker.
        CancelRelease();
        // If attempt 0 fails and retrying is allowed, the failure is logged, that session is
        // dropped and the loop prepares a new one. If attempt 1 also fails, the filter is false
        // and the exception reaches the caller.
        for (var attempt = 0;; attempt++)
        {
            var session = await GetSessionAsync(configuration, token).ConfigureAwait(false);
            try
            {
                return await session.TranscribeAsync(audioPath, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (attempt == 0 && retrySameConfiguration)
            {
                AppLogger.WriteGpuPreparationRecovery(exception);
                // The failed session is passed along so that a worker another caller has already
                // swapped in is left alone.
                await ReleaseSessionAsync(session).ConfigureAwait(false);
            }
        }
    }

    private async Task<ReusableRecognitionWorkerSession> GetSessionAsync(
        RecognitionConfiguration configuration,
        CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // With no retained session the conditional call yields null, which counts as a
            // mismatch.
            if (_session?.Matches(
                    configuration.Engine,
                    configuration.ModelPath,
                    configuration.LanguageCode,
                    configuration.CustomDictionaryPrompt,
                    configuration.Backend,
                    configuration.GpuDeviceIndex,
                    configuration.TranslateToEnglish) == true)
            {
                return _session;
            }

            if (_session is not null)
            {
                // The old worker is disposed before the new one is prepared, so two workers are
                // never held at once.
                await _session.DisposeAsync().ConfigureAwait(false);
                // Cleared so a failed or cancelled preparation leaves no disposed worker to match.
                _session = null;
            }
            _session = await _client.PrepareReusableAsync(
                configuration.Engine,
                configuration.ModelPath,
                configuration.LanguageCode,
                configuration.CustomDictionaryPrompt,
                configuration.Backend,
                configuration.GpuDeviceIndex,
                token,
                configuration.TranslateToEnglish).ConfigureAwait(false);
            return _session;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void FinishOperation(ModelReadyMode mode)
    {
        _active = false;
        ApplyPolicy(mode);
    }

    public void ApplyPolicy(ModelReadyMode mode)
    {
        CancelRelease();
        // AlwaysReady keeps the worker loaded; during an active operation the decision waits for
        // FinishOperation.
        if (_disposed || _active || mode == ModelReadyMode.AlwaysReady)
            return;
        var release = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _release = release;
        var generation = _generation;
        // Balanced waits 15 seconds and any other mode releases at once. The task is not awaited,
        // so its errors are handled inside it.
        _ = ReleaseAfterIdleAsync(
            mode == ModelReadyMode.Balanced ? TimeSpan.FromSeconds(15) : TimeSpan.Zero,
            release,
            generation);
    }

    private async Task ReleaseAfterIdleAsync(
        TimeSpan delay,
        CancellationTokenSource release,
        long generation)
    {
        try
        {
            await Task.Delay(delay, release.Token).ConfigureAwait(false);
            await _gate.WaitAsync(release.Token).ConfigureAwait(false);
            try
            {
                // Checked again under the gate because a new operation may have started while this
                // task waited for the delay or for the gate.
                if (_active || generation != _generation || release.IsCancellationRequested)
                    return;
                var session = _session;
                _session = null;
                if (session is not null)
                    await session.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppLogger.WriteGpuPreparationRecovery(exception);
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer release
            // scheduled in the meantime is not lost.
            Interlocked.CompareExchange(ref _release, null, release);
            release.Dispose();
        }
    }

    private void CancelRelease()
    {
        // Incrementing even when nothing is pending stops a release that has already passed its
        // delay from disposing the worker.
        Interlocked.Increment(ref _generation);
        var release = Interlocked.Exchange(ref _release, null);
        try
        {
            // The release task may dispose its source in its finally block between the exchange
            // and this cancel.
            release?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task ReleaseSessionAsync(ReusableRecognitionWorkerSession? expected = null)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With no expected session, whatever worker is current is released.
            if (_session is null || expected is not null && !ReferenceEquals(expected, _session))
                return;
            var session = _session;
            _session = null;
            await session.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SuspendAsync()
    {
        CancelRelease();
        await ReleaseSessionAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Setting the flag first makes GetSessionAsync refuse new work. Cancelling the lifetime
        // source then aborts PrepareAsync and pending releases before the worker is disposed under
        // the gate.
        if (_disposed)
            return;
        _disposed = true;
        _lifetime.Cancel();
        CancelRelease();
        await ReleaseSessionAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
