/*
 * Downloads an update package into a cache directory and returns the path of the finished file
 * only after its SHA-256 hex digest matches the expected value. DownloadAsync first reuses an
 * earlier completed download, then lets the parallel path try, and otherwise streams one GET into
 * the partial file, resuming from its length with a Range request. State between calls lives on
 * disk: the partial file, a validator file holding the server's ETag or Last-Modified text, and a
 * completion marker written last. Transient failures are retried with jittered backoff, and a
 * stalled read becomes a retry. A pause through the control object ends the connection, and the
 * transfer then reconnects from the bytes on disk.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// One progress snapshot; TotalBytes is null when the size is unknown, Attempt carries the
/// zero-based attempt number on Downloading and Retrying reports, and RetryAfter is the wait before
/// the next attempt.
/// </summary>
public sealed record UpdateDownloadProgress(
    UpdateDownloadStage Stage,
    long BytesReceived,
    long? TotalBytes,
    double BytesPerSecond = 0,
    TimeSpan? EstimatedRemaining = null,
    int Attempt = 0,
    TimeSpan? RetryAfter = null);

/// <summary>
/// Tuning for a download; the single-stream path reads MaximumAttempts, MaximumRedirects,
/// StallTimeout and MaximumConnections, and the whole record is passed to the parallel path.
/// </summary>
internal sealed record UpdateDownloadOptions(
    int MaximumAttempts = 3,
    int MaximumRedirects = 5,
    TimeSpan? RetryDelay = null,
    TimeSpan? StallTimeout = null,
    int MaximumConnections = 1,
    long MinimumParallelSize = 16L * 1024 * 1024,
    int SegmentSize = 4 * 1024 * 1024,
    Action<string>? DiagnosticWriter = null)
{
    /// <summary>
    /// Per-read stall limit: StallTimeout, or 30 s when unset, but never above 10 s, so the default
    /// gives 10 s and a 5 s setting gives 5 s.
    /// </summary>
    internal TimeSpan ReadStallTimeout =>
        TimeSpan.FromTicks(Math.Min((StallTimeout ?? TimeSpan.FromSeconds(30)).Ticks, TimeSpan.FromSeconds(10).Ticks));

    internal void Trace(string message)
    {
        // Diagnostic output must not break a download, so anything the writer throws is swallowed.
        try { DiagnosticWriter?.Invoke(message); }
        catch { }
    }

    /// <summary>
    /// Sends a download request and follows up to MaximumRedirects redirects that the handler left
    /// to the caller; each hop keeps the Range and If-Range headers of the first request.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // hop counts redirects already followed; with MaximumRedirects 5, five are followed and a
        // sixth redirect reply throws.
        for (int hop = 0; ; hop++)
        {
            HttpResponseMessage response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // Any other status, or a redirect status without a Location header, is handed back
            // undisposed, since its body is still to be read.
            if ((int)response.StatusCode is not (301 or 302 or 303 or 307 or 308)
                || response.Headers.Location is not { } location)
                return response;
            // The redirect reply is disposed before the limit check, so its connection is freed
            // even when the method throws.
            response.Dispose();
            if (hop >= MaximumRedirects)
                throw new HttpRequestException("更新下载的重定向次数过多。", null, response.StatusCode);
            // Each hop is a GET; a relative Location is resolved against the URI of the request
            // that received the redirect.
            HttpRequestMessage next = new(HttpMethod.Get, new Uri(request.RequestUri!, location));
            foreach (var header in request.Headers)
                next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request = next;
            // Only the host is written, not the path or query.
            Trace($"redirect {hop + 1} to {next.RequestUri!.Host}");
        }
    }
}

internal sealed class UpdatePackageDownloader(
    HttpClient client,
    string cacheDirectory,
    UpdateDownloadOptions? options = null)
{
    /// <summary>
    /// A null options argument means all defaults.
    /// </summary>
    private readonly UpdateDownloadOptions settings = options ?? new();

    public async Task<string> DownloadAsync(
        Uri uri,
        string identity,
        string sha256,
        IProgress<UpdateDownloadProgress>? progress = null,
        UpdateDownloadControl? control = null,
        CancellationToken cancellationToken = default)
    {
        // The partial file is also the returned result; it is never renamed, and the marker file
        // beside it is what marks it complete.
        string partial = Path.Combine(cacheDirectory, "download.partial");
        string validator = Path.Combine(cacheDirectory, "validator");
        Directory.CreateDirectory(cacheDirectory);

        // The marker's content is not compared, so the hash alone decides whether an earlier file
        // is reused.
        if (File.Exists(Path.Combine(cacheDirectory, "download.complete")) && File.Exists(partial)
            && await MatchesAsync(partial, sha256, cancellationToken))
        {
            Report(UpdateDownloadStage.Verifying,
                new FileInfo(partial).Length, null);
            return partial;
        }

        // attempt counts failed tries toward MaximumAttempts; a pause followed by a resume does
        // not advance it.
        for (int attempt = 0; ; attempt++)
        {
            TimeSpan? retryAfter = null;
            try
            {
                // Connecting reports the bytes already on disk, which is where this attempt
                // resumes.
                Report(UpdateDownloadStage.Connecting, ResumeOffset(), null);
                UpdateDownloadControl? activeControl = control;
                // A pause taken between attempts holds the next connection until it is resumed.
                await (activeControl?.WaitWhilePausedAsync(cancellationToken) ?? Task.CompletedTask);
                activeControl?.Resume();
                // Without a caller control, a private one still supplies a cancellation token and
                // paused time for the read loop.
                UpdateDownloadControl attemptControl = activeControl ?? new UpdateDownloadControl();
                UpdateParallelDownload? parallel = null;

                try
                {
                    parallel = new();
                    // The parallel path goes first; when it returns false, the single-stream path
                    // below runs within the same attempt.
                    if (await parallel.TryDownloadAsync(client, uri, partial, sha256, progress, activeControl, settings, cancellationToken))
                    {
                        Report(UpdateDownloadStage.Verifying, new FileInfo(partial).Length, null);
                        // After a parallel success the identity string, not a server validator,
                        // goes into the validator file.
                        File.WriteAllText(validator, identity, System.Text.UTF8Encoding.UTF8);
                        File.WriteAllText(Path.Combine(cacheDirectory, "download.complete"), identity, System.Text.UTF8Encoding.UTF8);
                        return partial;
                    }
                }
                catch (Exception error) when (settings.MaximumConnections > 1)
                {
                    // Parallel failures are swallowed only when more than one connection is
                    // configured; otherwise they reach the retry handlers below like any other
                    // failure.
                    settings.Trace("parallel fallback: " + error.Message);
                }
                finally
                {
                    // Disposed on every path, including a successful return.
                    parallel?.Dispose();
                }

                HttpRequestMessage request = new(HttpMethod.Get, uri);
                // Read again here rather than reusing the earlier value, so the request matches
                // the file as it is after the parallel path.
                long offset = ResumeOffset();
                if (offset > 0)
                {
                    // Open-ended range, for example bytes=4194304- to fetch everything after the
                    // first 4 MiB.
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                    if (File.Exists(validator))
                    {
                        // If-Range asks the server to send the whole file with 200 instead of 206
                        // when the stored validator no longer matches; that 200 is handled below
                        // by starting over.
                        request.Headers.TryAddWithoutValidation(
                            "If-Range",
                            await File.ReadAllTextAsync(validator, cancellationToken));
                    }
                }

                settings.Trace($"download attempt {attempt}, offset {offset}, uri {uri.Host}");
                using HttpResponseMessage response = await settings.SendAsync(
                    client,
                    request,
                    cancellationToken);
                // Only the delta form of Retry-After is kept; it is captured before any throw so
                // the retry handler can honour it.
                retryAfter = response.Headers.RetryAfter?.Delta;

                // A 206 must start exactly at the requested offset; otherwise it throws with a 206
                // status, which the retry handler treats as transient and answers by discarding
                // the partial file.
                if (response.StatusCode == HttpStatusCode.PartialContent
                    && response.Content.Headers.ContentRange?.From != offset)
                    throw new HttpRequestException("Invalid HTTP range response", null, response.StatusCode);

                // A 200 to a ranged request carries the whole body, so the partial file and
                // validator are deleted and an empty file is created before writing from byte
                // zero.
                if (response.StatusCode == HttpStatusCode.OK && offset > 0)
                {
                    Discard();
                    await using FileStream fresh = new(
                        partial,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read);
                    offset = 0;
                }

                // Non-success statuses throw here with their status, which IsTransient classifies.
                response.EnsureSuccessStatusCode();
                // A resumed request must get 206; any other success status throws an exception
                // that is not retried.
                if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                    throw new InvalidOperationException("resume was not requested");

                // Only unencoded bodies are accepted, since offsets and the hash refer to the
                // stored bytes; the thrown status is usually 200 or 206, so the retry also
                // discards the partial file.
                if (response.Content.Headers.ContentEncoding.Any(encoding => !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase)))
                    throw new HttpRequestException("Unsupported content encoding", null, response.StatusCode);

                ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                EntityTagHeaderValue? etag = response.Headers.ETag;
                string? lastModified = response.Content.Headers.LastModified?.ToString("R");
                // ETag text wins over Last-Modified in RFC 1123 form; the value is empty when the
                // server sends neither.
                string remoteValidator = etag?.ToString() ?? lastModified ?? "";

                long? total = response.Content.Headers.ContentLength;
                // On a 206, Content-Length counts only the remaining bytes, so the full size from
                // Content-Range replaces it: resuming at 4 MiB of 10 MiB gives Content-Length 6
                // MiB but total 10 MiB, which is what current is compared against.
                if (range?.Length is { } ranged)
                    total = ranged;

                // On a resume the server's validator must match the stored one, either as equal
                // ETag tags (weakness ignored) or as equal Last-Modified text; a mismatch or a
                // missing file throws with the reply's status, so the retry restarts from zero.
                if (offset > 0 && (etag is not null || lastModified is not null))
                {
                    if (!File.Exists(validator))
                        throw new HttpRequestException("Missing validator", null, response.StatusCode);

                    string expected = await File.ReadAllTextAsync(validator, cancellationToken);
                    EntityTagHeaderValue? expectedTag = EntityTagHeaderValue.TryParse(
                        expected,
                        out EntityTagHeaderValue? parsedTag)
                        ? parsedTag
                        : null;
                    bool validatorMatches = expectedTag is not null && etag is not null
                        && string.Equals(expectedTag.Tag, etag.Tag, StringComparison.Ordinal);
                    if (!validatorMatches && !string.Equals(expected, lastModified, StringComparison.Ordinal))
                    {
                        throw new HttpRequestException("Validator mismatch", null, response.StatusCode);
                    }
                }

                // A fresh download records the server's validator for later If-Range and resume
                // checks.
                if (offset == 0 && remoteValidator.Length > 0)
                    File.WriteAllText(validator, remoteValidator, System.Text.UTF8Encoding.UTF8);

                await using FileStream file = new(
                    partial,
                    offset > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read);
                // Append keeps the existing bytes and Create truncates; SetLength pins the length
                // to offset so writing continues exactly where the range starts.
                file.SetLength(offset);
                await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);

                Report(UpdateDownloadStage.Downloading, offset, total);
                byte[] buffer = new byte[1024 * 1024];
                long current = offset;
                Stopwatch clock = Stopwatch.StartNew();
                TimeSpan pausedTime = TimeSpan.Zero;

                while (true)
                {
                    TimeSpan waitStarted = clock.Elapsed;
                    // Each read gets its own stall timer, linked with the control's cancellation
                    // and the caller's token, so any of the three can end the read.
                    using var timeout = new CancellationTokenSource(settings.ReadStallTimeout);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        activeControl?.Cancellation ?? attemptControl.Cancellation,
                        timeout.Token,
                        cancellationToken);
                    int read;
                    try
                    {
                        read = await stream.ReadAsync(buffer, linked.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        pausedTime += clock.Elapsed - waitStarted;
                        // A fired timer with no pause or cancel requested is a stall;
                        // EndOfStreamException is an IOException, so it is retried and resumes
                        // from the bytes on disk.
                        if (!(activeControl?.IsCancellationRequested ?? attemptControl.IsCancellationRequested)
                            && timeout.IsCancellationRequested)
                        {
                            settings.Trace($"download stall at {current} bytes");
                            throw new EndOfStreamException("Transfer stalled");
                        }

                        // A pause has torn down this transfer's connection: wait for the user's
                        // resume, then reconnect from the bytes on disk with a ranged request.
                        progress?.Report(new(UpdateDownloadStage.Paused, current, total));
                        await (activeControl ?? attemptControl).WaitWhilePausedAsync(cancellationToken);
                        (activeControl ?? attemptControl).Resume();
                        // Unwinding disposes the file stream, which flushes the written bytes, so
                        // the next ResumeOffset counts them.
                        throw new ResumedTransfer();
                    }
                    pausedTime += clock.Elapsed - waitStarted;
                    if (read == 0)
                    {
                        // An early end of a body with a known size is treated like a stall and
                        // retried from the bytes on disk.
                        if (total is { } expected && current < expected)
                            throw new EndOfStreamException("Unexpected end of stream");
                        break;
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    current += read;

                    // Speed leaves out the control's paused time and counts only this connection's
                    // bytes: 8 MiB since offset in 4 s of unpaused time is 2 MiB/s, and 10 MiB
                    // left gives an ETA of 5 s.
                    TimeSpan paused = activeControl is null ? attemptControl.PausedTime : activeControl.PausedTime;
                    TimeSpan elapsed = clock.Elapsed - paused;
                    double speed = elapsed.TotalSeconds > 0 ? (current - offset) / elapsed.TotalSeconds : 0;
                    TimeSpan? eta = speed > 0 && total is { } knownTotal && knownTotal > current
                        ? TimeSpan.FromSeconds((knownTotal - current) / speed)
                        : null;
                    progress?.Report(new(UpdateDownloadStage.Downloading, current, total, speed, eta, attempt));
                }

                // The file is still open, so its buffered tail is written out before it is hashed.
                await file.FlushAsync(cancellationToken);
                Report(UpdateDownloadStage.Verifying, current, total);
                if (await MatchesAsync(partial, sha256, cancellationToken))
                {
                    // The marker is written last, after the hash check, so it exists only beside a
                    // file that passed verification here.
                    File.WriteAllText(validator, remoteValidator, System.Text.UTF8Encoding.UTF8);
                    File.WriteAllText(Path.Combine(cacheDirectory, "download.complete"), identity, System.Text.UTF8Encoding.UTF8);
                    return partial;
                }

                // A hash mismatch is not transient, so it escapes the retry loop; the partial file
                // is closed and deleted, so the next download starts from zero.
                await file.DisposeAsync();
                Discard();
                throw new InvalidDataException("SHA256 mismatch");
            }
            catch (ResumedTransfer) when (!cancellationToken.IsCancellationRequested)
            {
                // A resumed pause is no failed attempt: the same attempt reconnects at once.
                attempt--;
            }
            catch (Exception error) when (IsTransient(error) && attempt + 1 < settings.MaximumAttempts && !cancellationToken.IsCancellationRequested)
            {
                // Failures thrown on a 200 or 206 reply (bad range, encoding or validator) mean
                // the stored bytes cannot be resumed, so they are deleted; stalls keep them.
                if (error is HttpRequestException { StatusCode: HttpStatusCode.PartialContent or HttpStatusCode.OK })
                {
                    Discard();
                }

                // Exponential backoff with jitter: attempt 0 waits 250–499 ms and attempt 1 waits
                // 500–999 ms; from attempt 7 both bounds are capped at 30000, giving exactly 30 s.
                int minDelay = Math.Min(250 * (1 << attempt), 30000);
                int maxDelay = Math.Min(minDelay * 2, 30000);
                int delay = Random.Shared.Next(minDelay, maxDelay);
                // A longer server Retry-After replaces the computed delay.
                var totalDelay = retryAfter is { } retry && retry > TimeSpan.FromMilliseconds(delay)
                    ? retry
                    : TimeSpan.FromMilliseconds(delay);

                // The report carries the attempt that just failed and the wait before the next
                // one.
                progress?.Report(new(UpdateDownloadStage.Retrying, ResumeOffset(), null, Attempt: attempt, RetryAfter: totalDelay));
                await Task.Delay(totalDelay, cancellationToken);
            }
        }

        // Bytes already on disk; zero when there is no partial file.
        long ResumeOffset() => File.Exists(partial)
            ? new FileInfo(partial).Length
            : 0;

        // The validator is deleted with the data, so a later resume never pairs a new file with an
        // old validator.
        void Discard()
        {
            File.Delete(partial);
            File.Delete(validator);
        }

        void Report(
            UpdateDownloadStage stage,
            long bytes,
            long? total)
        {
            progress?.Report(new(stage, bytes, total));
        }
    }

    /// <summary>
    /// Connection errors with no status, 408, 429, 5xx, failures raised on a 200 or 206 reply,
    /// cancellations other than the caller's, and IO errors are retried; other HTTP statuses fail at once.
    /// </summary>
    private static bool IsTransient(Exception error) => error is HttpRequestException
    {
        // 200 and 206 are listed because the code above throws its own HttpRequestException with
        // the reply's status for range, encoding and validator problems.
        StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or HttpStatusCode.PartialContent or HttpStatusCode.OK
            or >= HttpStatusCode.InternalServerError
    }
        or OperationCanceledException or IOException;

    /// <summary>Ends a transfer that was paused and has been resumed.</summary>
    private sealed class ResumedTransfer : Exception;

    internal static async Task<bool> MatchesAsync(string file, string expected, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(file);
        byte[] value = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields uppercase hex, so the expected digest may be given in either
        // case.
        return Convert.ToHexString(value).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
