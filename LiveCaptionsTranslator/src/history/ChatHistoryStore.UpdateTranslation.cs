/*
 * Saves a finished or failed translation onto one stored chat segment in SQLite and returns the
 * row as re-read afterwards. When a processing trace is supplied, it is first merged with the
 * trace already stored, so that TTS text, timings and snapshots recorded earlier are kept.
 * Initialization runs first, then the gate semaphore is held for the read, the update, the re-read
 * and the "translation_completed" event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
    /// <summary>
    /// Returns null when no row matches the session, the segment and, if given, the expected
    /// revision. Otherwise it returns the record read back after the update.
    /// </summary>
    public async Task<ChatRecord?> UpdateTranslationAsync(
        string sessionId,
        string segmentId,
        long? expectedRevision,
        string translatedText,
        string? finalOriginal,
        string? pronunciationText,
        string? translationProvider,
        long translationLatencyMs,
        ChatTranslationStatus status,
        string? errorCode,
        string? errorMessage,
        ChatProcessingTrace? processingTrace = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentId);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Only this wait sits outside the try, so a cancelled wait never reaches the Release in
        // the finally block.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            if (processingTrace is not null)
            {
                // The current row is read on the same connection while the gate is held, so
                // nothing can change it between this merge and the UPDATE below.
                var existing = await FindRecordAsync(
                    connection,
                    sessionId,
                    segmentId,
                    cancellationToken).ConfigureAwait(false);
                var existingTrace = existing?.ProcessingTrace;
                // Merging happens only when a stored trace exists and the revision matches or none
                // was given. With no stored trace, the incoming trace is written unchanged. On a
                // revision mismatch the UPDATE matches no row anyway.
                if (existingTrace is not null &&
                    (!expectedRevision.HasValue || existing!.Revision == expectedRevision.Value))
                {
                    // Copying the incoming stage statuses into a new case-insensitive dictionary
                    // lets the stored TTS status be added without changing the caller's
                    // dictionary.
                    var mergedStageStatuses = new Dictionary<string, string>(
                        processingTrace.RequestSnapshotStageStatuses ??
                            new Dictionary<string, string>(),
                        StringComparer.OrdinalIgnoreCase);
                    var existingStageStatuses = existingTrace.RequestSnapshotStageStatuses ??
                        new Dictionary<string, string>();
                    var incomingDurations = processingTrace.Durations ??
                        new ChatProcessingDurations();
                    var existingDurations = existingTrace.Durations ??
                        new ChatProcessingDurations();
                    // These are the TTS snapshots already stored on the record,
                    // filtered to the "tts" stage so they are carried over into the new trace.
                    var existingTtsSnapshots = (existingTrace.RequestSnapshots ??
                            Array.Empty<ModelRequestSnapshot>())
                        .Where(snapshot => snapshot.Stage == "tts")
                        .ToArray();
                    // A stored TTS status wins only when it is one of these two values. For
                    // example, stored "captured" with incoming "pending" keeps "captured".
                    if (existingStageStatuses.TryGetValue("tts", out var existingTtsStatus) &&
                        (existingTtsStatus == "captured" ||
                         existingTtsStatus == "not_sent_or_failed_before_request_capture"))
                    {
                        mergedStageStatuses["tts"] = existingTtsStatus;
                    }
                    // ChatMetadata is enriched from the stored value only for ScreenChat records.
                    // A non-blank stored TtsText wins. TTS durations take the larger value, so
                    // incoming 0 with stored 850 gives 850. The first-translation timings use the
                    // incoming value unless it is null. Stored "tts" snapshots are appended to the
                    // incoming ones, and whenever any exist the status becomes "captured".
                    processingTrace = processingTrace with
                    {
                        ChatMetadata = existing!.AudioSource == "ScreenChat"
                            ? existingTrace.ChatMetadata?.EnrichWith(processingTrace.ChatMetadata) ?? processingTrace.ChatMetadata
                            : processingTrace.ChatMetadata,
                        TtsText = string.IsNullOrWhiteSpace(existingTrace.TtsText)
                            ? processingTrace.TtsText
                            : existingTrace.TtsText,
                        Durations = incomingDurations with
                        {
                            TtsGenerationMs = Math.Max(
                                incomingDurations.TtsGenerationMs,
                                existingDurations.TtsGenerationMs),
                            TtsPlaybackMs = Math.Max(
                                incomingDurations.TtsPlaybackMs,
                                existingDurations.TtsPlaybackMs),
                            SpeechToFirstTranslationMs = incomingDurations.SpeechToFirstTranslationMs ??
                                existingDurations.SpeechToFirstTranslationMs,
                            KeyReleaseToFirstPlaybackMs = incomingDurations.KeyReleaseToFirstPlaybackMs ??
                                existingDurations.KeyReleaseToFirstPlaybackMs
                        },
                        RequestSnapshots = ModelRequestSnapshot.AppendBounded(
                            processingTrace.RequestSnapshots ?? Array.Empty<ModelRequestSnapshot>(),
                            existingTtsSnapshots),
                        RequestSnapshotStatus = existingTtsSnapshots.Length > 0
                            ? "captured"
                            : processingTrace.RequestSnapshotStatus,
                        RequestSnapshotStageStatuses = mergedStageStatuses
                    };
                }
            }
            await using (var command = connection.CreateCommand())
            {
                // An empty $finalOriginal keeps the existing SourceText, and a NULL trace JSON
                // keeps the stored trace. A NULL $expectedRevision switches off the revision
                // check.
                command.CommandText = @"UPDATE ChatRecords
SET SourceText = CASE WHEN $finalOriginal <> '' THEN $finalOriginal ELSE SourceText END,
    TranslatedText = $translatedText,
    PronunciationText = $pronunciationText,
    TranslationProvider = $provider,
    TranslationLatencyMs = $latency,
    TranslationStatus = $status,
    ErrorCode = $errorCode,
    ErrorMessage = $errorMessage,
    ProcessingTraceJson = COALESCE($processingTraceJson, ProcessingTraceJson)
WHERE SessionId = $sessionId
  AND SegmentId = $segmentId
  AND ($expectedRevision IS NULL OR Revision = $expectedRevision);";
                // Null text arguments become empty strings. A null finalOriginal therefore reaches
                // the CASE as '' and leaves SourceText unchanged.
                command.Parameters.AddWithValue("$translatedText", translatedText ?? "");
                command.Parameters.AddWithValue("$finalOriginal", finalOriginal ?? "");
                command.Parameters.AddWithValue("$pronunciationText", pronunciationText ?? "");
                command.Parameters.AddWithValue("$provider", translationProvider ?? "");
                command.Parameters.AddWithValue("$latency", translationLatencyMs);
                command.Parameters.AddWithValue("$status", status.ToString());
                command.Parameters.AddWithValue("$errorCode", errorCode ?? "");
                // The error message passes through SanitizeDiagnostic before it is stored.
                command.Parameters.AddWithValue("$errorMessage", SanitizeDiagnostic(errorMessage ?? ""));
                // DBNull is sent when there is no trace, which lets the COALESCE keep the stored
                // JSON.
                command.Parameters.AddWithValue("$processingTraceJson",
                    processingTrace is null
                        ? DBNull.Value
                        : JsonSerializer.Serialize(processingTrace, JsonOptions));
                command.Parameters.AddWithValue("$sessionId", sessionId);
                command.Parameters.AddWithValue("$segmentId", segmentId);
                // Sending DBNull here makes "$expectedRevision IS NULL" true, so the update goes
                // ahead whatever the row's revision is.
                command.Parameters.AddWithValue("$expectedRevision", expectedRevision.HasValue ? expectedRevision.Value : DBNull.Value);
                // ProtectParameters runs after every parameter has been added, so it works on the
                // final values.
                HistoryFieldProtection.ProtectParameters(command);
                // No affected row means the segment is missing or its revision moved on. Null is
                // returned and no event is written.
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
                {
                    return null;
                }
            }
            // The row is read back so that the caller and the event see the columns the SQL kept,
            // such as SourceText and the trace.
            var updated = await FindRecordAsync(connection, sessionId, segmentId, cancellationToken).ConfigureAwait(false);
            if (updated is not null)
            {
                // The event is appended only when the re-read finds the row.
                await AppendJsonEventAsync("translation_completed", updated, cancellationToken).ConfigureAwait(false);
            }
            return updated;
        }
        finally
        {
            // The gate is released on every path, including exceptions and early returns.
            gate.Release();
        }
    }
}
