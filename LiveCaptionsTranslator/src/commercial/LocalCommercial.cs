/*
 * Pure, stateless helpers for a card-key activation dialog and for recognition startup status.
 * ActivationDialogFlow turns session and token flags into the choice of screen, the reaction to a
 * failed status check, and the dialog outcome. ActivationPresentation renders second counts as
 * Chinese hour and minute text. RecognitionStartupPresentation maps each startup stage to a status
 * message. Nothing is cached or shared between calls.
 */
namespace LiveCaptionsTranslator.commercial;

public sealed record ActivationDialogDecision(
    bool AcceptDialog,
    bool CloseDialog,
    bool PreserveExistingToken);

public static class ActivationDialogFlow
{
    /// <summary>
    /// An existing account session skips sign-in unless its refresh was explicitly rejected.
    /// </summary>
    public static bool ShouldShowAccountSignIn(
        bool hasAccountSession,
        bool refreshWasExplicitlyRejected)
        => !hasAccountSession || refreshWasExplicitlyRejected;

    /// <summary>
    /// A card is only asked for when there is neither a development runtime token nor a device
    /// token.
    /// </summary>
    public static bool RequiresCardEntryBeforeStatusCheck(
        bool usesDevelopmentRuntimeToken,
        bool hasDeviceToken)
        => !usesDevelopmentRuntimeToken && !hasDeviceToken;

    public static ActivationStatusFailureAction ResolveStatusFailure(bool usesDevelopmentRuntimeToken)
        => usesDevelopmentRuntimeToken
            ? ActivationStatusFailureAction.ReportDevelopmentRuntimeUnavailable
            : ActivationStatusFailureAction.ShowCardDialog;

    /// <summary>
    /// Success and cancellation both close the dialog and keep the existing token; they differ only
    /// in AcceptDialog.
    /// </summary>
    public static ActivationDialogDecision ResolveSuccess() => new(
        AcceptDialog: true,
        CloseDialog: true,
        PreserveExistingToken: true);

    public static ActivationDialogDecision ResolveCancellation() => new(
        AcceptDialog: false,
        CloseDialog: true,
        PreserveExistingToken: true);
}

public static class ActivationPresentation
{
    public static string SuccessMessage(long creditedSeconds, long remainingSeconds)
        => $"激活成功\n本次充值：{FormatDuration(creditedSeconds)}\n" +
           $"充值后总余额：{FormatDuration(remainingSeconds)}";

    public static string FormatDuration(long seconds)
    {
        // Negative input is clamped to zero, and flooring TotalHours lets hours pass 24 while
        // seconds are dropped: 90061 s gives 25 hours and 01 minutes.
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return $"{Math.Floor(time.TotalHours):0}小时{time.Minutes:00}分钟";
    }

    public static string RemainingLabel(long? seconds)
    {
        // Null means the remaining time is not known yet, so a syncing label is shown instead of a
        // duration.
        if (seconds is null) return "卡密可用时间：同步中";
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds.Value));
        return $"卡密可用时间：{Math.Floor(time.TotalHours):0}小时 " +
               $"{time.Minutes:00}分钟";
    }
}

public static class RecognitionStartupPresentation
{
    /// <summary>
    /// Any stage not listed falls through to the generic preparing message.
    /// </summary>
    public static string Message(RecognitionStartupStage stage) => stage switch
    {
        RecognitionStartupStage.Activating => "正在激活卡密…",
        RecognitionStartupStage.CheckingDevelopmentRuntime => "正在校验开发运行令牌…",
        RecognitionStartupStage.LoadingConfiguration => "正在读取云端配置…",
        RecognitionStartupStage.PreparingRuntime => "正在准备两路识别资源…",
        RecognitionStartupStage.WaitingForPreviousSession => "正在等待另一台电脑结束识别…",
        RecognitionStartupStage.StartingRecognition => "正在启动识别…",
        RecognitionStartupStage.Authorizing => "正在校验账号授权…",
        RecognitionStartupStage.ReadingAudio => "正在读取音频识别组件…",
        RecognitionStartupStage.LoadingAudio => "正在下载音频识别组件…",
        RecognitionStartupStage.FailedCheckingAccount => "账号授权校验失败。",
        _ => "正在准备识别…"
    };
}
