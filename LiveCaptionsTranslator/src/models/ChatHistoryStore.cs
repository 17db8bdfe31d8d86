/*
 * Immutable records for chat history: sessions with UTC and local times, paged record results, and
 * timestamped record events.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LiveCaptionsTranslator.models
{
    public sealed record ChatSession(
        string Id,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset StartedAtLocal,
        DateTimeOffset? EndedAtUtc = null,
        DateTimeOffset? EndedAtLocal = null);

    public sealed record ChatHistoryPage(
        IReadOnlyList<ChatRecord> Records,
        int TotalCount,
        int Page,
        int PageSize)
    {
        /// <summary>
        /// Rounds up and never returns less than one, so 45 records at size 20 give 3 pages and
        /// zero records give 1.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    }

    public sealed record ChatHistoryEvent(
        string EventType,
        ChatRecord Record,
        DateTimeOffset WrittenAtUtc);
}
