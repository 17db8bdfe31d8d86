/*
 * Downloads a Whisper model to a file. A leftover .partial file is resumed with an HTTP Range
 * request, and fractional progress is reported as bytes arrive. The SHA-256 from the manifest is
 * checked before the file is moved into place under its final name.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.models;

public sealed record WhisperModelManifest(
    string Name,
    Uri DownloadUri,
    string Sha256);

public sealed class WhisperModelDownloader
{
    private readonly HttpClient client;

    public WhisperModelDownloader(HttpClient? client = null)
    {
        // The 30-minute timeout is applied only to a client created here; a caller-supplied client
        // keeps its own settings.
        this.client = client ?? ClientNetwork.CreateHttpClient(null, true);
        if (client is null)
            this.client.Timeout = TimeSpan.FromMinutes(30);
    }

    public async Task DownloadAsync(
        WhisperModelManifest manifest,
        string destination,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only the hex length is checked up front; a mismatched digest surfaces after the full
        // download.
        if (manifest.Sha256.Length != 64)
            throw new ArgumentException("模型清单必须包含 64 位 SHA-256。", nameof(manifest));

        var partialPath = destination + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
        long existingBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUri);
        if (existingBytes > 0L)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A server that ignores the Range header returns the whole body, so the stale partial file
        // is deleted and counting restarts from zero before appending.
        if (existingBytes > 0L && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            File.Delete(partialPath);
            existingBytes = 0L;
        }
        response.EnsureSuccessStatusCode();

        // On a 206 reply, Content-Length covers only the remaining bytes, so adding the resumed
        // count gives the full size: 40 MB kept plus 60 MB sent is 100 MB, and progress starts at
        // 0.4.
        long total = response.Content.Headers.ContentLength.GetValueOrDefault() + existingBytes;

        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = new FileStream(partialPath, FileMode.Append, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0) {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                existingBytes += read;
                if (total > 0L)
                    progress?.Report((double)existingBytes / total);
            }
        }

        await using (var stream = File.OpenRead(partialPath))
        {
            var actual = await SHA256.HashDataAsync(stream, cancellationToken);
            var actualHex = Convert.ToHexString(actual).ToLowerInvariant();
            if (!actualHex.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("模型 SHA-256 校验失败：" + manifest.Name);
        }
        // The destination is written only after the hash matches, and any existing file there is
        // replaced.
        File.Move(partialPath, destination, overwrite: true);
    }
}
