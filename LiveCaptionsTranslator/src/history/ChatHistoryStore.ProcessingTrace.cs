/*
 * Adds latency figures to a stored chat record, encrypts sensitive SQL parameters per record, and
 * decides whether a record matches a speaker. AppendProcessingTraceAsync checks its inputs, takes
 * the store's gate, loads the record and writes only when the caller's revision still matches.
 * ProtectParameters must run after the identity parameters are bound. It swaps each listed string
 * parameter for a prefixed Base64 value protected under a purpose built from session, segment and
 * column. Read rebuilds that purpose to reverse it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
    public async Task<ChatRecord?> AppendProcessingTraceAsync(
        string sessionId,
        string segmentId,
        long? speechToFirstTranslationMs,
        long? keyReleaseToFirstPlaybackMs,
        long expectedRevision,
        CancellationToken cancellationToken = default)
    {
        // Returns null without touching storage if either id is blank, both durations are absent,
        // or any given duration is negative.
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(segmentId)
            || !speechToFirstTranslationMs.HasValue && !keyReleaseToFirstPlaybackMs.HasValue
            || speechToFirstTranslationMs.HasValue && speechToFirstTranslationMs.Value < 0
            || keyReleaseToFirstPlaybackMs.HasValue && keyReleaseToFirstPlaybackMs.Value < 0)
            return null;
        await EnsureInitializedAsync(cancellationToken);
        // The gate serializes writers and is released in the finally block even when a step
        // throws.
        await gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            var record = await FindRecordAsync(connection, sessionId, segmentId, cancellationToken);
            // A stale expectedRevision yields null, so callers cannot update a record they have
            // not seen at its current revision.
            if (record is null || record.Revision != expectedRevision) return null;
            // Speech-to-translation is kept only for Teammate records not from "ScreenChat", and
            // key-release-to-playback only for Self records. For example, a Self record given both
            // values keeps only the key-release value.
            if (record.Speaker != ChatSpeaker.Teammate || record.AudioSource == "ScreenChat")
                speechToFirstTranslationMs = null;
            if (record.Speaker != ChatSpeaker.Self)
                keyReleaseToFirstPlaybackMs = null;
            if (!speechToFirstTranslationMs.HasValue && !keyReleaseToFirstPlaybackMs.HasValue)
                return null;
            var trace = record.ProcessingTrace ?? new ChatProcessingTrace();
            var durations = trace.Durations ?? new ChatProcessingDurations();
            // Stored values take precedence over new ones, so only the first measurement of each
            // duration is kept.
            var updated = durations with
            {
                SpeechToFirstTranslationMs = durations.SpeechToFirstTranslationMs ?? speechToFirstTranslationMs,
                KeyReleaseToFirstPlaybackMs = durations.KeyReleaseToFirstPlaybackMs ?? keyReleaseToFirstPlaybackMs
            };
            await using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE ChatRecords
                SET ProcessingTraceJson=$processingTraceJson
                WHERE SessionId=$sessionId AND SegmentId=$segmentId AND Revision=$revision
                """;
            command.Parameters.AddWithValue("$processingTraceJson",
                JsonSerializer.Serialize(trace with { Durations = updated }, JsonOptions));
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$segmentId", segmentId);
            command.Parameters.AddWithValue("$revision", expectedRevision);
            // Runs after $sessionId and $segmentId are bound; otherwise it returns without
            // encrypting the trace JSON.
            HistoryFieldProtection.ProtectParameters(command);
            // Zero affected rows means no row matched the session, segment and revision, so
            // nothing was written.
            if (await command.ExecuteNonQueryAsync(cancellationToken) is 0)
                return null;
            // The record is read again so that the return value and the logged event hold the
            // stored trace.
            var updatedRecord = await FindRecordAsync(connection, sessionId, segmentId, cancellationToken);
            if (updatedRecord is not null)
                await AppendJsonEventAsync("interaction_latency", updatedRecord, cancellationToken);
            return updatedRecord;
        }
        finally { gate.Release(); }
    }
}
public static class ChatRecordSpeakerFilter
{
    /// <summary>
    /// Besides an exact speaker match, a record whose speaker is not the opposite party matches
    /// through its translation direction. For example, an Unknown record with TeammateToChinese
    /// matches Teammate. Any other speaker value matches Unknown records.
    /// </summary>
    public static bool Matches(ChatRecord record, ChatSpeaker speaker)
        => record.Speaker == speaker || speaker switch
        {
            ChatSpeaker.Teammate => record.Speaker != ChatSpeaker.Self
                && record.TranslationDirection == TranslationDirection.TeammateToChinese,
            ChatSpeaker.Self => record.Speaker != ChatSpeaker.Teammate
                && record.TranslationDirection == TranslationDirection.SelfToRoomLanguage,
            _ => record.Speaker == ChatSpeaker.Unknown
        };
}
internal static class HistoryFieldProtection
{
    /// <summary>
    /// $sourceText and $finalOriginal both map to SourceText, so both are protected under the same
    /// column purpose.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Parameters = new Dictionary<string, string>
    {
        ["$sourceText"] = "SourceText",
        ["$finalOriginal"] = "SourceText",
        ["$translatedText"] = "TranslatedText",
        ["$pronunciationText"] = "PronunciationText",
        ["$sourceDevice"] = "SourceDevice",
        ["$sourceProcess"] = "SourceProcess",
        ["$recognitionWordTimingsJson"] = "RecognitionWordTimingsJson",
        ["$providerSpeakerId"] = "ProviderSpeakerId",
        ["$glossaryProfile"] = "GlossaryProfile",
        ["$errorMessage"] = "ErrorMessage",
        ["$processingTraceJson"] = "ProcessingTraceJson",
    };
    private const string Prefix = "echo-private-v1:";
    private static string Purpose(string session, string segment, string column)
        => $"history-field/{session}/{segment}/{column}";
    /// <summary>
    /// An empty value is stored as an empty string, without the prefix.
    /// </summary>
    public static string Protect(string value, string session, string segment, string column)
        => value.Length == 0 ? "" : Prefix + Convert.ToBase64String(
            LocalDataProtection.Protect(Encoding.UTF8.GetBytes(value), Purpose(session, segment, column)));
    /// <summary>
    /// A value without the prefix is returned unchanged, so unprotected rows still read as plain
    /// text.
    /// </summary>
    public static string Unprotect(string value, string session, string segment, string column)
        => value.StartsWith(Prefix, StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(LocalDataProtection.Unprotect(
                Convert.FromBase64String(value[Prefix.Length..]), Purpose(session, segment, column)))
            : value;
    /// <summary>
    /// The result set must include SessionId and SegmentId so the purpose matches the one used when
    /// writing.
    /// </summary>
    public static string Read(SqliteDataReader reader, string column)
        => Unprotect(reader.GetString(reader.GetOrdinal(column)),
            reader.GetString(reader.GetOrdinal("SessionId")),
            reader.GetString(reader.GetOrdinal("SegmentId")), column);
    public static void ProtectParameters(SqliteCommand command)
    {
        // Commands that lack either identity parameter are left unprotected.
        if (!command.Parameters.Contains("$sessionId") || !command.Parameters.Contains("$segmentId")) return;
        var session = command.Parameters["$sessionId"].Value as string;
        var segment = command.Parameters["$segmentId"].Value as string;
        // Identity parameters that are present but not strings stop the command rather than
        // protecting under a wrong purpose.
        if (session is null || segment is null) throw new InvalidDataException("Missing history record identity.");
        foreach (var (name, column) in Parameters)
        {
            if (!command.Parameters.Contains(name)) continue;
            // Only string values are protected; null or non-string parameter values pass through
            // unchanged.
            if (command.Parameters[name].Value is string value)
                command.Parameters[name].Value = Protect(value, session, segment, column);
        }
    }
}
