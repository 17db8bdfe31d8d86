using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Reports crashes through the client's diagnostics endpoint. Only the exception type and where
/// it was caught leave the machine; the message and stack stay in the local log.
/// </summary>
internal static class ClientCrashReporter
{
    private static readonly TimeSpan BlockingTimeout = TimeSpan.FromSeconds(3);

    public static void ReportInBackground(Exception? exception, string source) =>
        _ = Task.Run(() => ReportAsync(exception, source));

    /// <summary>
    /// Used when the process is about to end: the send gets a short bounded wait, because a
    /// background send would be lost.
    /// </summary>
    public static void ReportBlocking(Exception? exception, string source) =>
        Task.Run(() => ReportAsync(exception, source)).Wait(BlockingTimeout);

    private static async Task ReportAsync(Exception? exception, string source)
    {
        try
        {
            await CommercialClient.Instance.ReportErrorAsync(
                "crash", source, exception?.GetType().Name ?? "unknown");
        }
        catch (Exception failure)
        {
            // Runs inside the crash handlers: a failed report must never raise a second crash,
            // and the first one is already in the local log.
            DiagnosticLog.Warning("crash", "崩溃报告发送失败；错误=" + failure.GetType().Name);
        }
    }
}
