/*
 * Copies translation history from an older SQLite database into this store once, as a single
 * synthetic session. The method skips the copy when there is no distinct legacy file, when the
 * marker row already exists in Metadata, or when the legacy file lacks a TranslationHistory table.
 * Rows are read first and then written in one transaction together with the marker, and the JSONL
 * rebuild runs only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
  private async Task MigrateLegacyDatabaseAsync(CancellationToken cancellationToken)
  {
    if (string.IsNullOrWhiteSpace(legacyDatabasePath) ||
        !File.Exists(legacyDatabasePath) ||
        PathsEqual(legacyDatabasePath, DatabasePath))
    {
      return;
    }

    await using SqliteConnection connection = await OpenAsync(cancellationToken);

    // ExecuteScalarAsync returns null only when no marker row exists, so any stored value counts
    // as already migrated.
    await using (SqliteCommand checkCommand = connection.CreateCommand())
    {
      checkCommand.CommandText = "SELECT Value FROM Metadata WHERE Key = 'legacy_translation_history_migrated';";
      object? migrated = await checkCommand.ExecuteScalarAsync(cancellationToken);
      if (migrated != null)
      {
        return;
      }
    }

    // The legacy file is opened read-only so it is never modified, and pooling is turned off so no
    // pooled connection is kept for it.
    string legacyConnectionString = new SqliteConnectionStringBuilder
    {
      DataSource = legacyDatabasePath,
      Mode = SqliteOpenMode.ReadOnly,
      Pooling = false
    }.ToString();

    await using SqliteConnection legacyConnection = new SqliteConnection(legacyConnectionString);
    await legacyConnection.OpenAsync(cancellationToken);

    await using (SqliteCommand tableCommand = legacyConnection.CreateCommand())
    {
      tableCommand.CommandText = """
        SELECT COUNT(*) FROM sqlite_master
        WHERE type = 'table' AND name = 'TranslationHistory';
        """;
      // Returning here writes no marker, so the check runs again on the next start.
      if (Convert.ToInt32(await tableCommand.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) == 0)
      {
        return;
      }
    }

    // The session id depends only on the path, so the same file always maps to the same session:
    // "legacy-" plus the first 16 lowercase hex characters of its SHA-256.
    string sessionId = "legacy-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(legacyDatabasePath))).Substring(0, 16).ToLowerInvariant();

    var records = new List<ChatRecord>();
    await using (SqliteCommand readCommand = legacyConnection.CreateCommand())
    {
      readCommand.CommandText = """
        SELECT Id, Timestamp, SourceText, TranslatedText, TargetLanguage, ApiUsed
        FROM TranslationHistory
        ORDER BY Id;
        """;

      await using SqliteDataReader reader = await readCommand.ExecuteReaderAsync(cancellationToken);
      while (await reader.ReadAsync(cancellationToken))
      {
        DateTimeOffset timestamp = ParseLegacyTimestamp(reader.GetValue(1));
        // Each segment id keeps the old row Id, so Id 42 becomes "legacy-42". Null text columns
        // become empty strings.
        records.Add(new ChatRecord
        {
          SessionId = sessionId,
          SegmentId = "legacy-" + reader.GetInt64(0),
          Revision = 1,
          TimestampUtc = timestamp.ToUniversalTime(),
          TimestampLocal = timestamp.ToLocalTime(),
          Speaker = ChatSpeaker.Unknown,
          AudioSource = "旧版",
          Language = "unknown",
          SourceText = reader.IsDBNull(2) ? "" : reader.GetString(2),
          TranslatedText = reader.IsDBNull(3) ? "" : reader.GetString(3),
          TranslationProvider = reader.IsDBNull(5) ? "旧版引擎" : reader.GetString(5),
          ErrorCode = "",
          ErrorMessage = ""
        });
      }
    }

    // Writing the rows and the marker in one transaction means a failure before the commit leaves
    // neither behind.
    await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
    if (records.Count > 0)
    {
      // The session is created from the earliest record by UTC timestamp, not from the first Id.
      ChatRecord first = records.MinBy(record => record.TimestampUtc)!;
      await EnsureSessionExistsAsync(connection, transaction, first, cancellationToken);
      foreach (ChatRecord record in records)
      {
        await InsertRecordAsync(connection, transaction, record, cancellationToken);
      }
    }

    // The marker is written even when the table held no rows, and its value stores the legacy
    // path.
    await using (SqliteCommand command = connection.CreateCommand())
    {
      command.Transaction = transaction;
      command.CommandText = """
        INSERT OR REPLACE INTO Metadata (Key, Value)
        VALUES ('legacy_translation_history_migrated', $path);
        """;
      command.Parameters.AddWithValue("$path", legacyDatabasePath);
      await command.ExecuteNonQueryAsync(cancellationToken);
    }

    await transaction.CommitAsync(cancellationToken);
    await RebuildJsonlAsync(connection, cancellationToken);
  }
}
