/*
 * Translates caption segments so that only the newest submission keeps a live request. Each call
 * cancels the previous call's token and sends up to two earlier final segments as context.
 * Successful final segments are then kept as context for later calls. A per-id revision map drops
 * stale or repeated segments before any request starts.
 */
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.pipeline;

public sealed class CaptionPipeline : IAsyncDisposable
{
    private readonly ITranslationProvider provider;
    private CancellationTokenSource? activeRequest;
    private readonly object gate = new();
    private readonly Queue<CaptionSegment> context = new();
    private readonly Dictionary<string, long> revisions = [];

    public CaptionPipeline(ITranslationProvider provider) => this.provider = provider;

    public async Task<TranslationResult?> SubmitAsync(CaptionSegment segment, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(segment.Text)) return null;
        CancellationTokenSource turn;
        CaptionSegment[] prior;
        lock (gate)
        {
            // A revision at or below the stored one for the same id returns null. For example,
            // with 3 stored, an incoming 3 is dropped and an incoming 4 proceeds.
            if (revisions.TryGetValue(segment.Id, out var r) && r >= segment.Revision) return null;
            revisions[segment.Id] = segment.Revision;
            // Cancelling here makes the older in-flight translation see its token cancelled, so
            // only this call's token stays uncancelled.
            activeRequest?.Cancel(); activeRequest?.Dispose();
            activeRequest = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            turn = activeRequest;
            prior = context.TakeLast(2).ToArray();
        }
        var result = await provider.TranslateAsync(segment, prior, turn.Token);
        // Only successful final segments join the context, which is then trimmed to the two most
        // recent.
        if (result.IsSuccess && segment.IsFinal) lock (gate) { context.Enqueue(segment); while (context.Count > 2) context.Dequeue(); }
        return result;
    }

    public ValueTask DisposeAsync()
    {
        lock (gate) { activeRequest?.Cancel(); activeRequest?.Dispose(); activeRequest = null; }
        return ValueTask.CompletedTask;
    }
}
