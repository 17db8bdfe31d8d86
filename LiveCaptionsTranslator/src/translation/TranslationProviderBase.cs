/*
 * Runs provider-specific translation through one shared pipeline. The pipeline times each request,
 * rejects blank input and blank output, and turns known exception types into failed
 * TranslationResult values carrying a TranslationError code instead of throwing. Derived providers
 * implement TranslateCoreAsync and may call RecordRequestSnapshot while it runs. The snapshot
 * travels through an AsyncLocal holder that TranslateAsync replaces before each core call, so it
 * ends up on the success or failure result. The default TranslateStreamAsync awaits TranslateAsync
 * and yields a single update.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Thrown by providers to report a specific error code; TranslateAsync catches it and copies Error
/// and Message into the failed result.
/// </summary>
public sealed class TranslationProviderException : Exception
{
    public TranslationProviderException(TranslationError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public TranslationError Error { get; }
}

public abstract class TranslationProviderBase : ITranslationProvider
{
    /// <summary>
    /// Holds a mutable holder rather than the snapshot itself, because a value assigned to an
    /// AsyncLocal inside an awaited async method does not flow back to the caller, while a change
    /// to the shared holder object does.
    /// </summary>
    private readonly AsyncLocal<RequestSnapshotHolder?> currentRequestSnapshot = new();

    private sealed class RequestSnapshotHolder
    {
        public ModelRequestSnapshot? Value { get; set; }
    }

    public abstract string Name { get; }

    protected abstract Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Convenience overload that always targets zh-CN in the TeammateToChinese direction.
    /// </summary>
    public Task<TranslationResult> TranslateAsync(
        CaptionSegment segment,
        IReadOnlyList<CaptionSegment> context,
        CancellationToken cancellationToken = default)
        => TranslateAsync(new TranslationRequest(
            segment,
            context,
            "zh-CN",
            Direction: TranslationDirection.TeammateToChinese),
            cancellationToken);

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Blank source text fails with zero latency and never reaches the provider.
        if (string.IsNullOrWhiteSpace(request.SourceText))
        {
            return Failure(request, TimeSpan.Zero, TranslationError.InvalidResponse, "原文为空。");
        }

        var started = Stopwatch.StartNew();
        // A fresh holder per call keeps a snapshot from an earlier request on this flow off this
        // result.
        currentRequestSnapshot.Value = new RequestSnapshotHolder();
        try
        {
            // The reply is trimmed, so whitespace-only output becomes an InvalidResponse failure
            // below.
            var text = (await TranslateCoreAsync(request, cancellationToken)).Trim();
            started.Stop();
            return string.IsNullOrWhiteSpace(text)
                ? Failure(request, started.Elapsed, TranslationError.InvalidResponse, "服务未返回译文。")
                : new TranslationResult(
                    request.SourceText,
                    text,
                    Name,
                    started.Elapsed,
                    RequestSnapshot: currentRequestSnapshot.Value?.Value);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token is reported as Cancelled.
            started.Stop();
            return Failure(request, started.Elapsed, TranslationError.Cancelled, "翻译请求已取消。");
        }
        catch (HttpRequestException exception)
        {
            started.Stop();
            return Failure(request, started.Elapsed, TranslationError.Network, exception.Message);
        }
        catch (TaskCanceledException exception)
        {
            // TaskCanceledException derives from OperationCanceledException, so one not caused by
            // the caller's token, such as an HttpClient timeout, skips the filter above and is
            // reported as Network.
            started.Stop();
            return Failure(request, started.Elapsed, TranslationError.Network, exception.Message);
        }
        catch (TranslationProviderException exception)
        {
            started.Stop();
            return Failure(request, started.Elapsed, exception.Error, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // Parse and state errors count as a bad response; any other exception type is not
            // caught and propagates to the caller.
            started.Stop();
            return Failure(request, started.Elapsed, TranslationError.InvalidResponse, exception.Message);
        }
    }

    /// <summary>
    /// Non-streaming fallback that yields exactly one update built from the whole result, including
    /// its error fields.
    /// </summary>
    public virtual async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var result = await TranslateAsync(request, cancellationToken);
        yield return new TranslationUpdate(
            request.Segment.Id,
            request.Segment.Revision,
            request.SourceText,
            result.TranslatedText,
            result.Provider,
            true,
            request.Segment.IsFinal,
            request.Direction,
            result.Latency,
            result.Error,
            result.ErrorMessage,
            RequestSnapshot: result.RequestSnapshot);
    }

    /// <summary>
    /// The last call within a request wins; outside a TranslateAsync flow a holder is created on
    /// demand.
    /// </summary>
    protected void RecordRequestSnapshot(ModelRequestSnapshot snapshot)
    {
        (currentRequestSnapshot.Value ??= new RequestSnapshotHolder()).Value = snapshot;
    }

    /// <summary>
    /// Failed results keep the source text, an empty translation and any snapshot already recorded.
    /// </summary>
    private TranslationResult Failure(
        TranslationRequest request,
        TimeSpan elapsed,
        TranslationError error,
        string message)
        => new(
            request.SourceText,
            string.Empty,
            Name,
            elapsed,
            error,
            message,
            RequestSnapshot: currentRequestSnapshot.Value?.Value);
}
