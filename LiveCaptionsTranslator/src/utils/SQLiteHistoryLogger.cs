/*
 * Static front over a single ChatHistoryStore that writes translations as finished chat records
 * and reads them back as TranslationHistoryEntry rows for display and CSV export. Every write and
 * read goes through the same store instance, and each read converts through ToLegacyEntry, which
 * turns speaker, status and language codes into Chinese labels and flattens timing and recognition
 * details. HistoryPageResult carries one page plus its counts and derives the page total.
 */
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;

namespace LiveCaptionsTranslator.utils
{
    public static class SQLiteHistoryLogger
    {
        private static readonly ChatHistoryStore Store = new(null, null);
        /// <summary>
        /// Created once per process, so every record written through LogTranslation in one run
        /// shares this session id.
        /// </summary>
        private static readonly string CompatibilitySessionId = "compat-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Built from the store's own database file path.
        /// </summary>
        public static readonly string CONNECTION_STRING = $"Data Source={Store.DatabasePath};";

        public static async Task LogTranslation(string sourceText, string translatedText, string targetLanguage, string apiUsed, CancellationToken token = default)
        {
            var timestamp = DateTimeOffset.UtcNow;
            // Each call writes a new, already final segment at revision 1; a blank or whitespace
            // translation is stored as waiting, anything else as completed.
            await Store.AppendFinalAsync(new ChatRecord
            {
                SessionId = CompatibilitySessionId,
                SegmentId = Guid.NewGuid().ToString("N"),
                Revision = 1,
                IsFinal = true,
                TimestampUtc = timestamp,
                TimestampLocal = timestamp.ToLocalTime(),
                Speaker = ChatSpeaker.Unknown,
                AudioSource = "旧版兼容流程",
                Language = targetLanguage,
                SourceText = sourceText,
                TranslatedText = translatedText,
                TranslationProvider = apiUsed,
                TranslationStatus = string.IsNullOrWhiteSpace(translatedText)
                    ? ChatTranslationStatus.Waiting
                    : ChatTranslationStatus.Completed
            }, token);
        }

        public static async Task<(List<TranslationHistoryEntry> Entries, int TotalPages)> LoadHistoryAsync(
            int page,
            int maxRow,
            string searchText,
            CancellationToken token = default)
        {
            // The page count here is the store's own; LoadHistoryPageAsync instead lets
            // HistoryPageResult compute it from the total and page size.
            var result = await Store.SearchAsync(page, maxRow, searchText, token);
            return (result.Records.Select(ToLegacyEntry).ToList(), result.TotalPages);
        }

        public static async Task<HistoryPageResult> LoadHistoryPageAsync(
            int page,
            int pageSize,
            string searchText,
            CancellationToken token = default)
        {
            var result = await Store.SearchAsync(page, pageSize, searchText, token);
            return new HistoryPageResult(
                result.Records.Select(ToLegacyEntry).ToArray(),
                result.TotalCount,
                result.Page,
                result.PageSize);
        }

        public static async Task<(List<TranslationHistoryEntry> history, int total_pages)> LoadHistoryBySpeakerAsync(
            int page,
            int maxRow,
            string searchText,
            ChatSpeaker speaker,
            CancellationToken token = default)
        {
            var result = await Store.SearchBySpeakerAsync(page, maxRow, searchText, speaker, token);
            return (result.Records.Select(ToLegacyEntry).ToList(), result.TotalPages);
        }

        public static Task ClearHistory(CancellationToken token = default)
        {
            return Store.ClearAsync(token);
        }

        public static async Task<string> LoadLastSourceText(CancellationToken token = default)
        {
            var record = await Store.GetLastAsync(token);
            // When the store has no record this yields an empty string, not null.
            return record?.SourceText ?? string.Empty;
        }

        public static async Task<TranslationHistoryEntry?> LoadLastTranslation(CancellationToken token = default)
        {
            var record = await Store.GetLastAsync(token);
            return record is null ? null : ToLegacyEntry(record);
        }

        public static Task DeleteLastTranslation(CancellationToken token = default)
        {
            return Store.DeleteLastAsync(token);
        }

