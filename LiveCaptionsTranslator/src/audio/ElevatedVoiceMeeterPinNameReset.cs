/*
 * Launches this same executable elevated with the helper switch and a newly named cancellation
 * event, then waits up to 35 seconds for it to exit. It turns the exit code, a timeout, caller
 * cancellation or a launch failure into a result. The named event is the only way to ask the
 * helper to stop, and the helper is killed if it does not exit within 8 seconds after that signal.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Starts a short-lived elevated helper so the app itself never runs
/// elevated permanently.
/// </summary>
public sealed class ElevatedVoiceMeeterPinNameReset : IVoiceMeeterPinNameReset
{
    public async Task<VoiceMeeterPinNameResetResult> ResetAsync(
        CancellationToken cancellationToken)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            return new VoiceMeeterPinNameResetResult(
                false, "无法确定回音石程序路径，不能启动端点名称修复。");

        try
        {
            // The "N" GUID format gives each call its own event name, so one helper cannot see
            // another call's signal; the Local\ prefix keeps the name within the current session.
            var cancellationEvent = $"Local\\GameVoiceCN.VoiceMeeterPinNames.{Guid.NewGuid():N}";
            // The event has to exist before the helper starts, because the helper only opens an
            // existing event by name.
            using var cancelSignal = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                cancellationEvent);

            // The "runas" verb only takes effect with UseShellExecute set to true; if the user
            // declines the prompt, the Win32Exception caught below is thrown.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList =
                {
                    VoiceMeeterPinNameRepairService.HelperArgument,
                    VoiceMeeterPinNameRepairService.CancelEventArgument,
                    cancellationEvent
                }
            });

            if (process == null)
                return new VoiceMeeterPinNameResetResult(
                    false, "无法启动 VoiceMeeter 端点名称修复。");

            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(35));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                await CancelAndWaitAsync(process, cancelSignal);
                // Only the 35-second timeout reaches this branch. Caller cancellation goes to the
                // next catch, which still stops the helper before rethrowing.
                return new VoiceMeeterPinNameResetResult(
                    false, "VoiceMeeter 端点名称修复超时，请重新尝试。");
            }
            catch (OperationCanceledException)
            {
                await CancelAndWaitAsync(process, cancelSignal);
                throw;
            }

            // Exit code 0 means the helper saw healthy names; any other exit code is shown to the
            // user.
            return process.ExitCode == 0
                ? new VoiceMeeterPinNameResetResult(
                    true, "已执行官方 VoiceMeeter 端点名称重置。")
                : new VoiceMeeterPinNameResetResult(
                    false, $"官方端点名称重置未完成（代码 {process.ExitCode}）。");
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 code for a cancelled operation, which is what a declined UAC
            // prompt produces here.
            return new VoiceMeeterPinNameResetResult(
                false, "你取消了 Windows 管理员确认，端点名称尚未修复。");
        }
        catch (Exception exception)
        {
            return new VoiceMeeterPinNameResetResult(
                false, "启动端点名称修复失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Sets the event, gives the helper 8 seconds to exit on its own, then kills its whole process
    /// tree. Every step swallows errors because this only runs on paths that are already failing or
    /// cancelling.
    /// </summary>
    private static async Task CancelAndWaitAsync(Process process, EventWaitHandle cancelEvent)
    {
        try { cancelEvent.Set(); } catch { }
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await process.WaitForExitAsync(timeout.Token);
        }
        catch
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        }
    }
}
