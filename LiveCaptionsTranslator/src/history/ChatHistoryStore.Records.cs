/*
 * Maps rows of the ChatRecords table to ChatRecord objects, and prepares records before they are
 * stored. ReadRecord reads the plain columns directly and passes the protected text columns
 * through HistoryFieldProtection.Read. Word timings and the processing trace are decoded from JSON
 * columns, and a malformed value becomes an empty or null result instead of failing the row.
 * Before a record is written it is validated and its error message is scrubbed. The remaining
 * helpers convert timestamps, escape LIKE patterns and compare paths for the rest of the store.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;
using IOPath = System.IO.Path;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
	/// <summary>
	/// Camel-case names without indentation, shared by the reading and writing of the JSON columns
	/// so both sides use the same property names.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = false
	};

	private static readonly ConcurrentDictionary<string, SemaphoreSlim> DirectoryGates =
		new(StringComparer.OrdinalIgnoreCase);

	private static ChatRecord ReadRecord(SqliteDataReader reader)
	{
		long timestampUtc = reader.GetInt64(reader.GetOrdinal("TimestampUtc"));
		string localRaw = reader.GetString(reader.GetOrdinal("TimestampLocal"));
		// Round-trip parsing keeps the stored offset. If the text cannot be parsed, the UTC
		// milliseconds are converted to this machine's local zone instead.
		DateTimeOffset localTimestamp = DateTimeOffset.TryParse(
			localRaw,
			CultureInfo.InvariantCulture,
			DateTimeStyles.RoundtripKind,
			out DateTimeOffset parsed)
			? parsed
			: DateTimeOffset.FromUnixTimeMilliseconds(timestampUtc).ToLocalTime();

		// If parsing fails, the out value is the enum's default (underlying value 0), so an
		// unknown stored name never throws here.
		Enum.TryParse(
			reader.GetString(reader.GetOrdinal("Speaker")),
			true,
			out ChatSpeaker speaker);
		Enum.TryParse(
			reader.GetString(reader.GetOrdinal("TranslationDirection")),
			true,
			out TranslationDirection translationDirection);
		Enum.TryParse(
			reader.GetString(reader.GetOrdinal("TranslationStatus")),
			true,
			out ChatTranslationStatus translationStatus);

		return new ChatRecord
		{
			Id = reader.GetInt64(reader.GetOrdinal("Id")),
			SessionId = reader.GetString(reader.GetOrdinal("SessionId")),
			SegmentId = reader.GetString(reader.GetOrdinal("SegmentId")),
			Revision = reader.GetInt64(reader.GetOrdinal("Revision")),
			IsFinal = true,
			TimestampUtc = DateTimeOffset.FromUnixTimeMilliseconds(timestampUtc),
			TimestampLocal = localTimestamp,
			Speaker = speaker,
			AudioSource = reader.GetString(reader.GetOrdinal("AudioSource")),
			SourceDevice = HistoryFieldProtection.Read(reader, "SourceDevice"),
			SourceProcess = HistoryFieldProtection.Read(reader, "SourceProcess"),
			Language = reader.GetString(reader.GetOrdinal("Language")),
			TargetLanguage = reader.GetString(reader.GetOrdinal("TargetLanguage")),
			TranslationDirection = translationDirection,
			SourceText = HistoryFieldProtection.Read(reader, "SourceText"),
			TranslatedText = HistoryFieldProtection.Read(reader, "TranslatedText"),
			PronunciationText = HistoryFieldProtection.Read(reader, "PronunciationText"),
			InstantEngine = reader.GetString(reader.GetOrdinal("InstantEngine")),
			RefinementEngine = reader.GetString(reader.GetOrdinal("RefinementEngine")),
			TranslationProvider = reader.GetString(reader.GetOrdinal("TranslationProvider")),
			RecognitionLatencyMs = reader.GetInt64(reader.GetOrdinal("RecognitionLatencyMs")),
			TranslationLatencyMs = reader.GetInt64(reader.GetOrdinal("TranslationLatencyMs")),
			TtsLatencyMs = reader.GetInt64(reader.GetOrdinal("TtsLatencyMs")),
			WordTimings = ReadWordTimings(HistoryFieldProtection.Read(
				reader,
				"RecognitionWordTimingsJson")),
			Emotion = reader.GetString(reader.GetOrdinal("RecognitionEmotion")),
			ProviderSpeakerId = HistoryFieldProtection.Read(reader, "ProviderSpeakerId"),
			GlossaryProfile = HistoryFieldProtection.Read(reader, "GlossaryProfile"),
			ErrorCode = reader.GetString(reader.GetOrdinal("ErrorCode")),
			ErrorMessage = HistoryFieldProtection.Read(reader, "ErrorMessage"),
			UsedLocalFallback = reader.GetInt64(reader.GetOrdinal("UsedLocalFallback")) != 0,
			TranslationStatus = translationStatus,
			ProcessingTrace = ReadProcessingTrace(reader)
		};
	}

	private static ChatProcessingTrace? ReadProcessingTrace(SqliteDataReader reader)
	{
		int ordinal = reader.GetOrdinal("ProcessingTraceJson");
		// The DBNull check comes before the protected read, so a missing trace yields null rather
		// than a failed decode.
		if (reader.IsDBNull(ordinal))
		{
			return null;
		}
		try
		{
			return JsonSerializer.Deserialize<ChatProcessingTrace>(
				HistoryFieldProtection.Read(reader, "ProcessingTraceJson"),
				JsonOptions);
		}
		catch (JsonException)
		{
			// A malformed trace drops only the trace, not the whole row.
			return null;
		}
	}

	private static IReadOnlyList<RecognitionWordTiming> ReadWordTimings(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return [];
		}
		try
		{
			// A JSON literal null deserializes to null, and that is mapped to an empty list too.
			return JsonSerializer.Deserialize<List<RecognitionWordTiming>>(json, JsonOptions) ?? [];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	private static async Task<ChatRecord?> FindRecordAsync(
		SqliteConnection connection,
		string sessionId,
		string segmentId,
		CancellationToken cancellationToken)
	{
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = """
            SELECT * FROM ChatRecords
            WHERE SessionId = $sessionId AND SegmentId = $segmentId
            LIMIT 1;
            """;
		command.Parameters.AddWithValue("$sessionId", sessionId);
		command.Parameters.AddWithValue("$segmentId", segmentId);
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
		// The query is parameterized and limited to one row. When no row matches the session and
		// segment, the result is null.
		return await reader.ReadAsync(cancellationToken) ? ReadRecord(reader) : null;
	}

	private static void ValidateRecord(ChatRecord record)
	{
		// A null value throws ArgumentNullException, and an empty or whitespace value throws
		// ArgumentException.
		ArgumentException.ThrowIfNullOrWhiteSpace(record.SessionId);
		ArgumentException.ThrowIfNullOrWhiteSpace(record.SegmentId);
		ArgumentException.ThrowIfNullOrWhiteSpace(record.SourceText);
	}

	private static ChatRecord SanitizeRecord(ChatRecord record)
	{
		// Error payloads can include credentials and Bearer tokens.
		// Redact them before persistence.
		return record with
		{
			ErrorMessage = SanitizeDiagnostic(record.ErrorMessage)
		};
	}

	private static string SanitizeDiagnostic(string value)
	{
		// Null, empty and whitespace-only messages are all stored as an empty string.
		if (string.IsNullOrWhiteSpace(value))
		{
			return "";
		}

		// Replaces the value after a key name. For example, "api_key: abc123, x" becomes
		// "api_key=" followed by the placeholder and ", x", and "Authorization: Bearer xyz" loses
		// both the scheme word and the token.
		string sanitized = Regex.Replace(
			value,
			@"(?i)(authorization|api[-_ ]?key|secret(?:id|key)?|token)\s*[:=]\s*(?:bearer\s+)?[^,\s;]+",
			"$1=[已隐藏]");
		// Catches bearer tokens that are not preceded by a key name, such as a bare "Bearer
		// eyJ..." in free text.
		sanitized = Regex.Replace(
			sanitized,
			@"(?i)bearer\s+[A-Za-z0-9._~+/=-]+",
			"Bearer [已隐藏]");
		// The scrubbed text is capped at 1000 characters.
		return sanitized.Length <= 1000 ? sanitized : sanitized[..1000];
	}

	/// <summary>
	/// Produces the millisecond form that ReadRecord turns back into a timestamp with
	/// FromUnixTimeMilliseconds.
	/// </summary>
	private static long ToUnixMilliseconds(DateTimeOffset value) =>
		value.ToUniversalTime().ToUnixTimeMilliseconds();

	/// <summary>
	/// Backslashes are doubled first; otherwise the backslashes added for % and _ would be doubled
	/// again. For example, "50%_a" becomes "50\%\_a", which matches literally when backslash is the
	/// LIKE escape character.
	/// </summary>
	private static string EscapeLike(string value) =>
		value.Replace("\\", "\\\\", StringComparison.Ordinal)
			.Replace("%", "\\%", StringComparison.Ordinal)
			.Replace("_", "\\_", StringComparison.Ordinal);

	/// <summary>
	/// Trailing separators are trimmed, so "C:\data\" and "c:\data" compare as equal.
	/// </summary>
	private static bool PathsEqual(string left, string right) => string.Equals(
		IOPath.GetFullPath(left).TrimEnd(IOPath.DirectorySeparatorChar),
		IOPath.GetFullPath(right).TrimEnd(IOPath.DirectorySeparatorChar),
		StringComparison.OrdinalIgnoreCase);

	private static DateTimeOffset ParseLegacyTimestamp(object value)
	{
		string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
		// Whole numbers are read as Unix seconds. A value out of range falls through to the later
		// attempts.
		if (long.TryParse(
			text,
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out long unixSeconds))
		{
			try
			{
				return DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
			}
			catch (ArgumentOutOfRangeException)
			{
			}
		}
		// Fractional seconds are truncated toward zero, so "1700000000.9" becomes 1700000000
		// seconds.
		if (double.TryParse(
			text,
			NumberStyles.Float,
			CultureInfo.InvariantCulture,
			out double unixSecondsDouble))
		{
			try
			{
				return DateTimeOffset.FromUnixTimeSeconds((long)unixSecondsDouble);
			}
			catch (ArgumentOutOfRangeException)
			{
			}
		}
		// The last attempt parses with the current culture. Text that still cannot be parsed
		// becomes the current time, so this method never throws on bad input.
		return DateTimeOffset.TryParse(text, out DateTimeOffset parsed)
			? parsed
			: DateTimeOffset.UtcNow;
	}
}
