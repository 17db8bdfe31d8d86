/*
 * Tracks the cost record for one provider request. BeginAsync builds a report with a fresh event
 * ID and writes it once, marked incomplete, through a recorder. While the request runs, the caller
 * fills in success, error, token, character and audio figures. DisposeAsync copies those into the
 * report and writes it again, marked complete. If the first write fails with a storage or crypto
 * error, the attempt is not Covered: EventId is null and AttachAsync does nothing, but disposal
 * still tries the final write.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.commercial;

internal sealed class UsageAttempt : IAsyncDisposable
{
    /// <summary>
    /// When set, this async-local value takes precedence over the client recorder for code in the
    /// same async flow, so a test can capture reports.
    /// </summary>
    internal static readonly AsyncLocal<Func<ClientUsageReport, bool, Task>?> TestRecorder = new();
    private readonly Func<ClientUsageReport, bool, Task>? save;
    private readonly Stopwatch timer = Stopwatch.StartNew();
    private ClientUsageReport report;

    public bool Covered { get; }
    public string? EventId => Covered ? report.UsageEventId : null;
    public bool Success { get; set; }
    public string ErrorCode { get; set; } = "request_incomplete";
    public string? RequestId { get; set; }
    public ModelTokenUsage Tokens { get; set; }
    public long CachedInputTokens { get; set; }
    public long OutputCharacters { get; set; }
    public bool CharacterUsageObserved { get; set; }
    public bool UsageComplete { get; set; }

    private UsageAttempt(ClientUsageReport report, Func<ClientUsageReport, bool, Task>? save, bool covered)
    {
        this.report = report;
        this.save = save;
        Covered = covered;
    }

    internal static Func<ClientUsageReport, bool, Task>? CaptureRecorder()
    {
        return TestRecorder.Value ?? CommercialClient.Instance.CreateUsageRecorder();
    }

    /// <summary>
    /// recorderCaptured lets a caller pass in a recorder it obtained earlier, including null,
    /// instead of capturing one here. With a null recorder nothing is ever saved.
    /// </summary>
    public static async Task<UsageAttempt> BeginAsync(string operation, string model, Uri endpoint,
        UsageContext? context = null, long characters = 0, long audioMilliseconds = 0,
        Func<ClientUsageReport, bool, Task>? recorder = null, bool recorderCaptured = false)
    {
        // The event ID uses the "N" format (32 hex digits, no hyphens), and ErrorCode starts as
        // request_incomplete, so a record that never reaches DisposeAsync reads as an unfinished
        // failure.
        var report = new ClientUsageReport(operation, model, false, null, audioMilliseconds, 0,
            characters, 0, "request_incomplete", null,
            context?.MessageId, context?.SessionId, context?.Channel, characters, 0, 0, 0, 0, false,
            Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, RegionFor(endpoint), false);
        if (!recorderCaptured)
            recorder = CaptureRecorder();
        if (recorder is null)
            return new UsageAttempt(report, null, false);
        try
        {
            await recorder(report, false);
            return new UsageAttempt(report, recorder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException or Win32Exception)
        {
            DiagnosticLog.Warning("usage-report", "成本待传写入失败；错误=" + ex.GetType().Name);
            return new UsageAttempt(report, recorder, false);
        }
    }

    /// <summary>
    /// Host comparison ignores case, and any host other than these two yields an empty region.
    /// </summary>
    internal static string RegionFor(Uri endpoint)
    {
        if (endpoint.Host.Equals("dashscope.aliyuncs.com", StringComparison.OrdinalIgnoreCase))
            return "cn-beijing";
        if (endpoint.Host.Equals("dashscope-intl.aliyuncs.com", StringComparison.OrdinalIgnoreCase))
            return "ap-southeast-1";
        return "";
    }

    public void SetAudioUsage(long sentMilliseconds, long providerMilliseconds, bool taskFinished)
    {
        report = report with { AudioMilliseconds = sentMilliseconds, ProviderAudioMilliseconds = providerMilliseconds };
        // Usage counts as complete only when the task finished and the provider reported audio;
        // taskFinished true with providerMilliseconds 0 gives false.
        UsageComplete = taskFinished && providerMilliseconds > 0;
    }

    public async ValueTask DisposeAsync()
    {
        if (save is not null)
        {
            report = report with { Success = Success };
            // On success the error code is cleared; if Success is never set, the default
            // request_incomplete is kept.
            report.ErrorCode = Success ? null : ErrorCode;
            report.ProviderRequestId = RequestId;
            report.InputTokens = Tokens.InputTokens;
            report.OutputTokens = Tokens.OutputTokens;
            // Cached tokens cannot exceed input tokens: 100 input with 150 cached is stored as
            // 100.
            report.CachedInputTokens = Math.Min(Tokens.InputTokens, CachedInputTokens);
            report.UsageObserved = Tokens.Observed || CharacterUsageObserved || report.ProviderAudioMilliseconds > 0;
            report.OutputCharacters = OutputCharacters;
            report.LatencyMilliseconds = timer.ElapsedMilliseconds;
            report.UsageComplete = UsageComplete;
        }
        // The argument true marks the record complete. Exceptions other than the four caught types
        // propagate out of disposal.
        try { if (save is not null) await save(report, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException or Win32Exception)
        {
            DiagnosticLog.Warning("usage-report", "成本完成记录写入失败；保留待核对调用；错误=" + ex.GetType().Name);
        }
    }

    public async Task AttachAsync(string messageId, string sessionId)
    {
        if (save is null || !Covered)
            return;
        // The IDs go into a copy, so the report kept here, which DisposeAsync writes later, does
        // not carry them.
        try { await save(report with { MessageId = messageId, SessionId = sessionId }, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException or Win32Exception)
        {
            DiagnosticLog.Warning("usage-report", "成本归属待传写入失败；错误=" + ex.GetType().Name);
        }
    }
}
