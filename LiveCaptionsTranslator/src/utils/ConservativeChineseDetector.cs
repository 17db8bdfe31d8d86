namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Identifies Simplified Chinese only when the text contains clear Chinese wording.
/// Isolated Han text is never enough to override the explicit ASR language signal.
/// </summary>
public static class ConservativeChineseDetector
{
    private static readonly string[] ChineseMarkers =
    [
        "我们", "你们", "他们", "这里", "那里", "没有", "可以", "不要", "队友",
        "敌人", "开枪", "说话", "听到", "怎么", "什么", "为什么", "正在", "已经",
        "还是", "我在", "你在", "他在", "小心", "快点", "中路", "左边", "右边",
        "上面", "下面", "有人", "没人", "别去", "跟我", "救我", "来一下"
    ];

    // These characters strongly favor Simplified Chinese. They never override Latin/Japanese/Korean
    // evidence because the caller applies them only to otherwise Chinese-like Han text.
    private const string SimplifiedOnly = "这们说话吗没给让从对队开关进听敌枪个里为会时后过还发觉";

    public static bool IsClearlyChinese(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string normalized = text.Trim();
        // Any single two-character marker phrase is enough evidence on its own.
        if (ChineseMarkers.Any(marker => normalized.Contains(marker, StringComparison.Ordinal)))
        {
            return true;
        }

        // Without a marker, at least two occurrences of Simplified-leaning characters are needed;
        // one stray character is not enough.
        return normalized.Count(character => SimplifiedOnly.Contains(character, StringComparison.Ordinal)) >= 2;
    }
}
