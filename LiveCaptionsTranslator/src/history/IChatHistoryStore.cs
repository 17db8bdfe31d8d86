/*
 * Defines how chat records are stored per session. A session is started and ended, and a
 * recognized record is inserted. Translation, TTS, latency and metadata results are then written
 * onto that record, which is found by its session id plus segment id. Reads either page backwards
 * from a time and id cursor or go by page number with search text. Several writes take an optional
 * expected revision and return the updated record, or null.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.history;

/// <summary>
/// Implementations are released through DisposeAsync, so keep one in an await using or dispose it
/// on shutdown.
/// </summary>
public interface IChatHistoryStore : IAsyncDisposable
{
    string HistoryDirectory { get; }

    string DatabasePath { get; }

    Task<ChatSession> StartSessionAsync(CancellationToken cancellationToken = default);

    Task EndSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    Task<bool> InsertRecognizedAsync(
        ChatRecord record,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The parameters after cancellationToken are optional as well, so a caller that sets
    /// pronunciationText, finalOriginal, processingTrace or expectedRevision without passing a
    /// token must name them.
    /// </summary>
    Task<ChatRecord?> CompleteTranslationAsync(
        string sessionId,
        string segmentId,
        string translatedText,
        string translationProvider,
        long translationLatencyMs,
        ChatTranslationStatus status,
        string errorCode = "",
        string errorMessage = "",
        CancellationToken cancellationToken = default,
        string pronunciationText = "",
        string finalOriginal = "",
        ChatProcessingTrace? processingTrace = null,
        long? expectedRevision = null);

    Task<ChatRecord?> UpdateTtsLatencyAsync(
        string sessionId,
        string segmentId,
        long ttsLatencyMs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// requestSnapshots comes after the token, so it must be passed by name when the token is left
    /// at its default.
    /// </summary>
    Task<ChatRecord?> UpdateTtsTraceAsync(
        string sessionId,
        string segmentId,
        string ttsText,
        long generationMs,
        long playbackMs,
        long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ModelRequestSnapshot>? requestSnapshots = null);

    /// <summary>
    /// The cursor is a nullable timestamp and id pair, unlike SearchAsync, which pages by page
    /// number.
    /// </summary>
    Task<ChatHistoryPage> LoadBeforeAsync(
        DateTimeOffset? beforeUtc,
        long? beforeId,
        int pageSize,
        ChatSpeaker? speaker = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other update methods, this one requires expectedRevision.
    /// </summary>
    Task<ChatRecord?> UpdateInteractionLatencyAsync(
        string sessionId,
        string segmentId,
        long expectedRevision,
        long? speechToFirstTranslationMs,
        long? keyReleaseToFirstPlaybackMs,
        CancellationToken cancellationToken = default);

    Task<ChatRecord?> UpdateChatMetadataAsync(
        string sessionId,
        string segmentId,
        ScreenChatMetadata metadata,
        CancellationToken cancellationToken = default);

    Task<bool> AppendFinalAsync(
        ChatRecord record,
        CancellationToken cancellationToken = default);

    Task<ChatHistoryPage> SearchAsync(
        int page,
        int pageSize,
        string searchText = "",
        CancellationToken cancellationToken = default);

    Task<ChatRecord?> GetLastAsync(CancellationToken cancellationToken = default);

    Task<ChatRecord?> GetAsync(
        string sessionId,
        string segmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 加载同一会话中指定反馈记录前后的少量消息。
    /// </summary>
    Task<IReadOnlyList<ChatRecord>> LoadFeedbackContextAsync(
        string sessionId,
        string segmentId,
        DateTimeOffset timestampUtc,
        TimeSpan window,
        int recordsPerSide = 2,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        string sessionId,
        string segmentId,
        CancellationToken cancellationToken = default,
        long? expectedRevision = null);

    Task DeleteLastAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
