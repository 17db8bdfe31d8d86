/*
 * Turns account-service error codes into user-facing messages, checks new-password length, formats
 * durations, and runs per-button countdowns for re-sending email verification codes. The cooldown
 * controller keeps one CancellationTokenSource per button. Starting again on the same button
 * cancels its earlier countdown, and CancelAll stops them all. A countdown that runs to the end
 * restores the button text and re-enables the button unless the closing check returns true.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace LiveCaptionsTranslator
{
    internal static class AccountUiSupport
    {
        internal const int DefaultEmailCodeCooldownSeconds = 60;

        internal static string AccountError(string error, int retryAfterSeconds = 0)
        {
            // Any unrecognised code falls through to the generic failure message; only
            // rate_limited uses retryAfterSeconds, and only when it is positive.
            return error switch
            {
                "invalid_credentials" => "邮箱或密码不正确。",
                "invalid_email" => "邮箱格式不正确。",
                "identity_exists" => "这个邮箱已经注册。",
                "account_not_found" => "没有找到这个账号。",
                "verification_code_invalid" => "验证码不正确，请检查后重试。",
                "verification_code_expired" => "验证码已过期，请重新发送。",
                "invalid_or_expired_code" => "验证码无效或已经过期。",
                "email_unavailable" => "邮件服务暂时不可用，请稍后重试。",
                "rate_limited" => retryAfterSeconds > 0 ? $"验证码发送得太频繁，请在 {retryAfterSeconds} 秒后重试。" : "验证码发送得太频繁，请稍后再试。",
                "password_too_short" => "密码至少需要8个字符。",
                "password_too_long" => "密码最多只能有15个字符。",
                "invalid_device" => "设备信息无效，请重启客户端后重试。",
                "already_redeemed" => "这张卡密已经兑换过。",
                "invalid_key" => "卡密无效。",
                "invalid_request" => "填写内容不符合要求，请检查后重试。",
                "identity_changed" => "账号邮箱状态已经变化，请重新发送验证码。",
                "service_unavailable" => "账号服务暂时不可用，请稍后重试。",
                _ => "操作失败，请稍后重试。"
            };
        }

        internal static string? ValidateNewPassword(string password)
        {
            // Accepts 8 to 15 characters inclusive and returns null for a valid password; for
            // example, 8 characters passes and 16 fails.
            return password.Length < 8 ? "密码至少需要8个字符。"
                : password.Length > 15 ? "密码最多只能有15个字符。"
                : null;
        }

        internal static string FormatDuration(long seconds)
        {
            // For example, 3725 seconds gives 1 hour and minutes "02"; leftover seconds are
            // dropped.
            return $"{seconds / 3600}小时 {(seconds % 3600) / 60:D2}分钟";
        }
    }

    internal sealed class EmailCodeCooldownController
    {
        private readonly Func<bool> isClosing;
        private readonly Dictionary<Button, CancellationTokenSource> cooldowns = [];

        public EmailCodeCooldownController(Func<bool> isClosing)
        {
            this.isClosing = isClosing;
        }

        internal void Start(Button button, int retryAfterSeconds)
        {
            int seconds = retryAfterSeconds > 0
                ? retryAfterSeconds
                : AccountUiSupport.DefaultEmailCodeCooldownSeconds;
            // Cancelling the earlier source stops its loop, and its finally block leaves the new
            // entry alone because the reference check fails.
            if (cooldowns.Remove(button, out CancellationTokenSource? previousCooldown))
                previousCooldown.Cancel();

            var cooldown = new CancellationTokenSource();
            cooldowns[button] = cooldown;
            // RunAsync sets the first count synchronously before its first await, so the button
            // updates at once.
            _ = RunAsync(button, seconds, cooldown);
        }

        internal void CancelAll()
        {
            foreach (CancellationTokenSource cooldown in cooldowns.Values)
                cooldown.Cancel();
            cooldowns.Clear();
        }

        private async System.Threading.Tasks.Task RunAsync(
            Button button,
            int seconds,
            CancellationTokenSource cooldown)
        {
            try
            {
                for (int remaining = seconds; remaining > 0; remaining--)
                {
                    button.Content = $"重新发送（{remaining}）";
                    await System.Threading.Tasks.Task.Delay(
                        TimeSpan.FromSeconds(1), cooldown.Token);
                }

                button.Content = "发送验证码";
                // Cancelled countdowns never reach here, so they leave the button text and enabled
                // state as they were.
                if (!isClosing())
                    button.IsEnabled = true;
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Removes the entry only if it still belongs to this run, so a replacement
                // countdown for the same button keeps its entry.
                if (cooldowns.TryGetValue(button, out CancellationTokenSource? current)
                    && ReferenceEquals(current, cooldown))
                    cooldowns.Remove(button);
                cooldown.Dispose();
            }
        }
    }
}
