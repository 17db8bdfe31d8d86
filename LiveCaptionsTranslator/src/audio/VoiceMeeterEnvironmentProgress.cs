/*
 * Holds one shared, observable snapshot of the VoiceMeeter environment (stage, message, percent
 * and a guide-open flag) and derives localized Summary and ShellSummary lines from it. Report and
 * SetGuideActive are the only writers. Each queues its update on the WPF dispatcher when called
 * off the UI thread, and otherwise applies it inline. Property setters notify only on a real
 * change, while the computed summaries are raised explicitly after each update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Single in-memory source of truth for the VoiceMeeter audio environment.
/// </summary>
public sealed class VoiceMeeterEnvironmentProgress : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance that callers report to; the implicit public constructor still allows
    /// separate instances.
    /// </summary>
    public static VoiceMeeterEnvironmentProgress Current { get; } = new();

    /// <summary>
    /// Starts at the enum's default value until the first Report.
    /// </summary>
    private VoiceMeeterEnvironmentStage stage;
    public VoiceMeeterEnvironmentStage Stage
    {
        get => stage;
        private set => SetField(ref stage, value);
    }

    private string message = "正在检测 VoiceMeeter 音频环境…";
    public string Message
    {
        get => message;
        private set => SetField(ref message, value);
    }

    /// <summary>
    /// Null means indeterminate; Summary shows it only in PreparingInstall and only within 0–100,
    /// so 42 gives "（42%）" while 150 or null gives "…".
    /// </summary>
    private int? percent;
    /// <summary>Whole percent when a determinate value is reported.</summary>
    public int? Percent
    {
        get => percent;
        private set => SetField(ref percent, value);
    }

    private bool guideActive;
    /// <summary>True while the setup guide is open.</summary>
    public bool GuideActive
    {
        get => guideActive;
        private set => SetField(ref guideActive, value);
    }

    /// <summary>
    /// One human-readable line for settings / tray. While <see cref="GuideActive"/>, shell feedback
    /// uses the guide-specific line instead.
    /// </summary>
    public string Summary => Stage switch
    {
        VoiceMeeterEnvironmentStage.PreparingInstall =>
            $"音频环境：正在准备{(Percent is { } p and >= 0 and <= 100 ? $"（{p}%）" : "…")}",
        VoiceMeeterEnvironmentStage.AwaitingUac => "音频环境：请确认 Windows 安装提示",
        VoiceMeeterEnvironmentStage.AwaitingRestart => "音频环境：请重启电脑完成配置",
        VoiceMeeterEnvironmentStage.AwaitingDeviceSelection => "音频环境：请选择游戏耳机和麦克风",
        VoiceMeeterEnvironmentStage.MappingEndpoints
            or VoiceMeeterEnvironmentStage.ApplyingRoute
            or VoiceMeeterEnvironmentStage.VerifyingAudioEngine
            or VoiceMeeterEnvironmentStage.HidingEndpoints => "音频环境：正在自动配置，请稍候…",
        VoiceMeeterEnvironmentStage.Healthy => "音频环境：正常",
        VoiceMeeterEnvironmentStage.NeedsRepair => "音频环境：需要配置",
        VoiceMeeterEnvironmentStage.Failed => "音频环境：配置失败，请进入设置修复",
        _ => "音频环境：正在检测…",
    };

    /// <summary>Single place for guide-open shell status (tray + window title).</summary>
    public string ShellSummary => GuideActive ? "音频环境：请按配置指南操作" : Summary;

    /// <summary>
    /// Raised on whichever thread runs the update: the dispatcher thread when one is used,
    /// otherwise the caller's thread.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Report(VoiceMeeterEnvironmentStage nextStage, string nextMessage, int? nextPercent = null)
    {
        // All fields change together in one closure so a listener never sees a new stage with an
        // old message.
        var apply = () =>
        {
            Stage = nextStage;
            // Blank or whitespace messages fall back to a generic line; others are trimmed.
            Message = string.IsNullOrWhiteSpace(nextMessage) ? "正在处理 VoiceMeeter 音频环境…" : nextMessage.Trim();
            // Omitting the percent clears any earlier value to null.
            Percent = nextPercent;
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(ShellSummary));
        };

        // With no application dispatcher, or one shutting down, the update runs inline rather than
        // being queued where it may never run.
        var dispatcher = Application.Current?.Dispatcher;
        // BeginInvoke is asynchronous, so an off-thread caller returns before the state changes.
        if (dispatcher is not null && !dispatcher.HasShutdownStarted && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(apply);
        else
            apply();
    }

    public void SetGuideActive(bool active)
    {
        var apply = () =>
        {
            GuideActive = active;
            // Only ShellSummary depends on GuideActive, so Summary is not raised.
            OnPropertyChanged(nameof(ShellSummary));
        };

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(apply);
        else
            apply();
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so repeating a Report raises no change for that field.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
