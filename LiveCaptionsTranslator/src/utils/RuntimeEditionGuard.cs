/*
 * Refuses to proceed while the development or beta edition holds its named session-local mutex.
 * The formal edition's own name is not checked.
 */
using System;
using System.Threading;

namespace LiveCaptionsTranslator.utils;

public static class RuntimeEditionGuard
{
    internal const string FormalMutexName = "Local\\GameVoiceCN.v0927.SingleInstance";
    internal const string BetaMutexName = "Local\\Echo-Beta.v0947.SingleInstance";
    internal const string DevelopmentMutexName = "Local\\Echo-Dev.v0946.SingleInstance";

    /// <summary>
    /// This name fences the formal, beta and development app mutexes from one another.
    /// </summary>
    public static string CurrentMutexName => FormalMutexName;

    public static void ThrowIfOtherEditionIsRunning()
    {
        foreach (var other in new[] { DevelopmentMutexName, BetaMutexName })
        {
            try
            {
                // OpenExisting succeeds only while the other edition's mutex exists, so reaching
                // the throw means that edition is running. The exception escapes because the catch
                // handles only a missing mutex.
                using var mutex = Mutex.OpenExisting(other);
                throw new InvalidOperationException(
                    "另一版本的回音石正在运行并可能占用音频通道。请先退出另一版本后再开始识别。");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // 命名互斥体不存在表示该检查的目标版本当前未运行。
            }
        }
    }
}
