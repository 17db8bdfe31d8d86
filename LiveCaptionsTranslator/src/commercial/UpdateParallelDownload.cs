using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Downloads a large update package over several ranged connections at once into a side file,
/// which replaces the partial file only once its SHA-256 matches. It declines (false) when one
/// connection is configured, a partial download already exists, the package is smaller than
/// MinimumParallelSize or the server serves no ranges; the single-connection path then takes over.
/// </summary>
internal sealed class UpdateParallelDownload : IDisposable
{
    private string? sideFile;

    public async Task<bool> TryDownloadAsync(
        HttpClient client,
        Uri uri,
        string partial,
        string sha256,
        IProgress<UpdateDownloadProgress>? progress,
        UpdateDownloadControl? control,
        UpdateDownloadOptions settings,
        CancellationToken cancellationToken)
    {
        if (settings.MaximumConnections <= 1 || File.Exists(partial))
            return false;

        // A one-byte range tells whether ranges are served and how large the package is.
        long total;
        using (HttpRequestMessage probe = Ranged(uri, 0, 0))
        using (HttpResponseMessage reply = await settings.SendAsync(client, probe, cancellationToken))
        {
            if (reply.StatusCode != HttpStatusCode.PartialContent
                || reply.Content.Headers.ContentRange?.Length is not { } length
                || length < settings.MinimumParallelSize)
                return false;
            total = length;
        }

        sideFile = partial + ".parallel";
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, control?.Cancellation ?? CancellationToken.None);
        long next = -settings.SegmentSize;
        long received = 0;
        Stopwatch clock = Stopwatch.StartNew();
        settings.Trace($"parallel download, {settings.MaximumConnections} connections, {total} bytes");
        using (SafeFileHandle handle = File.OpenHandle(sideFile, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            RandomAccess.SetLength(handle, total);

            // Each worker takes the next free segment until none is left; a segment must come
            // back as a 206 that starts at its own offset and holds exactly its bytes.
            async Task WorkerAsync()
            {
                byte[] buffer = new byte[81920];
                long start;
                while ((start = Interlocked.Add(ref next, settings.SegmentSize)) < total)
                {
                    long end = Math.Min(start + settings.SegmentSize, total) - 1;
                    using HttpRequestMessage request = Ranged(uri, start, end);
                    using HttpResponseMessage response = await settings.SendAsync(client, request, linked.Token);
                    if (response.StatusCode != HttpStatusCode.PartialContent
                        || response.Content.Headers.ContentRange?.From != start)
                        throw new HttpRequestException("Invalid HTTP range response", null, response.StatusCode);
                    await using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token);
                    long position = start;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
                    {
                        if (position + read > end + 1)
                            throw new InvalidDataException("Range response longer than requested");
                        await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), position, linked.Token);
                        position += read;
                        long done = Interlocked.Add(ref received, read);
                        double seconds = (clock.Elapsed - (control?.PausedTime ?? TimeSpan.Zero)).TotalSeconds;
                        double speed = seconds > 0 ? done / seconds : 0;
                        progress?.Report(new(UpdateDownloadStage.Downloading, done, total, speed,
                            speed > 0 ? TimeSpan.FromSeconds((total - done) / speed) : null));
                    }
                    if (position != end + 1)
                        throw new EndOfStreamException("Unexpected end of stream");
                }
            }

            await Task.WhenAll(Enumerable.Range(0, settings.MaximumConnections).Select(_ => WorkerAsync()));
        }

        progress?.Report(new(UpdateDownloadStage.Verifying, total, total));
        if (!await UpdatePackageDownloader.MatchesAsync(sideFile, sha256, cancellationToken))
            throw new InvalidDataException("SHA256 mismatch");
        File.Move(sideFile, partial, true);
        sideFile = null;
        return true;
    }

    private static HttpRequestMessage Ranged(Uri uri, long from, long to) =>
        new(HttpMethod.Get, uri) { Headers = { Range = new RangeHeaderValue(from, to) } };

    /// <summary>
    /// A side file left by a failed or cancelled run is deleted, so it never mixes with the
    /// single-connection download.
    /// </summary>
    public void Dispose()
    {
        if (sideFile is null) return;
        try { File.Delete(sideFile); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
