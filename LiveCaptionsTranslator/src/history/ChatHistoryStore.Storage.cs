using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
    /// <summary>
    /// The JSONL export sits beside the database; it is rebuilt from the database whenever rows
    /// are removed, so it never holds lines for deleted records.
    /// </summary>
    private string JsonlPath => Path.Combine(HistoryDirectory, "chat_history.jsonl");

    /// <summary>
    /// ReadWriteCreate creates the database file when it is absent. Every connection uses this same
    /// string, so all of them share the pool that DisposeAsync clears.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
        Mode = SqliteOpenMode.ReadWriteCreate
    }.ToString();

    /// <summary>
    /// Forwards with the arguments in a different order; expectedRevision, when set, guards the
    /// update against a newer revision.
    /// </summary>
    public Task<ChatRecord?> CompleteTranslationAsync(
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
        long? expectedRevision = null)
        => UpdateTranslationAsync(sessionId, segmentId, expectedRevision, translatedText,
            finalOriginal, pronunciationText, translationProvider, translationLatencyMs, status,
            errorCode, errorMessage, processingTrace, cancellationToken);

    /// <summary>
    /// Only the two latency values are added to the record's processing trace.
    /// </summary>
    public Task<ChatRecord?> UpdateInteractionLatencyAsync(
        string sessionId,
        string segmentId,
        long expectedRevision,
        long? speechToFirstTranslationMs,
        long? keyReleaseToFirstPlaybackMs,
        CancellationToken cancellationToken = default)
        => AppendProcessingTraceAsync(sessionId, segmentId, speechToFirstTranslationMs,
            keyReleaseToFirstPlaybackMs, expectedRevision, cancellationToken);

    /// <summary>
    /// The revision guard makes this a no-op when the newest record changed between the read and
    /// the delete.
    /// </summary>
    public async Task DeleteLastAsync(CancellationToken cancellationToken = default)
    {
        var last = await GetLastAsync(cancellationToken);
        if (last is not null)
        {
            await DeleteAsync(last.SessionId, last.SegmentId, cancellationToken, last.Revision);
        }
    }

    /// <summary>
    /// Removes every record and session, the JSONL export, the records' audio and the pre-privacy
    /// backups. Metadata stays, so the one-time migrations do not import the legacy file again.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Initialization runs before the gate is taken, because InitializeAsync waits for the same
        // gate and would never get it.
        await EnsureInitializedAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using (var command = connection.CreateCommand())
            {
                // Metadata is left out, so the migration flags survive a clear.
                command.CommandText = "DELETE FROM ChatRecords; DELETE FROM Sessions;";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (var compact = connection.CreateCommand())
            {
                // VACUUM drops the freed pages, and the checkpoints keep the removed rows from
                // lingering in the WAL.
                compact.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
                await compact.ExecuteNonQueryAsync(cancellationToken);
            }
            // With the tables empty this writes an empty export and deletes every other JSONL
            // file.
            await RebuildJsonlAsync(connection, cancellationToken);
            await associatedAudio.ClearAsync(cancellationToken);
            // Runs last, so if an earlier step throws, the backups remain.
            DeletePrivateMigrationBackup();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Waits for the operations in flight on this directory, then releases the pooled handles on
    /// the database file. The gate is shared with other stores and is not disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // No token: disposal waits for every operation in flight to finish.
        await gate.WaitAsync();
        try
        {
            // The connection is never opened; it only identifies the pool that belongs to this
            // connection string.
            using var connection = new SqliteConnection(ConnectionString);
            SqliteConnection.ClearPool(connection);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Created on every open, so a directory removed between calls is recreated.
        Directory.CreateDirectory(HistoryDirectory);
        var connection = new SqliteConnection(ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            // busy_timeout applies to a single connection, so it is set on every open; a locked
            // file is retried for up to 5000 ms.
            await using var command = connection.CreateCommand();
            // Another process such as an export may hold the file briefly.
            command.CommandText = "PRAGMA busy_timeout = 5000;";
            await command.ExecuteNonQueryAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // On failure the connection is disposed, so callers only ever receive an open
            // connection.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs once per store instance; the shared task ignores the caller's token so one cancelled
    /// caller does not cancel the others, and a failed or cancelled run is retried by the next
    /// call.
    /// </summary>
    private Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        lock (initializationSync)
        {
            // A run that completed successfully is reused; only a faulted or cancelled run is
            // started again.
            if (initialization is null || initialization.IsFaulted || initialization.IsCanceled)
            {
                initialization = InitializeAsync();
            }
            return initialization.WaitAsync(cancellationToken);
        }
    }

    private async Task InitializeAsync()
    {
        await gate.WaitAsync();
        try
        {
            // CancellationToken.None throughout, so no caller's cancellation can stop the schema
            // setup or a migration halfway.
            await using (var connection = await OpenAsync(CancellationToken.None))
            await using (var command = connection.CreateCommand())
            {
                // Every statement can run again safely: the tables and indexes are created only
                // when absent, and schema_version is overwritten with the current value.
                command.CommandText =
                    """
                    PRAGMA journal_mode = WAL;
                    CREATE TABLE IF NOT EXISTS Metadata (
                        Key TEXT PRIMARY KEY NOT NULL,
                        Value TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Sessions (
                        Id TEXT PRIMARY KEY NOT NULL,
                        StartedAtUtc INTEGER NOT NULL,
                        StartedAtLocal TEXT NOT NULL,
                        EndedAtUtc INTEGER NULL,
                        EndedAtLocal TEXT NULL
                    );
                    CREATE TABLE IF NOT EXISTS ChatRecords (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SessionId TEXT NOT NULL,
                        SegmentId TEXT NOT NULL,
                        Revision INTEGER NOT NULL DEFAULT 0,
                        TimestampUtc INTEGER NOT NULL,
                        TimestampLocal TEXT NOT NULL,
                        Speaker TEXT NOT NULL DEFAULT 'Unknown',
                        AudioSource TEXT NOT NULL DEFAULT '',
                        SourceDevice TEXT NOT NULL DEFAULT '',
                        SourceProcess TEXT NOT NULL DEFAULT '',
                        Language TEXT NOT NULL DEFAULT 'unknown',
                        TargetLanguage TEXT NOT NULL DEFAULT 'unknown',
                        TranslationDirection TEXT NOT NULL DEFAULT 'TeammateToChinese',
                        SourceText TEXT NOT NULL,
                        TranslatedText TEXT NOT NULL DEFAULT '',
                        PronunciationText TEXT NOT NULL DEFAULT '',
                        InstantEngine TEXT NOT NULL DEFAULT '',
                        RefinementEngine TEXT NOT NULL DEFAULT '',
                        TranslationProvider TEXT NOT NULL DEFAULT '',
                        RecognitionLatencyMs INTEGER NOT NULL DEFAULT 0,
                        TranslationLatencyMs INTEGER NOT NULL DEFAULT 0,
                        TtsLatencyMs INTEGER NOT NULL DEFAULT 0,
                        RecognitionWordTimingsJson TEXT NOT NULL DEFAULT '',
                        RecognitionEmotion TEXT NOT NULL DEFAULT '',
                        ProviderSpeakerId TEXT NOT NULL DEFAULT '',
                        GlossaryProfile TEXT NOT NULL DEFAULT '',
                        ErrorCode TEXT NOT NULL DEFAULT '',
                        ErrorMessage TEXT NOT NULL DEFAULT '',
                        UsedLocalFallback INTEGER NOT NULL DEFAULT 0,
                        TranslationStatus TEXT NOT NULL DEFAULT 'Waiting',
                        ProcessingTraceJson TEXT NULL,
                        UNIQUE (SessionId, SegmentId)
                    );
                    CREATE INDEX IF NOT EXISTS IX_ChatRecords_Time ON ChatRecords (TimestampUtc, Id);
                    CREATE INDEX IF NOT EXISTS IX_ChatRecords_Speaker_Time ON ChatRecords (Speaker, TimestampUtc, Id);
                    INSERT OR REPLACE INTO Metadata (Key, Value) VALUES ('schema_version', $version);
                    """;
                // Invariant culture keeps the stored version text independent of the machine's
                // locale.
                command.Parameters.AddWithValue("$version",
                    CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));
                await command.ExecuteNonQueryAsync();
            }
            // Encrypting the existing rows comes first: the legacy import writes protected rows,
            // which the field migration would otherwise encrypt a second time.
            await MigratePrivateFieldsAsync(CancellationToken.None);
            await MigrateLegacyDatabaseAsync(CancellationToken.None);
            // New clips are always written protected, so the records' older plain audio is
            // rewritten once, recorded by its own Metadata flag.
            await using (var connection = await OpenAsync(CancellationToken.None))
            await using (var marker = connection.CreateCommand())
            {
                marker.CommandText = "SELECT Value FROM Metadata WHERE Key = 'private_audio_v1';";
                // The scalar is null only while the flag row is missing. The flag is written after
                // the migration, so a failed migration is retried at the next initialization.
                if (await marker.ExecuteScalarAsync() is null)
                {
                    await associatedAudio.MigrateLegacyAudioAsync(CancellationToken.None);
                    marker.CommandText =
                        "INSERT OR REPLACE INTO Metadata (Key, Value) VALUES ('private_audio_v1', '1');";
                    await marker.ExecuteNonQueryAsync();
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the start time of an existing session; the end columns start out
    /// NULL.
    /// </summary>
    private static async Task EnsureSessionExistsAsync(
        SqliteConnection connection,
        DbTransaction transaction,
        ChatRecord record,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        // A session first seen through one of its records starts at that record's time.
        command.CommandText =
            """
            INSERT OR IGNORE INTO Sessions
                (Id, StartedAtUtc, StartedAtLocal, EndedAtUtc, EndedAtLocal)
            VALUES
                ($id, $startedUtc, $startedLocal, NULL, NULL);
            """;
        command.Parameters.AddWithValue("$id", record.SessionId);
        command.Parameters.AddWithValue("$startedUtc", ToUnixMilliseconds(record.TimestampUtc));
        // The round-trip "O" format keeps the local offset.
        command.Parameters.AddWithValue("$startedLocal", record.TimestampLocal.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false when the segment is already stored at the same or a newer revision; a newer
    /// final revision of a stored segment replaces its row and keeps its Id.
    /// </summary>
    private static async Task<bool> InsertRecordAsync(
        SqliteConnection connection,
        DbTransaction transaction,
        ChatRecord record,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        // On a conflict, an equal or lower revision updates nothing and the change count is 0. The
        // Id is not in the SET list, so a replaced row keeps its Id.
        command.CommandText =
            """
            INSERT INTO ChatRecords
                (SessionId, SegmentId, Revision, TimestampUtc, TimestampLocal, Speaker,
                 AudioSource, SourceDevice, SourceProcess, Language, TargetLanguage,
                 TranslationDirection, SourceText, TranslatedText, PronunciationText,
                 InstantEngine, RefinementEngine, TranslationProvider, RecognitionLatencyMs,
                 TranslationLatencyMs, TtsLatencyMs, RecognitionWordTimingsJson,
                 RecognitionEmotion, ProviderSpeakerId, GlossaryProfile, ErrorCode, ErrorMessage,
                 UsedLocalFallback, TranslationStatus, ProcessingTraceJson)
            VALUES
                ($sessionId, $segmentId, $revision, $timestampUtc, $timestampLocal, $speaker,
                 $audioSource, $sourceDevice, $sourceProcess, $language, $targetLanguage,
                 $translationDirection, $sourceText, $translatedText, $pronunciationText,
                 $instantEngine, $refinementEngine, $translationProvider, $recognitionLatencyMs,
                 $translationLatencyMs, $ttsLatencyMs, $recognitionWordTimingsJson,
                 $recognitionEmotion, $providerSpeakerId, $glossaryProfile, $errorCode, $errorMessage,
                 $usedLocalFallback, $translationStatus, $processingTraceJson)
            ON CONFLICT (SessionId, SegmentId) DO UPDATE SET
                Revision = excluded.Revision,
                TimestampUtc = excluded.TimestampUtc,
                TimestampLocal = excluded.TimestampLocal,
                Speaker = excluded.Speaker,
                AudioSource = excluded.AudioSource,
                SourceDevice = excluded.SourceDevice,
                SourceProcess = excluded.SourceProcess,
                Language = excluded.Language,
                TargetLanguage = excluded.TargetLanguage,
                TranslationDirection = excluded.TranslationDirection,
                SourceText = excluded.SourceText,
                TranslatedText = excluded.TranslatedText,
                PronunciationText = excluded.PronunciationText,
                InstantEngine = excluded.InstantEngine,
                RefinementEngine = excluded.RefinementEngine,
                TranslationProvider = excluded.TranslationProvider,
                RecognitionLatencyMs = excluded.RecognitionLatencyMs,
                TranslationLatencyMs = excluded.TranslationLatencyMs,
                TtsLatencyMs = excluded.TtsLatencyMs,
                RecognitionWordTimingsJson = excluded.RecognitionWordTimingsJson,
                RecognitionEmotion = excluded.RecognitionEmotion,
                ProviderSpeakerId = excluded.ProviderSpeakerId,
                GlossaryProfile = excluded.GlossaryProfile,
                ErrorCode = excluded.ErrorCode,
                ErrorMessage = excluded.ErrorMessage,
                UsedLocalFallback = excluded.UsedLocalFallback,
                TranslationStatus = excluded.TranslationStatus,
                ProcessingTraceJson = excluded.ProcessingTraceJson
            WHERE excluded.Revision > ChatRecords.Revision;
            """;
        command.Parameters.AddWithValue("$sessionId", record.SessionId);
        command.Parameters.AddWithValue("$segmentId", record.SegmentId);
        command.Parameters.AddWithValue("$revision", record.Revision);
        command.Parameters.AddWithValue("$timestampUtc", ToUnixMilliseconds(record.TimestampUtc));
        command.Parameters.AddWithValue("$timestampLocal", record.TimestampLocal.ToString("O"));
        command.Parameters.AddWithValue("$speaker", record.Speaker.ToString());
        // Null values become "" because these columns are NOT NULL.
        command.Parameters.AddWithValue("$audioSource", record.AudioSource ?? "");
        command.Parameters.AddWithValue("$sourceDevice", record.SourceDevice ?? "");
        command.Parameters.AddWithValue("$sourceProcess", record.SourceProcess ?? "");
        command.Parameters.AddWithValue("$language", record.Language ?? "");
        command.Parameters.AddWithValue("$targetLanguage", record.TargetLanguage ?? "");
        command.Parameters.AddWithValue("$translationDirection", record.TranslationDirection.ToString());
        command.Parameters.AddWithValue("$sourceText", record.SourceText);
        command.Parameters.AddWithValue("$translatedText", record.TranslatedText ?? "");
        command.Parameters.AddWithValue("$pronunciationText", record.PronunciationText ?? "");
        command.Parameters.AddWithValue("$instantEngine", record.InstantEngine ?? "");
        command.Parameters.AddWithValue("$refinementEngine", record.RefinementEngine ?? "");
        command.Parameters.AddWithValue("$translationProvider", record.TranslationProvider ?? "");
        command.Parameters.AddWithValue("$recognitionLatencyMs", record.RecognitionLatencyMs);
        command.Parameters.AddWithValue("$translationLatencyMs", record.TranslationLatencyMs);
        command.Parameters.AddWithValue("$ttsLatencyMs", record.TtsLatencyMs);
        // Null or empty timings are stored as "", the column default.
        command.Parameters.AddWithValue("$recognitionWordTimingsJson",
            record.WordTimings is { Count: > 0 } timings
                ? JsonSerializer.Serialize(timings, JsonOptions) : "");
        command.Parameters.AddWithValue("$recognitionEmotion", record.Emotion ?? "");
        command.Parameters.AddWithValue("$providerSpeakerId", record.ProviderSpeakerId ?? "");
        command.Parameters.AddWithValue("$glossaryProfile", record.GlossaryProfile ?? "");
        command.Parameters.AddWithValue("$errorCode", record.ErrorCode ?? "");
        command.Parameters.AddWithValue("$errorMessage", record.ErrorMessage ?? "");
        command.Parameters.AddWithValue("$usedLocalFallback", record.UsedLocalFallback ? 1 : 0);
        command.Parameters.AddWithValue("$translationStatus", record.TranslationStatus.ToString());
        // ProcessingTraceJson is the only nullable column, so a missing trace is stored as SQL
        // NULL.
        command.Parameters.AddWithValue("$processingTraceJson",
            record.ProcessingTrace is null
                ? DBNull.Value
                : JsonSerializer.Serialize(record.ProcessingTrace, JsonOptions));
        // Must come after every parameter is set, because it works on the command's parameters.
        HistoryFieldProtection.ProtectParameters(command);
        // The change count is 0 when the conflict update was skipped by its revision check.
        return await command.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    private async Task AppendJsonEventAsync(
        string eventType,
        ChatRecord record,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(HistoryDirectory);
        // UTF-8 without a BOM, one event per line; the file is created on the first append.
        await File.AppendAllTextAsync(JsonlPath, SerializeJsonEvent(eventType, record) + "\n",
            new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// Rewrites the export from the database, one "snapshot" line per record in time order, and
    /// removes every other JSONL file in the directory, since older exports held plain text.
    /// </summary>
    private async Task RebuildJsonlAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(HistoryDirectory);
        // A unique temporary name keeps concurrent rebuilds from writing to the same file. The
        // export is replaced only by the move, so it is never left half written.
        string temporary = JsonlPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM ChatRecords ORDER BY TimestampUtc, Id;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    await writer.WriteAsync(SerializeJsonEvent("snapshot", ReadRecord(reader)) + "\n");
                }
            }
            File.Move(temporary, JsonlPath, overwrite: true);
        }
        finally
        {
            // The temporary file remains only when something failed before the move.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        // Runs after the move. The export itself is kept, and the .tmp files do not match the
        // pattern.
        foreach (var file in Directory.EnumerateFiles(HistoryDirectory, "*.jsonl"))
        {
            if (!PathsEqual(file, JsonlPath))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// The pre-privacy backups hold the plain text of records that have since been deleted, so
    /// they go with them.
    /// </summary>
    private void DeletePrivateMigrationBackup()
    {
        // File.Delete throws when the directory is missing but not when only the file is missing,
        // hence this check.
        if (!Directory.Exists(HistoryDirectory))
        {
            return;
        }
        File.Delete(DatabasePath + ".preprivacy.enc");
        foreach (var backup in Directory.EnumerateFiles(HistoryDirectory, "*.jsonl.preprivacy.enc"))
        {
            File.Delete(backup);
        }
    }

    /// <summary>
    /// Text fields are stored with the same protection as the database columns; the metadata
    /// derived from the trace is left out, because it would repeat player names in clear text.
    /// </summary>
    private static string SerializeJsonEvent(string eventType, ChatRecord record)
    {
        var line = JsonSerializer.SerializeToNode(
            new ChatHistoryEvent(eventType, record, DateTimeOffset.UtcNow), JsonOptions)!.AsObject();
        var fields = line["record"]!.AsObject();
        fields.Remove("chatMetadata");
        // Each field is protected with the session, segment and column name of its database
        // column.
        foreach (var (property, column, value) in new (string, string, string)[]
        {
            ("sourceText", "SourceText", record.SourceText),
            ("translatedText", "TranslatedText", record.TranslatedText),
            ("pronunciationText", "PronunciationText", record.PronunciationText),
            ("sourceDevice", "SourceDevice", record.SourceDevice),
            ("sourceProcess", "SourceProcess", record.SourceProcess),
            ("providerSpeakerId", "ProviderSpeakerId", record.ProviderSpeakerId),
            ("glossaryProfile", "GlossaryProfile", record.GlossaryProfile),
            ("errorMessage", "ErrorMessage", record.ErrorMessage),
            ("wordTimings", "RecognitionWordTimingsJson",
                JsonSerializer.Serialize(record.WordTimings, JsonOptions)),
            ("processingTrace", "ProcessingTraceJson", record.ProcessingTrace is null
                ? "" : JsonSerializer.Serialize(record.ProcessingTrace, JsonOptions))
        })
        {
            // Null fields are protected as "".
            fields[property] = HistoryFieldProtection.Protect(
                value ?? "", record.SessionId, record.SegmentId, column);
        }
        return line.ToJsonString(JsonOptions);
    }
}
