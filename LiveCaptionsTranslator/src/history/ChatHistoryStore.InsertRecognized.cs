/*
 * Stores a finished recognized caption segment in the SQLite history, merging any request
 * snapshots already saved for the same session and segment. Non-final records return false without
 * touching storage. Final records are validated and sanitized, then written in one transaction
 * while the shared gate is held. The session row is ensured before the record is inserted, and a
 * "recognized" JSON event is appended just before the commit.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.history
{
    public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
    {
        public async Task<bool> InsertRecognizedAsync(ChatRecord record, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(record);
            // Interim captions are never persisted; the caller gets false rather than an
            // exception.
            if (!record.IsFinal)
                return false;
            
            ValidateRecord(record);
            record = SanitizeRecord(record);

            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await using SqliteConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
                await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken)
                    .ConfigureAwait(false);
                // An already stored segment may carry request snapshots; they are
                // appended to the incoming ones before the record is written again.
                ChatProcessingTrace? persisted =
                    (await FindRecordAsync(connection, record.SessionId, record.SegmentId, cancellationToken)
                        .ConfigureAwait(false))?.ProcessingTrace;
                // Merging needs both a stored trace with at least one snapshot and an incoming
                // trace; otherwise the incoming trace is written unchanged, so a null incoming
                // trace stays null.
                if (persisted is { RequestSnapshots.Count: > 0 } &&
                    record.ProcessingTrace is { } incomingTrace)
                {
                    record = record with
                    {
                        ProcessingTrace = incomingTrace with
                        {
                            RequestSnapshots = ModelRequestSnapshot.AppendBounded(
                                persisted.RequestSnapshots, incomingTrace.RequestSnapshots),
                            RequestSnapshotStatus = "captured"
                        }
                    };
                }
                await EnsureSessionExistsAsync(connection, transaction, record, cancellationToken).ConfigureAwait(false);
                // A false result rolls back the transaction, so the session row ensured above is
                // not kept either.
                if (!await InsertRecordAsync(connection, transaction, record, cancellationToken).ConfigureAwait(false))
                {
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    return false;
                }

                // The event is appended before the commit; if it throws, the commit is skipped and
                // the gate is still released below.
                await AppendJsonEventAsync("recognized", record, cancellationToken).ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
