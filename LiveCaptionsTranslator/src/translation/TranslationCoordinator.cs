/*
 * Runs final caption segments one at a time through a single background worker that reads an
 * unbounded channel, so callers can submit concurrently but providers see one request at a time.
 * For each request the worker tries the primary provider. After enough primary failures that allow
 * fallback, the shared status switches to the fallback provider and sets a time to probe the
 * primary again. Until then, requests go straight to the fallback. A successful probe restores the
 * primary, and a failed one reschedules the probe. Disposal closes the queue, cancels the worker,
 * answers pending requests as cancelled and disposes both providers.
 */
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using System.Threading.Channels;

namespace LiveCaptionsTranslator.translation;

public sealed class TranslationCoordinator : ITranslationProvider, IAsyncDisposable
{
    private readonly ITranslationProvider primary;
    private readonly ITranslationProvider fallback;
    private readonly TimeProvider clock;
    private readonly TimeSpan primaryProbeInterval;
    private readonly int failuresBeforeFallback;
    private readonly Channel<WorkItem> queue;
    private readonly CancellationTokenSource shutdown = new();
    private readonly Task worker;
    /// <summary>
    /// Replaced as a whole, never mutated in place. Only the worker loop and DisposeAsync write it,
    /// always through SetStatus, so each change also raises StatusChanged.
    /// </summary>
    private TranslationCoordinatorStatus status;
    private bool disposed;
    /// <summary>
    /// Counts primary failures that allow fallback. It resets only when the primary succeeds, so it
    /// keeps growing across failed probes.
    /// </summary>
    private int primaryFailures;

    public TranslationCoordinator(
        ITranslationProvider primary,
        ITranslationProvider fallback,
        TimeSpan? primaryProbeInterval = null,
        int failuresBeforeFallback = 2,
        TimeProvider? clock = null)
    {
        // Zero or a negative value would make the threshold comparison meaningless, so it is
        // rejected up front.
        if (failuresBeforeFallback < 1)
            throw new ArgumentOutOfRangeException(nameof(failuresBeforeFallback));

        this.primary = primary;
        this.fallback = fallback;
        this.clock = clock ?? TimeProvider.System;
        this.primaryProbeInterval = primaryProbeInterval ?? TimeSpan.FromSeconds(60);
        this.failuresBeforeFallback = failuresBeforeFallback;
        // SingleReader holds because only the worker loop reads, while any number of callers may
        // write. Continuations are not run inline on the writer's thread.
        queue = Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        status = new TranslationCoordinatorStatus(
            TranslationCoordinatorState.Primary,
            primary.Name,
            0,
            null,
            null);
        // Started last, after the queue, status and providers are assigned, because the loop reads
        // them as soon as it runs.
        worker = ProcessQueueAsync();
    }

    public string Name => $"ECHO({primary.Name}/{fallback.Name})";
    public TranslationCoordinatorStatus Status => status;
    public event Action<TranslationCoordinatorStatus>? StatusChanged;

    public Task<TranslationResult> TranslateAsync(
        CaptionSegment segment,
        IReadOnlyList<CaptionSegment> context,
        CancellationToken cancellationToken = default)
    {
        // Convenience overload that wraps the segment and context in a request with fixed values
        // for every other field, targeting Chinese.
        return TranslateAsync(
            new TranslationRequest(
                segment,
                context,
                "zh-CN",
                null,
                null,
                TranslationDirection.TeammateToChinese,
                "valorant",
                "",
                "qwen3.7-flash",
                true,
                false,
                0.1,
                "",
                true,
                true,
                true,
                45,
                "",
                null,
                null,
                "",
                null),
            cancellationToken);
    }

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        // Interim (non-final) segments are answered immediately with a Cancelled error and never
        // reach a provider.
        if (!request.Segment.IsFinal)
        {
            return new TranslationResult(
                request.SourceText,
                string.Empty,
                Name,
                TimeSpan.Zero,
                TranslationError.Cancelled,
                "临时字幕不进入翻译队列。");
        }
        // Source text already in a language starting with "zh" is echoed back as its own
        // translation without queuing.
        if (request.SourceLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return new TranslationResult(
                request.SourceText,
                request.SourceText,
                "直接显示",
                TimeSpan.Zero,
                TranslationError.None);

        // Continuations run asynchronously, so TrySetResult in the worker never runs the caller's
        // code inline and stalls the queue.
        var completion = new TaskCompletionSource<TranslationResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await queue.Writer.WriteAsync(new WorkItem(request, completion), cancellationToken);
        // Caller cancellation only stops this wait. An item already queued is still processed, and
        // its result is discarded.
        return await completion.Task.WaitAsync(cancellationToken);
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            // The shutdown token ends the enumeration with OperationCanceledException, which the
            // outer catch handles.
            await foreach (var item in queue.Reader.ReadAllAsync(shutdown.Token))
            {
                TranslationResult result;
                try
                {
                    result = await TranslateOneAsync(item.Request, shutdown.Token);
                }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
                {
                    // An item in flight at shutdown is answered as cancelled rather than faulted.
                    // Any other exception becomes a Provider error, so the loop keeps running.
                    result = Cancelled(item.Request);
                }
                catch (Exception ex)
                {
                    result = new TranslationResult(
                        item.Request.SourceText,
                        string.Empty,
                        Name,
                        TimeSpan.Zero,
                        TranslationError.Provider,
                        ex.Message);
                }
                item.Completion.TrySetResult(result);
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            // Items still queued at shutdown are answered here, so no caller waits forever on a
            // completion that is never set.
            while (queue.Reader.TryRead(out var item))
                item.Completion.TrySetResult(Cancelled(item.Request));
        }
    }

