/*
 * Keeps a rolling JSON-lines log of captions that failed, for diagnostics. Each append rereads the
 * whole file, drops lines that fail to parse and records older than 24 hours, adds the new record
 * and keeps the newest 100 by creation time. It then rewrites the file through a temporary copy.
 * The semaphore serializes appends made through one instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.diagnostics;

public sealed class FailedCaptionDiagnosticStore
{
    /// <summary>
    /// Caps the file. With 100 kept records plus a new one, the single oldest record is dropped.
    /// </summary>
    private const int MaximumRecords = 100;
    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    private readonly string path;
    private readonly SemaphoreSlim gate = new(1, 1);

    public FailedCaptionDiagnosticStore(string? path = null)
    {
        this.path = path ?? EchoAppData.PathFor("diagnostics", "failed-captions.jsonl");
    }

    public async Task AppendAsync(string sessionId, CaptionSegment segment, string reason, CancellationToken cancellationToken = default)
    {
        // WaitAsync sits outside the try, so a wait that is cancelled never reaches Release.
        await gate.WaitAsync(cancellationToken);
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset cutoff = now - Retention;
            var records = new System.Collections.Generic.List<FailedCaptionDiagnostic>();
            if (File.Exists(path))
            {
                foreach (string line in await File.ReadAllLinesAsync(path, cancellationToken))
                {
                    try
                    {
                        var item = JsonSerializer.Deserialize<FailedCaptionDiagnostic>(line);
                        // A malformed line is skipped silently, so one bad line does not block
                        // later appends.
                        if (item is not null && item.CreatedAtUtc >= cutoff) records.Add(item);
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            records.Add(new FailedCaptionDiagnostic(now, sessionId, segment.Id, segment.Speaker.ToString(), segment.Language, segment.Text, reason));
            // Sorting before TakeLast drops the oldest records even if the file's lines were out
            // of time order.
            records = records.OrderBy(item => item.CreatedAtUtc).TakeLast(MaximumRecords).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is written to a temporary copy and then moved over the original, so a
            // cancelled or failed write leaves the existing log unchanged.
            string temporary = path + ".tmp";
            await File.WriteAllLinesAsync(temporary, records.Select(item => JsonSerializer.Serialize(item)), cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }
}
