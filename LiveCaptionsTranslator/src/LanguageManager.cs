namespace LiveCaptionsTranslator;

/// <summary>
/// Chinese texts looked up by key. An unknown key comes back as itself, and a blank argument shows
/// as 未知, so a missing entry or code never leaves an empty message.
/// </summary>
internal static class LanguageManager
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Commercial.Redeem.Redeeming"] = "正在兑换激活码…",
        ["Commercial.Redeem.Refreshing"] = "正在刷新授权状态…",
        ["Commercial.Redeem.Unknown"] = "暂时无法确认兑换结果。请先刷新状态；确认没有到账后，再重试同一个激活码。",
        ["Commercial.Redeem.QuotaExceeded"] = "这个激活码的可兑换次数已经用完。",
        ["Commercial.Redeem.InvalidKey"] = "激活码无效或已经兑换过，请检查后重新输入。",
        ["Commercial.Redeem.Unavailable"] = "授权服务暂时不可用，请稍后重试。",
        ["Commercial.Redeem.Failed"] = "兑换没有完成（{0}），请稍后重试或联系客服。",
        ["Commercial.Warning.NotConfigured"] = "当前客户端没有配置授权服务，暂时无法兑换。",
    };

    public static string GetText(string key, params object?[] args)
    {
        if (!Texts.TryGetValue(key, out string? text))
            return key;
        return args.Length == 0 ? text : string.Format(text,
            args.Select(arg => string.IsNullOrWhiteSpace(arg?.ToString()) ? "未知" : arg).ToArray());
    }
}