        public static async Task ExportToCSV(string filePath, CancellationToken token = default)
        {
            // Two queries: a one-row probe learns the total count, then a single page as large as
            // that total fetches every record; an empty store skips the second call instead of
            // asking for a zero-sized page.
            var probe = await Store.SearchAsync(1, 1, string.Empty, token);
            IReadOnlyList<ChatRecord> allRecords = probe.TotalCount == 0
                ? Array.Empty<ChatRecord>()
                : (await Store.SearchAsync(1, probe.TotalCount, string.Empty, token)).Records;

            // utf-8 with BOM, to make sure Excel open the CSV file with no bugs
            await using var writer = new StreamWriter(filePath, append: false, encoding: new UTF8Encoding(true));
            // leaveOpen false makes the CSV writer dispose the stream writer along with itself.
            await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, leaveOpen: false);
            await csv.WriteRecordsAsync(allRecords.Select(ToLegacyEntry), token);
        }

        /// <summary>
        /// Shared by every read path and the CSV export, so a change to these columns shows up in
        /// both.
        /// </summary>
        internal static TranslationHistoryEntry ToLegacyEntry(ChatRecord record)
        {
            // Converted to this machine's local time zone; the display form keeps minutes and the
            // full form adds seconds.
            var localTimestamp = record.TimestampLocal.LocalDateTime;
            // Speaker and status map to fixed Chinese labels, with unknown speakers sharing one
            // label and unlisted statuses becoming empty; the language column shows the target
            // language only for self-to-room translations and the record language otherwise; a
            // missing processing trace leaves both end-to-end durations null.
            return new TranslationHistoryEntry
            {
                ChatMetadata = record.ChatMetadata,
                Timestamp = localTimestamp.ToString("yyyy-MM-dd HH:mm"),
                TimestampFull = localTimestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                Speaker = record.Speaker switch
                {
                    ChatSpeaker.Teammate => "队友",
                    ChatSpeaker.Self => "自己",
                    _ => "未知"
                },
                SourceText = record.SourceText,
                TranslatedText = record.TranslatedText,
                PronunciationText = record.PronunciationText,
                TargetLanguage = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
                    ? DisplayLanguage(record.TargetLanguage)
                    : DisplayLanguage(record.Language),
                ApiUsed = record.TranslationProvider,
                Status = record.TranslationStatus switch
                {
                    ChatTranslationStatus.Waiting => "等待翻译",
                    ChatTranslationStatus.Translating => "翻译中",
                    ChatTranslationStatus.Completed => "已完成",
                    ChatTranslationStatus.ChinesePassthrough => "无需翻译",
                    ChatTranslationStatus.Failed => "失败",
                    ChatTranslationStatus.Interrupted => "中断",
                    _ => ""
                },
                RecognitionDetails = BuildRecognitionDetails(record),
                RecognitionLatencyMs = record.RecognitionLatencyMs,
                TranslationLatencyMs = record.TranslationLatencyMs,
                TtsLatencyMs = record.TtsLatencyMs,
                SpeechToFirstTranslationMs = record.ProcessingTrace?.Durations.SpeechToFirstTranslationMs,
                KeyReleaseToFirstPlaybackMs = record.ProcessingTrace?.Durations.KeyReleaseToFirstPlaybackMs,
                SessionId = record.SessionId,
                SegmentId = record.SegmentId
            };
        }

        /// <summary>
        /// Joins whichever of emotion, provider speaker id and word timings are present with a
        /// full-width semicolon, giving an empty string when none are. At most 12 words are listed:
        /// with 15 timings, the first 12 appear followed by an ellipsis.
        /// </summary>
        private static string BuildRecognitionDetails(ChatRecord record)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(record.Emotion))
                parts.Add("情感：" + record.Emotion);
            if (!string.IsNullOrWhiteSpace(record.ProviderSpeakerId))
                parts.Add("说话人：" + record.ProviderSpeakerId);
            if (record.WordTimings.Count > 0)
            {
                var words = string.Join(" ", record.WordTimings.Take(12).Select(word => $"{word.Text}[{word.BeginTimeMs}–{word.EndTimeMs}ms]"));
                parts.Add(words + (record.WordTimings.Count > 12 ? " …" : ""));
            }
            return string.Join("；", parts);
        }

        /// <summary>
        /// Case-insensitive prefix match, so en-US and EN both become the English label; a code
        /// with no known prefix is returned unchanged.
        /// </summary>
        private static string DisplayLanguage(string value)
        {
            if (value.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "日语";
            if (value.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "英语";
            if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "中文";
            return value;
        }
    }
    public sealed record HistoryPageResult(
        IReadOnlyList<TranslationHistoryEntry> Records,
        int TotalCount,
        int Page,
        int PageSize)
    {
        /// <summary>
        /// Never below 1: 0 records gives 1 page, and 21 records at 10 per page gives ceil(2.1) =
        /// 3.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    }
}
