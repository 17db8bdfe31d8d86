using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Appends a download body to the partial file that already holds its first bytes, for
/// OcrAssetDownloader's resumed downloads.
/// </summary>
internal static class RangeBodyCompleter
{
    /// <summary>
    /// Progress is reported at most this often while bytes arrive.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The saved bytes stay a valid prefix only when the server answered 206 with a range that
    /// starts right after them; any other answer carries the whole body, so nothing is kept and
    /// the partial file is rewritten from the start.
    /// </summary>
    internal static long NormalizedCachedPrefixLength(long saved, HttpStatusCode status,
        ContentRangeHeaderValue? range) =>
        saved > 0 && status == HttpStatusCode.PartialContent && range?.From == saved ? saved : 0;

    /// <summary>
    /// Reads into buffer until the body ends, writing each chunk and advancing the saved count.
    /// When no bytes arrive for waitSeconds, waiting is reported once per stall; when none arrive
    /// within stallTimeout, the read is abandoned with OperationCanceledException, which the
    /// downloader reports as a timeout and retries from the saved length.
    /// </summary>
    internal static async Task CompleteAsync(
        byte[] buffer,
        Func<Task<int>> read,
        Func<byte[], int, Task> write,
        Action report,
        Action reportWaiting,
        Func<Task> flush,
        Func<long> getSaved,
        Action<long> setSaved,
        TimeSpan stallTimeout,
        int waitSeconds)
    {
        var wait = TimeSpan.FromSeconds(Math.Max(0, waitSeconds));
        var sinceReport = Stopwatch.StartNew();
        while (true)
        {
            var pending = read();
            var first = wait < stallTimeout ? wait : stallTimeout;
            var count = await ReadWithinAsync(pending, first);
            if (count is null && first < stallTimeout)
            {
                reportWaiting();
                count = await ReadWithinAsync(pending, stallTimeout - first);
            }
            if (count is null)
            {
                // The abandoned read ends once the response stream is disposed; its failure is
                // observed here so it is not raised as an unobserved task exception.
                _ = pending.ContinueWith(static task => _ = task.Exception,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                throw new OperationCanceledException("下载停滞");
            }
            if (count == 0)
            {
                break;
            }
            await write(buffer, count.Value);
            setSaved(getSaved() + count.Value);
            if (sinceReport.Elapsed >= ReportInterval)
            {
                report();
                sinceReport.Restart();
            }
        }
        await flush();
        report();
    }

    private static async Task<int?> ReadWithinAsync(Task<int> pending, TimeSpan limit)
    {
        try
        {
            return await pending.WaitAsync(limit);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }
}
