/*
 * Stores caption chat sessions and records in a SQLite database under a history directory, with a
 * per-directory audio store kept alongside. Each public operation first awaits
 * EnsureInitializedAsync, then holds the shared gate semaphore while it opens a new connection,
 * runs parameterized SQL and releases the gate in finally. Trace updates are read-modify-write:
 * the row is fetched, its ProcessingTrace is merged with the new values and serialized back to
 * JSON, the write is guarded by the row's Revision, and the row is then read again to be returned.
 * A delete also rebuilds the JSONL log, removes the record's audio and deletes the migration
 * backup. The read methods page backwards by keyset, search by page, and collect neighbouring
 * records around a segment.
 */
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
    public const int CurrentSchemaVersion = 7;

    /// <summary>
    /// Serializes database work for every store whose directory normalizes to the same path,
    /// because it comes from DirectoryGates keyed by HistoryDirectory; each public method takes it
    /// after initialization and releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim gate;
    private readonly object initializationSync = new();
    private readonly string legacyDatabasePath;
    private readonly CaptionAudioStore associatedAudio;
    private Task? initialization;

    public static string DefaultHistoryDirectory => EchoAppData.PathFor("history");
    public string HistoryDirectory { get; }
    public string DatabasePath { get; }

    public ChatHistoryStore(
        string? historyDirectory = null,
        string? legacyDatabasePath = null)
    {
        // The full path with no trailing separator gives "dir" and "dir\" the same gate key and
        // the same DatabasePath.
        HistoryDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            historyDirectory ?? DefaultHistoryDirectory));
        // GetOrAdd returns the semaphore already stored for this directory, so a second store on
        // the same folder waits on the same one-slot gate.
        gate = DirectoryGates.GetOrAdd(HistoryDirectory, _ => new SemaphoreSlim(1, 1));
        DatabasePath = Path.Combine(HistoryDirectory, "chat_history.db");
        // With no directory argument, the audio store gets a null path. With an explicit
        // directory, it gets the "audio" subfolder. Both use DefaultMaxBytes.
        associatedAudio = historyDirectory == null
            ? new CaptionAudioStore(null, CaptionAudioStore.DefaultMaxBytes)
            : new CaptionAudioStore(Path.Combine(HistoryDirectory, "audio"),
                CaptionAudioStore.DefaultMaxBytes);
        // GetFullPath resolves the default relative name against the current directory at
        // construction time, so a later change of working directory does not move it.
        this.legacyDatabasePath = legacyDatabasePath == null
            ? Path.GetFullPath("translation_history.db")
            : Path.GetFullPath(legacyDatabasePath);
    }

    /// <summary>
    /// Creates a session with a 32-character hyphenless GUID id. Its start time is stored twice, as
    /// Unix milliseconds UTC and as a round-trip "O" local string, and the end columns stay NULL
    /// until EndSessionAsync sets them.
    /// </summary>
    public async Task<ChatSession> StartSessionAsync(
        CancellationToken cancellationToken = default)
    {
        // As in every public method here, initialization is awaited before the gate is taken.
        await EnsureInitializedAsync(cancellationToken);
        var utc = DateTimeOffset.UtcNow;
        var session = new ChatSession(Guid.NewGuid().ToString("N"), utc,
            utc.ToLocalTime(), null, null);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A fresh connection is opened per call and disposed inside the try, before the gate
            // is released.
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO Sessions
                    (Id, StartedAtUtc, StartedAtLocal, EndedAtUtc, EndedAtLocal)
                VALUES
                    ($id, $startedUtc, $startedLocal, NULL, NULL);
                """;
            command.Parameters.AddWithValue("$id", session.Id);
            command.Parameters.AddWithValue("$startedUtc",
                ToUnixMilliseconds(session.StartedAtUtc));
            command.Parameters.AddWithValue("$startedLocal",
                session.StartedAtLocal.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { gate.Release(); }
        return session;
    }

    /// <summary>
    /// Rows affected are not checked, so an unknown id updates nothing and raises no error. A
    /// repeated call overwrites the earlier end time.
    /// </summary>
    public async Task EndSessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        await EnsureInitializedAsync(cancellationToken);
        var utc = DateTimeOffset.UtcNow;
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE Sessions
                SET EndedAtUtc = $endedUtc, EndedAtLocal = $endedLocal
                WHERE Id = $id;
                """;
            command.Parameters.AddWithValue("$id", sessionId);
            command.Parameters.AddWithValue("$endedUtc", ToUnixMilliseconds(utc));
            command.Parameters.AddWithValue("$endedLocal",
                utc.ToLocalTime().ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Delegates to InsertRecognizedAsync and returns its result unchanged.
    /// </summary>
    public async Task<bool> AppendFinalAsync(
        ChatRecord record,
        CancellationToken cancellationToken = default)
        => await InsertRecognizedAsync(record, cancellationToken);

    /// <summary>
    /// Returns null when the record is missing, is not a "ScreenChat" record, the merge changes
    /// nothing, or the revision-guarded update touches no row. Otherwise it returns the reread
    /// record.
    /// </summary>
    public async Task<ChatRecord?> UpdateChatMetadataAsync(
        string sessionId,
        string segmentId,
        ScreenChatMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            var existing = await FindRecordAsync(connection, sessionId, segmentId, cancellationToken);
            if (existing == null || existing.AudioSource != "ScreenChat")
            {
                return null;
            }

            var currentTrace = existing.ProcessingTrace ?? new();
            // New metadata is merged into any stored metadata with EnrichWith. When none is
            // stored, the new metadata is used as is.
            var mergedMetadata = currentTrace.ChatMetadata?.EnrichWith(metadata) ?? metadata;
            // If the merged value compares equal (==) to the stored metadata, nothing is written.
            if (mergedMetadata == currentTrace.ChatMetadata)
            {
                return null;
            }
            await using var command = connection.CreateCommand();
            // The Revision condition makes the write apply only if the row still has the revision
            // read above.
            command.CommandText =
                """
                UPDATE ChatRecords SET ProcessingTraceJson=$processingTraceJson, SourceDevice=$sourceDevice, ProviderSpeakerId=$providerSpeakerId WHERE SessionId=$sessionId AND SegmentId=$segmentId AND Revision=$revision
                """;
            command.Parameters.AddWithValue("$processingTraceJson",
                JsonSerializer.Serialize(currentTrace with { ChatMetadata = mergedMetadata }, JsonOptions));
            // The SourceDevice and ProviderSpeakerId columns mirror IdentityLabel and Player from
            // the merged metadata.
            command.Parameters.AddWithValue("$sourceDevice", mergedMetadata.IdentityLabel);
            command.Parameters.AddWithValue("$providerSpeakerId", mergedMetadata.Player);
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$segmentId", segmentId);
            command.Parameters.AddWithValue("$revision", existing.Revision);
            // Called after every parameter is added and just before execution, in the same order
            // as in UpdateTtsTraceAsync.
            HistoryFieldProtection.ProtectParameters(command);
            var updated = await command.ExecuteNonQueryAsync(cancellationToken) > 0;
            if (!updated)
            {
                return null;
            }

            // The row is read again so the caller and the "metadata_updated" JSON event see the
            // stored state. No event is written if the reread finds nothing.
            var updatedRecord = await FindRecordAsync(
                connection, sessionId, segmentId, cancellationToken);
            if (updatedRecord != null)
            {
                await AppendJsonEventAsync("metadata_updated", updatedRecord, cancellationToken);
            }
            return updatedRecord;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sends the latency as playback time with empty text and zero generation time. A value of 0 or
    /// less hits the guard and returns null. A positive value also marks the "tts" snapshot stage
    /// as not captured, because no snapshots are passed.
    /// </summary>
    public Task<ChatRecord?> UpdateTtsLatencyAsync(
        string sessionId,
        string segmentId,
        long ttsLatencyMs,
        CancellationToken cancellationToken = default)
    {
        return UpdateTtsTraceAsync(sessionId, segmentId, "",
            generationMs: 0, playbackMs: ttsLatencyMs,
            cancellationToken: cancellationToken);
    }

    public async Task<ChatRecord?> UpdateTtsTraceAsync(
        string sessionId, string segmentId, string ttsText,
        long generationMs, long playbackMs, long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ModelRequestSnapshot>? requestSnapshots = null)
    {
        // Blank ids, or a call carrying nothing (blank text and both durations 0 or less), return
        // null without touching the database. For example, text "", generation 0 and playback 120
        // proceeds.
        if (string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(segmentId) ||
            (string.IsNullOrWhiteSpace(ttsText) && generationMs <= 0 && playbackMs <= 0))
        {
            return null;
        }
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            var existing = await FindRecordAsync(connection, sessionId, segmentId,
                cancellationToken);
            // A revision mismatch is caught here before any write, and the SQL WHERE clause
            // repeats the same check.
            if (existing == null ||
                (expectedRevision.HasValue && existing.Revision != expectedRevision.Value))
                return null;
            var currentTrace = existing.ProcessingTrace ?? new();
            var durations = currentTrace.Durations ?? new();
            // Each field is replaced only by a meaningful value: non-blank text or a positive
            // duration. For example, stored generation 300 and playback 0, then a call with 0 and
            // 850, gives 300 and 850. Snapshots are appended through AppendBounded only when
            // supplied. The "tts" stage status is overwritten on every call: "captured" only for a
            // non-empty list, otherwise the not-sent status, even if an earlier call captured
            // snapshots.
            var finalTrace = currentTrace with
            {
                TtsText = string.IsNullOrWhiteSpace(ttsText) ? currentTrace.TtsText : ttsText,
                Durations = durations with
                {
                    TtsGenerationMs = generationMs > 0 ? generationMs : durations.TtsGenerationMs,
                    TtsPlaybackMs = playbackMs > 0 ? playbackMs : durations.TtsPlaybackMs
                },
                RequestSnapshots = requestSnapshots == null
                    ? currentTrace.RequestSnapshots
                    : ModelRequestSnapshot.AppendBounded(currentTrace.RequestSnapshots,
                        requestSnapshots),
                RequestSnapshotStageStatuses = MergeSnapshotStageStatuses(
                    currentTrace.RequestSnapshotStageStatuses ?? new Dictionary<string, string>(),
                    "tts", requestSnapshots is { Count: > 0 }
                        ? "captured" : "not_sent_or_failed_before_request_capture")
            };
            await using var command = connection.CreateCommand();
            // The TtsLatencyMs column changes only for a positive playback value, matching
            // Durations.TtsPlaybackMs in the trace.
            command.CommandText =
                """
                UPDATE ChatRecords
                SET TtsLatencyMs = CASE
                        WHEN $playbackMs > 0 THEN $playbackMs
                        ELSE TtsLatencyMs
                    END,
                    ProcessingTraceJson = $processingTraceJson
                WHERE SessionId = $sessionId
                  AND SegmentId = $segmentId
                  AND ($expectedRevision IS NULL OR Revision = $expectedRevision);
                """;
            command.Parameters.AddWithValue("$playbackMs", playbackMs);
            command.Parameters.AddWithValue("$processingTraceJson",
                JsonSerializer.Serialize(finalTrace, JsonOptions));
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$segmentId", segmentId);
            // A null revision is sent as DBNull, so "$expectedRevision IS NULL" is true and the
            // revision check is skipped.
            command.Parameters.AddWithValue("$expectedRevision",
                (object?)expectedRevision ?? DBNull.Value);
            HistoryFieldProtection.ProtectParameters(command);
            // Zero affected rows returns null. Otherwise the updated row is reread and returned.
            if (await command.ExecuteNonQueryAsync(cancellationToken) == 0) return null;
            return await FindRecordAsync(
                 connection, sessionId, segmentId, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Copies the entries into a new case-insensitive dictionary, so the input is left unmodified
    /// and a key such as "TTS" is replaced by stage. ToDictionary throws if the input holds two
    /// keys that differ only in case.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeSnapshotStageStatuses(
        IReadOnlyDictionary<string, string> existing, string stage, string status)
    {
        var result = existing.ToDictionary(item => item.Key, item => item.Value,
            StringComparer.OrdinalIgnoreCase);
        result[stage] = status;
        return result;
    }

    /// <summary>
    /// Returns up to recordsPerSide records on each side of the target, in chronological order,
    /// excluding the target segment itself. A blank session or a non-positive count returns empty
    /// without opening the database.
    /// </summary>
    public async Task<IReadOnlyList<ChatRecord>> LoadFeedbackContextAsync(
        string sessionId,
        string segmentId,
        DateTimeOffset timestampUtc,
        TimeSpan window,
        int recordsPerSide = 2,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || recordsPerSide <= 0)
        {
            return Array.Empty<ChatRecord>();
        }

        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // BETWEEN is inclusive at both ends. A negative window makes $from greater than $to,
            // so nothing matches.
            command.CommandText =
                """
                SELECT * FROM ChatRecords
                WHERE SessionId = $sessionId
                  AND TimestampUtc BETWEEN $from AND $to
                ORDER BY TimestampUtc, Id;
                """;
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue(
                "$from", ToUnixMilliseconds(timestampUtc - window));
            command.Parameters.AddWithValue(
                "$to", ToUnixMilliseconds(timestampUtc + window));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var before = new List<ChatRecord>();
            var after = new List<ChatRecord>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var record = ReadRecord(reader);
                if (record.SegmentId == segmentId)
                {
                    continue;
                }
                // A record with exactly the target timestamp counts as "before". For example, with
                // 2 per side, 5 earlier matches and 1 later match, the result is the last 2
                // earlier records followed by the 1 later record.
                if (record.TimestampUtc <= timestampUtc)
                {
                    before.Add(record);
                }
                else
                {
                    after.Add(record);
                }
            }

            return before.TakeLast(recordsPerSide)
                .Concat(after.Take(recordsPerSide))
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Deletes one record, and when expectedRevision is given, only at that revision. Only after a
    /// row is actually removed does it rebuild the JSONL file on the same connection, delete the
    /// record's audio and delete the private migration backup, all while still holding the gate.
    /// Otherwise it returns false with no side effects.
    /// </summary>
    public async Task<bool> DeleteAsync(
        string sessionId,
        string segmentId,
        CancellationToken cancellationToken = default,
        long? expectedRevision = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentId);
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                DELETE FROM ChatRecords
                WHERE SessionId = $sessionId
                  AND SegmentId = $segmentId
                  AND ($expectedRevision IS NULL OR Revision = $expectedRevision);
                """;
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$segmentId", segmentId);
            command.Parameters.AddWithValue(
                "$expectedRevision", (object?)expectedRevision ?? DBNull.Value);
            var deleted = await command.ExecuteNonQueryAsync(cancellationToken) > 0;
            if (deleted)
            {
                await RebuildJsonlAsync(connection, cancellationToken);
                await associatedAudio.DeleteRecordAsync(sessionId, segmentId, cancellationToken);
                DeletePrivateMigrationBackup();
            }
            return deleted;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Keyset paging from newest to oldest. The cursor applies only when both beforeUtc and
    /// beforeId are given. If the last row shown had timestamp T and Id 42, the next page holds
    /// rows older than T or at T with Id below 42, so equal timestamps are neither skipped nor
    /// repeated.
    /// </summary>
    public async Task<ChatHistoryPage> LoadBeforeAsync(
        DateTimeOffset? beforeUtc,
        long? beforeId,
        int pageSize,
        ChatSpeaker? speaker = null,
        CancellationToken cancellationToken = default)
    {
        if (pageSize < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            var hasCursor = beforeUtc.HasValue && beforeId.HasValue;
            command.CommandText =
                """
                SELECT *
                FROM ChatRecords
                WHERE ($speaker = '' OR Speaker = $speaker)
                  AND (
                    $hasCursor = 0
                    OR TimestampUtc < $beforeUtc
                    OR (TimestampUtc = $beforeUtc AND Id < $beforeId)
                  )
                ORDER BY TimestampUtc DESC, Id DESC
                LIMIT $limit;
                """;
            // An empty string disables the speaker filter. Otherwise the enum name is compared
            // with the Speaker column.
            command.Parameters.AddWithValue("$speaker", speaker?.ToString() ?? "");
            command.Parameters.AddWithValue("$hasCursor", hasCursor ? 1 : 0);
            // With no cursor, $hasCursor is 0 and short-circuits the condition, so these
            // long.MaxValue fillers are never compared.
            command.Parameters.AddWithValue(
                "$beforeUtc", beforeUtc.HasValue
                    ? ToUnixMilliseconds(beforeUtc.Value) : long.MaxValue);
            command.Parameters.AddWithValue("$beforeId", beforeId ?? long.MaxValue);
            command.Parameters.AddWithValue("$limit", pageSize);

            var records = new List<ChatRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                records.Add(ReadRecord(reader));
            }

            // The count uses the speaker filter but ignores the cursor, so it is the total for the
            // whole history. The returned page number is fixed at 1.
            await using var countCommand = connection.CreateCommand();
            countCommand.CommandText =
                """
                SELECT COUNT(*) FROM ChatRecords
                WHERE ($speaker = '' OR Speaker = $speaker);
                """;
            countCommand.Parameters.AddWithValue(
                "$speaker", speaker?.ToString() ?? "");
            var totalCount = Convert.ToInt32(
                await countCommand.ExecuteScalarAsync(cancellationToken),
                CultureInfo.InvariantCulture);
            return new ChatHistoryPage(records, totalCount, 1, pageSize);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Both search methods delegate to GetPageAsync. Here a null speaker means any speaker.
    /// </summary>
    public async Task<ChatHistoryPage> SearchAsync(
        int page,
        int pageSize,
        string searchText = "",
        CancellationToken cancellationToken = default)
        => await GetPageAsync(page, pageSize, null, searchText, cancellationToken);

    public async Task<ChatHistoryPage> SearchBySpeakerAsync(
        int page,
        int pageSize,
        string searchText,
        ChatSpeaker speaker,
        CancellationToken cancellationToken = default)
        => await GetPageAsync(
            page, pageSize, speaker, searchText, cancellationToken);

    /// <summary>
    /// Returns the newest record by timestamp, with Id breaking ties, or null when the table is
    /// empty.
    /// </summary>
    public async Task<ChatRecord?> GetLastAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT * FROM ChatRecords
                ORDER BY TimestampUtc DESC, Id DESC
                LIMIT 1;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken)
                ? ReadRecord(reader)
                : null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Unlike DeleteAsync, this method does not validate its ids. The lookup is left entirely to
    /// FindRecordAsync under the gate.
    /// </summary>
    public async Task<ChatRecord?> GetAsync(
        string sessionId,
        string segmentId,
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            return await FindRecordAsync(connection, sessionId, segmentId,
                cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }
}
