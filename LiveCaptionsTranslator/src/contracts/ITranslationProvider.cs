/*
 * Defines the provider contract: besides Name, only the segment-plus-context TranslateAsync has no
 * default body, the request overload forwards to it, and the streaming method wraps its result in
 * one completed update.
 */
using LiveCaptionsTranslator.models;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.contracts;

public interface ITranslationProvider
{
    string Name { get; }
    bool SupportsNativeStreaming => false;

    Task<TranslationResult> TranslateAsync(
        CaptionSegment segment,
        IReadOnlyList<CaptionSegment> context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only Segment and Context reach the three-argument overload; the streaming fallback reads
    /// SourceText and Direction from the request itself.
    /// </summary>
    Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken = default)
        => TranslateAsync(request.Segment, request.Context, cancellationToken);

    /// <summary>
    /// Fallback for providers without native streaming: awaits the whole translation, then yields
    /// exactly one update marked complete, with finality copied from the segment.
    /// </summary>
    async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // An exception or cancellation here ends the enumeration before anything is yielded.
        var result = await TranslateAsync(request, cancellationToken);
        yield return new(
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
}
