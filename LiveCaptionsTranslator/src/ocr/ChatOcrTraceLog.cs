/*
 * Records OCR chat and translation timing events as JSON lines in size-rotated files under one
 * directory. Callers post entries into a bounded channel, and a single background task serializes,
 * sanitizes, size-checks, rotates, prunes and appends them, so callers never touch the disk.
 * FlushAsync queues a barrier entry and waits until the writer reaches it. A timer posts a
 * retention marker every ten minutes so pruning also runs on the writer. ChatOcrTranslationTrace
 * keeps, under a lock, per-(session, segment) capture, queue and request times, and turns submit,
 * start, first-text and completion calls into timing events on a shared log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.ocr;

/// <summary>Bounded JSONL recorder that never delegates disk I/O or cleanup to OCR/UI work.</summary>
public sealed class ChatOcrTraceLog : IAsyncDisposable {
    /// <summary>
    /// Total byte budget across every file that matches the owned name shape, including files left
    /// by earlier sessions, since Prune does not filter by session.
    /// </summary>
    public const long DefaultMaxBytes = 30L * 1024 * 1024;
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(3);
    /// <summary>
    /// Shape is date, time, eight lowercase hex session characters, then a sequence of at least
    /// four digits; the Guid "N" prefix used for session is lowercase hex, so this instance's files
    /// match.
    /// </summary>
    private static readonly Regex OwnedName = new(
        @"^chat-ocr-\d{8}-\d{6}-[a-f0-9]{8}-\d{4,}\.jsonl$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The UnicodeRanges.All encoder leaves non-ASCII caption text unescaped in the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    private readonly string directory;
    private readonly string session;
    private readonly long maxBytes;
    private readonly long rotateBytes;
    private readonly TimeSpan retention;
    private readonly int maxRecordBytes;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string, string> sanitize;
    private readonly Action<string>? onError;
    private readonly Channel<Entry> pending;
    private readonly Task writer;
    private readonly Timer cleanup;
    /// <summary>
    /// Only the writer loop and Prune, which is called only from that loop, read or change this, so
    /// it needs no lock.
    /// </summary>
    private string? currentFile;
    private int fileSequence;
    private int disposed;
    private int reportedFailure;
    /// <summary>
    /// Counts entries refused by a full channel or by a failed Prune; the writer swaps it to zero
    /// and reports the value as droppedBeforeThis on the next record.
    /// </summary>
    private long dropped;
    private long eventSequence;

    /// <summary>Matches only this recorder's own timestamp-random-sequence files, never a user prefix.</summary>
    internal static bool IsOwnedFileName(string name) => OwnedName.IsMatch(name);

    public ChatOcrTraceLog(
        string directory,
        Func<string, string>? sanitize = null,
        Action<string>? onError = null,
        long maxBytes = DefaultMaxBytes,
        long rotateBytes = 1024 * 1024,
        TimeSpan? retention = null,
        Func<DateTimeOffset>? now = null,
        int capacity = 32,
        int maxRecordBytes = 64 * 1024) {
        session = Guid.NewGuid().ToString("N")[..8];
        this.directory = Path.GetFullPath(directory);
        // Floors apply, e.g. maxBytes 100 becomes 1024, and rotateBytes 1 MiB is then clamped down
        // to 1024.
        this.maxBytes = Math.Max(1024, maxBytes);
        this.rotateBytes = Math.Clamp(rotateBytes, 512, this.maxBytes);
        this.retention = retention ?? DefaultRetention;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.sanitize = sanitize ?? (value => value);
        this.onError = onError;
        // Clamping to at most maxBytes keeps the int cast in range; e.g. maxBytes 1024 with the 64
        // KiB default gives a 1024-byte record limit.
        this.maxRecordBytes = (int)Math.Clamp(maxRecordBytes, 512, Math.Min(int.MaxValue, this.maxBytes));
        // With Wait mode, TryWrite returns false when the channel is full instead of discarding
        // queued items, while WriteAsync in FlushAsync waits for room.
        pending = Channel.CreateBounded<Entry>(new BoundedChannelOptions(Math.Max(1, capacity)) {
            SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait
        });
        writer = Task.Run(WriteLoopAsync);
        // The marker goes through TryWrite, so a full channel counts it as dropped and that check
        // is skipped.
        cleanup = new Timer(_ => TryWrite("retention_check", "", null), null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
    }

    public bool TryWrite(string kind, string frame, object? data) {
        if (Volatile.Read(ref disposed) != 0) return false;
        if (pending.Writer.TryWrite(new Entry(now(), kind, frame, data))) return true;
        Interlocked.Increment(ref dropped); return false;
    }

    public async Task FlushAsync() {
        // Once disposed, no new entries are accepted, so waiting for the writer to drain the queue
        // is the flush.
        if (Volatile.Read(ref disposed) != 0) { await writer.ConfigureAwait(false); return; }
        // Because one reader handles entries in order, completion of this barrier means every
        // earlier entry has been written, dropped or failed; asynchronous continuations keep the
        // caller's code off the writer task.
        var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try { await pending.Writer.WriteAsync(new Entry(now(), "", "", null, barrier)).ConfigureAwait(false); }
        catch (ChannelClosedException) { await writer.ConfigureAwait(false); return; }
        await barrier.Task.ConfigureAwait(false);
    }

    private async Task WriteLoopAsync() {
        // An initial zero-size prune applies retention and the size cap before anything is
        // written; a failure is reported and the loop still starts.
        try { PrepareDirectory(); Prune(0); } catch (Exception ex) { ReportFailure(ex); }
        await foreach (var entry in pending.Reader.ReadAllAsync().ConfigureAwait(false)) {
            if (entry.Barrier is not null) { entry.Barrier.TrySetResult(); continue; }
            try {
                PrepareDirectory();
                // Any entry with this kind only prunes and is never written.
                if (entry.Kind == "retention_check") { Prune(0); continue; }
                var previouslyDropped = Interlocked.Exchange(ref dropped, 0);
                // The object-typed Data is serialized by its runtime type and appears as "data".
                var node = JsonSerializer.SerializeToNode(new {
                    schemaVersion = 1, at = entry.At, session, sequence = ++eventSequence, kind = entry.Kind,
                    frame = entry.Frame, droppedBeforeThis = previouslyDropped, entry.Data
                }, Json)!;
                // Every string value in the tree, including kind and frame, passes through
                // sanitize before the line is measured.
                var line = RedactStrings(node).ToJsonString(Json);
                var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                // An oversized line is replaced by a stub carrying the same sequence, e.g. a
                // 70,000-byte line under a 65,536 limit becomes a stub with originalBytes 70000
                // and no data.
                if (bytes.Length > maxRecordBytes) {
                    line = RedactStrings(JsonSerializer.SerializeToNode(new {
                        schemaVersion = 1, at = entry.At, session, sequence = eventSequence, kind = entry.Kind, frame = entry.Frame,
                        droppedBeforeThis = previouslyDropped, truncated = true, originalBytes = bytes.Length,
                        reason = "record_size_limit"
                    }, Json))!.ToJsonString(Json);
                    bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                }
                // Example: with a 1,048,576 rotate size, a 1,048,000-byte file and a 700-byte
                // line, a new name with the next sequence is chosen; the sequence keeps names
                // unique within one second.
                if (currentFile is null || !File.Exists(currentFile) || new FileInfo(currentFile).Length + bytes.Length > rotateBytes)
                    currentFile = Path.Combine(directory, $"chat-ocr-{now():yyyyMMdd-HHmmss}-{session}-{++fileSequence:D4}.jsonl");
                // If cleanup cannot make room, the line is dropped.
                if (!Prune(bytes.Length)) { Interlocked.Increment(ref dropped); continue; }
                // Appending is refused when the target is a reparse point.
                if (File.Exists(currentFile) && (File.GetAttributes(currentFile) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Trace file must not be a reparse point.");
                // The file is opened and closed for each record; FileShare.Read lets readers view
                // it meanwhile.
                using var file = new FileStream(currentFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                await file.WriteAsync(bytes).ConfigureAwait(false);
                // The stamp comes from the injected clock so Prune's ordering and retention cutoff
                // use the same time source.
                File.SetLastWriteTimeUtc(currentFile, now().UtcDateTime);
            } catch (Exception ex) { ReportFailure(ex); }
        }
    }

    /// <summary>
    /// Runs before every entry, recreating the directory if it was removed while logging.
    /// </summary>
    private void PrepareDirectory() {
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Trace directory must not be a reparse point.");
    }

    /// <summary>
    /// Containers are changed in place and returned as is; string leaves come back as new nodes,
    /// which the parent stores when the reference differs.
    /// </summary>
    private JsonNode? RedactStrings(JsonNode? node) {
        switch (node) {
            case JsonObject obj:
                // Keys are copied with ToArray because assigning obj[key] while enumerating would
                // modify the collection.
                foreach (var key in obj.Select(pair => pair.Key).ToArray()) {
                    var child = obj[key];
                    var redacted = RedactStrings(child);
                    if (!ReferenceEquals(child, redacted)) obj[key] = redacted;
                }
                return node;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++) {
                    var child = array[i];
                    var redacted = RedactStrings(child);
                    if (!ReferenceEquals(child, redacted)) array[i] = redacted;
                }
                return node;
            // Only string values are sanitized; numbers, booleans and nulls pass through.
            case JsonValue value when value.TryGetValue(out string? text):
                return JsonValue.Create(sanitize(text));
            default:
                return node;
        }
    }

    /// <summary>Deletes only oldest files matching this recorder's own precise name shape.</summary>
    private bool Prune(long incoming) {
        // Files are ordered oldest first, by write time then ordinal name, and the loop deletes
        // from the front until it reaches a file that is within retention while the total plus
        // incoming fits maxBytes.
        var files = new DirectoryInfo(directory)
            .EnumerateFiles("chat-ocr-*.jsonl", SearchOption.TopDirectoryOnly)
            .Where(file => OwnedName.IsMatch(file.Name) && (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(file => file.LastWriteTimeUtc)
            .ThenBy(file => file.Name, StringComparer.Ordinal)
            .ToList();
        var total = files.Sum(file => file.Length);
        var cutoff = now().UtcDateTime - retention;
        foreach (var file in files) {
            if (file.LastWriteTimeUtc >= cutoff && total + incoming <= maxBytes) break;
            try {
                var length = file.Length;
                file.Delete();
                total -= length;
                // A failed delete leaves total unchanged, so the call can still return false;
                // deleting the file in use clears currentFile.
                if (string.Equals(file.FullName, currentFile, StringComparison.OrdinalIgnoreCase)) currentFile = null;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        // Guarantees a target name after any prune, including the first one and after the current
        // file was deleted.
        currentFile ??= Path.Combine(directory, $"chat-ocr-{now():yyyyMMdd-HHmmss}-{session}-{++fileSequence:D4}.jsonl");
        // The size cap must leave room for the whole incoming line; the retention check passes zero.
        return total + incoming <= maxBytes;
    }

    /// <summary>
    /// Only the first failure is reported, and only the exception type name; exceptions from the
    /// callback are swallowed.
    /// </summary>
    private void ReportFailure(Exception error) {
        if (Interlocked.Exchange(ref reportedFailure, 1) == 0) {
            try { onError?.Invoke(error.GetType().Name); } catch { }
        }
    }

    /// <summary>
    /// Disposal runs once: it stops the timer and completes the channel, the writer drains what is
    /// queued and ends, and later calls just await the finished task.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref disposed, 1) == 0) {
            cleanup.Dispose();
            pending.Writer.TryComplete();
        }
        await writer.ConfigureAwait(false);
    }

    private sealed record Entry(DateTimeOffset At, string Kind, string Frame, object? Data, TaskCompletionSource? Barrier = null);
}

/// <summary>Correlates the background translation worker's coalesced segments with frame capture times.</summary>
public sealed class ChatOcrTranslationTrace {
    private ChatOcrTraceLog log;
    private readonly object gate = new();
    private readonly Dictionary<(string Session, string Segment), Pending> pending = [];
    /// <summary>
    /// Millisecond clock, tick count by default; capture values passed to Submitted must come from
    /// the same clock.
    /// </summary>
    private readonly Func<long> clock;

    public ChatOcrTranslationTrace(ChatOcrTraceLog log, Func<long>? milliseconds = null) {
        this.log = log;
        clock = milliseconds ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Resubmitting a key overwrites its entry and resets request and first-text state; e.g.
    /// capture 1000 and clock 1250 give queueMilliseconds 250.
    /// </summary>
    public void Submitted(string session, string segment, string frame, long capture) {
        lock (gate) {
            var now = clock();
            // Entries queued more than 180 seconds ago are logged as expired and removed before
            // the new one is added.
            foreach (var key in pending.Where(pair => now - pair.Value.Queued > 180_000).Select(pair => pair.Key).ToArray()) {
                log.TryWrite("translation_trace_expired", pending[key].Frame, new { segment = key.Segment });
                pending.Remove(key);
            }
            // At 256 tracked entries the earliest queued is evicted, keeping the table bounded.
            while (pending.Count >= 256) {
                var oldest = pending.MinBy(pair => pair.Value.Queued);
                log.TryWrite("translation_trace_expired", oldest.Value.Frame, new { segment = oldest.Key.Segment, reason = "capacity" });
                pending.Remove(oldest.Key);
            }
            pending[(session, segment)] = new Pending(frame, capture, now);
            log.TryWrite("translation_queued", frame, new { segment, queueMilliseconds = Math.Max(0, now - capture) });
        }
    }

    /// <summary>
    /// Only the first start after a submit is logged; useful is the time spent queued, and an
    /// untracked key is ignored.
    /// </summary>
    public void Starting(string session, string segment) {
        lock (gate) {
            if (!pending.TryGetValue((session, segment), out var item) || item.Request is not null) return;
            var now = clock();
            pending[(session, segment)] = item with { Request = now };
            log.TryWrite("translation_request", item.Frame, new { segment, useful = Math.Max(0, now - item.Queued) });
        }
    }

    public void FirstText(string session, string segment, string translatedText) {
        lock (gate) {
            // Only the first non-blank text after a submit is logged; the text itself stays out of
            // the trace, which records timings only.
            if (string.IsNullOrWhiteSpace(translatedText) || !pending.TryGetValue((session, segment), out var item) || item.First) return;
            var now = clock();
            pending[(session, segment)] = item with { First = true };
            // requestMilliseconds is null when Starting never ran for this submission.
            log.TryWrite("translation_first_text", item.Frame, new {
                segment, captureMilliseconds = Math.Max(0, now - item.Capture),
                requestMilliseconds = item.Request is { } request ? Math.Max(0, now - request) : (long?)null
            });
        }
    }

    public void Completed(string session, string segment, string status, string translatedText, string errorCode) {
        lock (gate) {
            // Completion ends tracking, so a later completion of the same segment is ignored.
            if (!pending.Remove((session, segment), out var item)) return;
            var now = clock();
            // Only the translated text length is logged, and firstText records whether FirstText
            // had fired.
            log.TryWrite("translation_completed", item.Frame, new {
                segment, status, errorCode, translatedCharacters = translatedText?.Length ?? 0,
                captureMilliseconds = Math.Max(0, now - item.Capture), firstText = item.First
            });
        }
    }

    private sealed record Pending(string Frame, long Capture, long Queued, long? Request = null, bool First = false);
}
