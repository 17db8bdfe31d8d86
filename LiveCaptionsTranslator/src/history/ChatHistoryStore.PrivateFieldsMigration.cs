/*
 * Encrypts the protected columns of stored chat history, at most once per database, as recorded by
 * a 'private_fields_v1' Metadata row. It reads each row's protected columns through Unprotect and
 * writes an encrypted backup of those plaintext values. It then rewrites every row with Protect in
 * one transaction, backs up each JSONL event file, calls RebuildJsonlAsync and compacts the
 * database. The marker is written last, so an interrupted run repeats the whole migration on the
 * next call.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LiveCaptionsTranslator.security;

namespace LiveCaptionsTranslator.history
{
    public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
    {
        private async Task MigratePrivateFieldsAsync(CancellationToken cancellationToken)
        {
            await using var connection = await OpenAsync(cancellationToken);
            bool migrated;
            await using (var marker = connection.CreateCommand())
            {
                marker.CommandText = "SELECT Value FROM Metadata WHERE Key='private_fields_v1'";
                // Any matching row counts as done, whatever its Value, because ExecuteScalarAsync
                // returns null only when no row matches.
                migrated = await marker.ExecuteScalarAsync(cancellationToken) is not null;
            }
            if (migrated)
            {
                return;
            }

            // Distinct keeps each column once when several parameters map to the same one. Column
            // i is read at reader ordinal i+3, after Id, SessionId and SegmentId, so the second
            // column is at ordinal 4.
            var columns = HistoryFieldProtection.Parameters.Values.Distinct().ToArray();
            var rows = new List<(long Id, string Session, string Segment, string?[] Values)>();
            await using (var select = connection.CreateCommand())
            {
                select.CommandText = "SELECT Id,SessionId,SegmentId," + string.Join(',', columns) + " FROM ChatRecords";
                await using var reader = await select.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    rows.Add((
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        // A value that a failed earlier run already encrypted is read back as
                        // plaintext, so it is encrypted once and the backup keeps plaintext.
                        columns.Select((column, index) => reader.IsDBNull(index + 3) ? null : HistoryFieldProtection.Unprotect(reader.GetString(index + 3), reader.GetString(1), reader.GetString(2), column)).ToArray()));
            }
            if (rows.Count > 0)
            {
                await using (var checkpoint = connection.CreateCommand())
                {
                    // Folds the write-ahead log into the main file and truncates it before the
                    // backup is taken.
                    checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                    await checkpoint.ExecuteNonQueryAsync(cancellationToken);
                }
                // The backup is written only when rows exist, and it stores the column list so
                // that Values[i] lines up with columns[i].
                await LocalDataProtection.WriteAsync(
                    DatabasePath + ".preprivacy.enc",
                    JsonSerializer.SerializeToUtf8Bytes(new { schema = "echo-history-fields-v1", columns, rows = rows.Select(row => new { row.Id, row.Session, row.Segment, row.Values }) }),
                    "history-migration-backup",
                    cancellationToken);
            }
            // All row updates commit together, so a failure or cancellation before CommitAsync
            // rolls them all back, and the missing marker makes the next call start over.
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                foreach (var row in rows)
                {
                    await using var update = connection.CreateCommand();
                    update.Transaction = (SqliteTransaction)transaction;
                    update.CommandText = "UPDATE ChatRecords SET " + string.Join(',', columns.Select((column, index) => column + "=$v" + index)) + " WHERE Id=$id";
                    update.Parameters.AddWithValue("$id", row.Id);
                    for (int index = 0; index < columns.Length; index++)
                        update.Parameters.AddWithValue("$v" + index, row.Values[index] is null ? DBNull.Value : HistoryFieldProtection.Protect(row.Values[index], row.Session, row.Segment, columns[index]));
                    await update.ExecuteNonQueryAsync(cancellationToken);
                }
                await transaction.CommitAsync(cancellationToken);
            }
            foreach (var file in Directory.EnumerateFiles(HistoryDirectory, "*.jsonl"))
            {
                string backup = file + ".preprivacy.enc";
                // A backup left by an earlier interrupted run is kept rather than overwritten with
                // files that run may already have rebuilt.
                if (File.Exists(backup))
                {
                    continue;
                }
                byte[] raw = await File.ReadAllBytesAsync(file, cancellationToken);
                await LocalDataProtection.WriteAsync(backup, raw, "history-event-migration-backup", cancellationToken);
            }

            await RebuildJsonlAsync(connection, cancellationToken);
            if (rows.Count > 0)
            {
                await using var compact = connection.CreateCommand();
                // VACUUM rewrites the file so that freed pages still holding old plaintext are
                // dropped, and the checkpoints on either side empty the WAL.
                compact.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
                await compact.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (var complete = connection.CreateCommand())
            {
                // This is set only after every earlier step has succeeded.
                complete.CommandText = "INSERT OR REPLACE INTO Metadata(Key,Value) VALUES('private_fields_v1','1')";
                await complete.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }
}
