/*
 * Keeps usage reports on disk until they are sent, with one protected file per event ID in a
 * directory named by the SHA-256 hash of the owner. SaveAsync creates or merges a record, and
 * FlushAsync sends complete records and deletes the ones the sender accepts. One semaphore
 * serializes all file access within an instance. FlushAsync releases it around each send, so the
 * network call does not hold up saves. The first save or flush for an owner turns that owner's
 * leftover incomplete records into failed complete ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.commercial;

internal sealed class UsageOutbox
{
    /// <summary>
    /// Both limits count every file under root, across all owners.
    /// </summary>
    private const int MaximumFiles = 10000;
    private const long MaximumBytes = 32L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string root;
    private readonly Action<string>? warn;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Owners whose directory has already been through Recover in this instance.
    /// </summary>
    private readonly HashSet<string> recovered = new(StringComparer.Ordinal);
    public UsageOutbox(string root, Action<string>? warn = null) { this.root = root; this.warn = warn; }

    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private string DirectoryFor(string owner) => Path.Combine(root, Hash(owner));
    private string PathFor(string owner, string id) => Path.Combine(DirectoryFor(owner), id + ".dat");
    /// <summary>
    /// Purpose string handed to protect and unprotect, derived from the owner hash.
    /// </summary>
    private static string Purpose(string owner) => "usage-outbox-v1:" + Hash(owner);

    public async Task SaveAsync(string owner, ClientUsageReport report, bool complete)
    {
        // The ID becomes the file name and Read insists the two match, so only the 32-hex-digit
        // "N" form is accepted.
        if (!Guid.TryParseExact(report.UsageEventId, "N", out _))
            throw new InvalidDataException("A stable usage event ID is required.");
        await gate.WaitAsync();
        try
        {
            Recover(owner);
            string path = PathFor(owner, report.UsageEventId);
            if (File.Exists(path))
            {
                var old = Read(owner, path);
                if (old is not null)
                {
                    // A stored complete record wins and takes only a missing message or session ID
                    // from the new one. A stored incomplete record is replaced but keeps its first
                    // OccurredAt, so a report begun at T0 and finished at T1 stays dated T0. An
                    // unreadable stored file is simply overwritten.
                    report = old.Complete
                        ? old.Report with
                        {
                            MessageId = string.IsNullOrEmpty(old.Report.MessageId) ? report.MessageId : old.Report.MessageId,
                            SessionId = string.IsNullOrEmpty(old.Report.SessionId) ? report.SessionId : old.Report.SessionId
                        }
                        : report with { OccurredAt = old.Report.OccurredAt };
                    // Once complete, a record never returns to incomplete.
                    complete |= old.Complete;
                }
            }
            // Capacity is checked only for new events, so updates to records already on disk still
            // succeed when the store is full. The enumeration stops after MaximumFiles + 1
            // entries.
            if (!File.Exists(path) && Directory.Exists(root))
            {
                var files = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Take(MaximumFiles + 1).ToArray();
                if (files.Length >= MaximumFiles || files.Sum(f => f.Length) >= MaximumBytes)
                    throw new IOException("usage_outbox_capacity_reached");
            }
            Write(owner, path, new Entry(owner, report, complete));
        }
        finally { gate.Release(); }
    }

    public async Task FlushAsync(string owner,
        Func<ClientUsageReport, CancellationToken, Task<bool>> send,
        CancellationToken cancellationToken = default)
    {
        // The first locked step only snapshots up to 100 record files.
        await gate.WaitAsync(cancellationToken); string[] files;
        try
        {
            Recover(owner); string directory = DirectoryFor(owner);
            files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.dat").Take(100).ToArray() : Array.Empty<string>();
        }
        finally { gate.Release(); }
        foreach (string path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await gate.WaitAsync(cancellationToken); Entry? entry;
            try { entry = File.Exists(path) ? Read(owner, path) : null; } finally { gate.Release(); }
            // Unreadable and still incomplete records are skipped and stay on disk.
            if (entry is not { Complete: true }) continue;
            // A false result stops this flush and leaves the remaining files for a later one.
            if (!await send(entry.Report, cancellationToken)) break;
            await gate.WaitAsync(cancellationToken);
            // The file is deleted only if it still equals the entry that was sent. If a save
            // changed it meanwhile, for example by adding a message ID, the file stays and is sent
            // again later.
            try { if (File.Exists(path) && Read(owner, path) == entry) File.Delete(path); } finally { gate.Release(); }
        }
    }

    private sealed record Entry(string Owner, ClientUsageReport Report, bool Complete);
    /// <summary>
    /// Runs once per owner per instance. Each record still incomplete at that point is rewritten as
    /// complete, with Success false, ErrorCode process_interrupted and UsageObserved false, so
    /// FlushAsync will send it.
    /// </summary>
    private void Recover(string owner)
    {
        if (!recovered.Add(owner))
            return;
        string directory = DirectoryFor(owner);
        if (!Directory.Exists(directory))
            return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.dat"))
        {
            var entry = Read(owner, file);
            if (entry is not null && !entry.Complete)
                Write(owner, file, entry with
                {
                    Complete = true,
                    Report = entry.Report with
                    {
                        Success = false,
                        ErrorCode = "process_interrupted",
                        UsageObserved = false
                    }
                });
        }
    }

    /// <summary>
    /// Rejects files over 16 KiB before reading, then unprotects, deserializes and checks the
    /// owner, the ID format and the file name. Any failure warns and returns null, leaving the file
    /// in place, and the decrypted bytes are zeroed afterwards.
    /// </summary>
    private Entry? Read(string owner, string path)
    {
        byte[]? bytes = null;
        try
        {
            if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException();
            bytes = ProtectedCredentialStore.UnprotectBytes(File.ReadAllBytes(path), Purpose(owner));
            var entry = JsonSerializer.Deserialize<Entry>(bytes, Json);
            if (entry is null || entry.Owner != owner || !Guid.TryParseExact(entry.Report.UsageEventId, "N", out _)
                || Path.GetFileNameWithoutExtension(path) != entry.Report.UsageEventId)
            {
                throw new InvalidDataException();
            }
            return entry;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException or InvalidDataException) { warn?.Invoke("usage_outbox_unreadable"); return null; }
        finally { if (bytes != null) CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Plaintext is capped at 12 KiB, below Read's 16 KiB file limit. Protected bytes go to a .tmp
    /// file that is flushed to disk and then moved over the target, so the target is only replaced
    /// by a fully written file. A leftover temp file is removed, and errors while removing it are
    /// ignored.
    /// </summary>
    private static void Write(string owner, string path, Entry entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
        if (bytes.Length > 12 * 1024) throw new InvalidDataException("usage_event_too_large");
        string temp = path + ".tmp";
        try
        {
            byte[] encrypted = ProtectedCredentialStore.ProtectBytes(bytes, Purpose(owner));
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { stream.Write(encrypted); stream.Flush(flushToDisk: true); }
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
