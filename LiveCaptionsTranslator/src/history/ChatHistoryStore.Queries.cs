/*
 * Returns one page of stored chat records, newest first, optionally limited to one speaker and to
 * records whose text fields contain a search term. Store initialization is awaited first, and the
 * gate is then held for the whole query and released in the finally block. With no search term,
 * SQLite counts the matches and applies LIMIT/OFFSET itself. With a search term, every
 * speaker-filtered row is streamed and tested in memory, and the total and the page are built
 * during that single scan.
 */
using LiveCaptionsTranslator.models;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.history;

public sealed partial class ChatHistoryStore : IChatHistoryStore, IAsyncDisposable
{
    public async Task<ChatHistoryPage> GetPageAsync(
        int page,
        int pageSize,
        ChatSpeaker? speaker = null,
        string? searchText = null,
        CancellationToken cancellationToken = default)
    {
        // Page numbers are 1-based; both checks run before any initialization or locking.
        if (page < 1) throw new ArgumentOutOfRangeException(nameof(page));
        if (pageSize < 1) throw new ArgumentOutOfRangeException(nameof(pageSize));

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // A null speaker binds an empty string, which makes the first condition true so every
            // speaker matches; Id DESC orders records that share a timestamp.
            command.CommandText = "SELECT * FROM ChatRecords WHERE ($speaker='' OR Speaker=$speaker) ORDER BY TimestampUtc DESC,Id DESC";
            command.Parameters.AddWithValue("$speaker", speaker?.ToString() ?? "");
            var rows = new List<ChatRecord>();
            var total = 0;
            // The long cast keeps the product from overflowing int; page 3 with pageSize 20 gives
            // offset 40.
            var offset = (long)(page - 1) * pageSize;
            // A null or whitespace-only search term is treated as no search.
            var search = searchText?.Trim() ?? "";
            if (search.Length == 0)
            {
                await using var countCommand = connection.CreateCommand();
                countCommand.CommandText = "SELECT COUNT(*) FROM ChatRecords WHERE ($speaker='' OR Speaker=$speaker)";
                countCommand.Parameters.AddWithValue("$speaker", speaker?.ToString() ?? "");
                total = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                command.CommandText += " LIMIT $limit OFFSET $offset";
                command.Parameters.AddWithValue("$limit", pageSize);
                command.Parameters.AddWithValue("$offset", offset);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(ReadRecord(reader));
                return new ChatHistoryPage(rows, total, page, pageSize);
            }

            // The LIMIT and OFFSET clause is not appended on this path, so every speaker-filtered
            // row is read.
            await using var secondReader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await secondReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each match is a case-insensitive substring test on one text field; the device
                // and speaker-id fields are only tested when AudioSource is ScreenChat.
                if (HistoryFieldProtection.Read(secondReader, nameof(ChatRecord.SourceText)).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    HistoryFieldProtection.Read(secondReader, nameof(ChatRecord.TranslatedText)).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    HistoryFieldProtection.Read(secondReader, nameof(ChatRecord.PronunciationText)).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    secondReader.GetString(secondReader.GetOrdinal("AudioSource")) == "ScreenChat" &&
                    (HistoryFieldProtection.Read(secondReader, nameof(ChatRecord.SourceDevice)).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     HistoryFieldProtection.Read(secondReader, nameof(ChatRecord.ProviderSpeakerId)).Contains(search, StringComparison.OrdinalIgnoreCase)))
                {
                    // Total counts every match, but a row is kept only from the offset onward
                    // until the page is full. With offset 40 and pageSize 20, matches 40 to 59 are
                    // kept and scanning still continues to count the rest.
                    var index = total++;
                    if (index >= offset && rows.Count < pageSize) rows.Add(ReadRecord(secondReader));
                }
            }
            return new ChatHistoryPage(rows, total, page, pageSize);
        }
        finally { gate.Release(); }
    }
}