    private async Task<TranslationResult> TranslateOneAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        // True in LocalFallback or ProbingPrimary. A probe is due when the primary route is
        // active, when no probe time is set, or when that time has passed.
        var localRouteActive = status.State != TranslationCoordinatorState.Primary;
        var shouldProbe = !localRouteActive ||
                          !status.NextPrimaryProbeAt.HasValue ||
                          now >= status.NextPrimaryProbeAt.Value;
        if (shouldProbe)
        {
            // Only the LocalFallback to ProbingPrimary transition is announced. In Primary state
            // the attempt is an ordinary request.
            if (status.State == TranslationCoordinatorState.LocalFallback)
            {
                SetStatus(status with
                {
                    State = TranslationCoordinatorState.ProbingPrimary,
                    ActiveProvider = primary.Name,
                    Message = "正在检测云翻译是否恢复。"
                });
            }

            TranslationResult primaryResult;
            try
            {
                primaryResult = await primary.TranslateAsync(request, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                primaryResult = new TranslationResult(
                    request.SourceText,
                    string.Empty,
                    primary.Name,
                    TimeSpan.Zero,
                    TranslationError.Provider,
                    ex.Message);
            }
            if (primaryResult.IsSuccess)
            {
                primaryFailures = 0;
                var recovered = status.State == TranslationCoordinatorState.ProbingPrimary;
                SetStatus(new TranslationCoordinatorStatus(
                    TranslationCoordinatorState.Primary,
                    primary.Name,
                    0,
                    null,
                    recovered ? "云翻译已恢复。" : null));
                return primaryResult;
            }
            // Errors outside the four fallback kinds are returned as they are, without counting or
            // trying the fallback.
            if (!CanFallback(primaryResult.Error))
                return primaryResult;

            primaryFailures++;
            // With the default threshold of 2, the first failure keeps Primary state but still
            // serves this request from the fallback. The second switches to LocalFallback with a
            // probe time 60 s later. A failed probe switches back at once, whatever the count.
            if (status.State == TranslationCoordinatorState.ProbingPrimary ||
                primaryFailures >= failuresBeforeFallback)
            {
                SetStatus(new TranslationCoordinatorStatus(
                    TranslationCoordinatorState.LocalFallback,
                    fallback.Name,
                    primaryFailures,
                    clock.GetUtcNow() + primaryProbeInterval,
                    "云翻译不可用，已切换到本地翻译。"));
            }
            var fallbackResult = await fallback.TranslateAsync(request, cancellationToken);
            return MarkFallback(fallbackResult, primary.Name, primaryResult.ErrorMessage ?? string.Empty);
        }

        // Between probes, the fallback handles the request directly and the primary is not
        // contacted.
        return await fallback.TranslateAsync(request, cancellationToken);
    }

    private void SetStatus(TranslationCoordinatorStatus value)
    {
        status = value;
        StatusChanged?.Invoke(value);
    }

    private static bool CanFallback(TranslationError error)
    {
        // Only these four errors let a request move on to the fallback provider.
        return error is TranslationError.Network or
            TranslationError.RateLimited or
            TranslationError.InvalidResponse or
            TranslationError.Provider;
    }

    private static TranslationResult MarkFallback(
        TranslationResult result,
        string primaryProvider,
        string primaryFailure)
    {
        if (result.IsSuccess)
        {
            return result with
            {
                UsedFallback = true,
                PrimaryProvider = primaryProvider
            };
        }

        // Keeps only the non-blank parts, each with its label, joined by a full-width semicolon. A
        // primary message "timeout" with a blank local message gives just the labelled cloud part.
        // If both are blank, the result is an empty string.
        var combinedError = string.Join(
            "；",
            new[]
            {
                string.IsNullOrWhiteSpace(primaryFailure)
                    ? null
                    : "云端：" + primaryFailure,
                string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? null
                    : "本地：" + result.ErrorMessage
            }.Where(value => value != null));
        return result with
        {
            UsedFallback = true,
            PrimaryProvider = primaryProvider,
            ErrorMessage = combinedError
        };
    }

    private TranslationResult Cancelled(TranslationRequest request)
    {
        return new TranslationResult(
            request.SourceText,
            string.Empty,
            Name,
            TimeSpan.Zero,
            TranslationError.Cancelled,
            "翻译调度器已停止。");
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, so the providers are disposed only once.
        if (disposed)
            return;
        disposed = true;
        // The writer is completed before cancelling, so later writes fail instead of adding items
        // the worker will never read.
        queue.Writer.TryComplete();
        shutdown.Cancel();
        try
        {
            await worker;
        }
        catch (OperationCanceledException)
        {
            // 正常停止
        }
        shutdown.Dispose();
        // Stopped is announced only after the worker has finished, so no later status change from
        // the worker can overwrite it.
        SetStatus(new TranslationCoordinatorStatus(
            TranslationCoordinatorState.Stopped,
            string.Empty,
            0,
            null,
            null));
        if (primary is IAsyncDisposable asyncPrimary)
            await asyncPrimary.DisposeAsync();
        else if (primary is IDisposable primaryDisposable)
            primaryDisposable.Dispose();
        // When the same instance serves as both primary and fallback, it is disposed only once.
        if (!ReferenceEquals(primary, fallback))
        {
            if (fallback is IAsyncDisposable asyncFallback)
                await asyncFallback.DisposeAsync();
            else if (fallback is IDisposable fallbackDisposable)
                fallbackDisposable.Dispose();
        }
    }

    private sealed record WorkItem(
        TranslationRequest Request,
        TaskCompletionSource<TranslationResult> Completion);
}
