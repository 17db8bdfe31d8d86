/*
 * Keeps a fixed, ordered list of speech-recognition language codes paired with Chinese display
 * labels, and turns a code back into its label for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Pairs a language code as the recognition settings use it with the label shown to the user.
/// </summary>
public sealed record RecognitionLanguageOption(string Code, string DisplayName);

public static class RecognitionLanguageCatalog
{
    /// <summary>
    /// The "auto" entry comes first; the rest are concrete languages. Two different codes carry the
    /// same Filipino label, one with a suffix to tell them apart.
    /// </summary>
    public static IReadOnlyList<RecognitionLanguageOption> All { get; } =
    [
        new("auto", "自动识别"),
        new("zh", "中文（普通话及部分方言）"),
        new("yue", "粤语"),
        new("ja", "日语"),
        new("en", "英语"),
        new("ko", "韩语"),
        new("de", "德语"),
        new("fr", "法语"),
        new("es", "西班牙语"),
        new("pt", "葡萄牙语"),
        new("ru", "俄语"),
        new("it", "意大利语"),
        new("ar", "阿拉伯语"),
        new("hi", "印地语"),
        new("id", "印度尼西亚语"),
        new("th", "泰语"),
        new("vi", "越南语"),
        new("ms", "马来语"),
        new("fil", "菲律宾语"),
        new("tl", "菲律宾语（Fun-ASR代码）"),
        new("ca", "加泰罗尼亚语"),
        new("tr", "土耳其语"),
        new("uk", "乌克兰语"),
        new("cs", "捷克语"),
        new("da", "丹麦语"),
        new("fi", "芬兰语"),
        new("is", "冰岛语"),
        new("no", "挪威语"),
        new("pl", "波兰语"),
        new("sv", "瑞典语"),
        new("nl", "荷兰语"),
        new("el", "希腊语"),
        new("hu", "匈牙利语"),
        new("ro", "罗马尼亚语"),
        new("bg", "保加利亚语"),
        new("hr", "克罗地亚语"),
        new("sk", "斯洛伐克语"),
        new("mk", "马其顿语"),
        new("gl", "加利西亚语"),
        new("bs", "波斯尼亚语"),
        new("sl", "斯洛文尼亚语"),
        new("kk", "哈萨克语"),
        new("be", "白俄罗斯语"),
        new("lv", "拉脱维亚语"),
        new("et", "爱沙尼亚语"),
        new("az", "阿塞拜疆语"),
        new("ug", "维吾尔语"),
        new("sw", "斯瓦希里语"),
        new("eo", "世界语"),
        new("ky", "柯尔克孜语"),
        new("tg", "塔吉克语"),
        new("ceb", "宿务语"),
        new("af", "南非语"),
        new("lt", "立陶宛语"),
        new("jv", "爪哇语"),
        new("bn", "孟加拉语"),
        new("fa", "波斯语"),
        new("he", "希伯来语"),
        new("pa", "旁遮普语"),
        new("gu", "古吉拉特语"),
        new("mn", "蒙古语"),
        new("ast", "阿斯图里亚斯语"),
        new("kn", "卡纳达语"),
        new("mr", "马拉地语"),
        new("ia", "国际语"),
        new("ml", "马拉雅拉姆语"),
        new("mt", "马耳他语"),
        new("nn", "新挪威语"),
        new("te", "泰卢固语"),
        new("ur", "乌尔都语"),
        new("ka", "格鲁吉亚语"),
        new("eu", "巴斯克语"),
        new("ta", "泰米尔语"),
        new("or", "奥里亚语"),
        new("sr", "塞尔维亚语"),
        new("mi", "毛利语")
    ];

    /// <summary>
    /// Scans All in order and takes the first entry whose code matches ignoring case, so "JA" gives
    /// the Japanese label. An unknown code such as "xx" is returned as it is. A null code matches
    /// nothing and falls through to the unknown-language text.
    /// </summary>
    public static string DisplayName(string code) =>
        All.FirstOrDefault(item => item.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase))?.DisplayName ?? code ?? "未知语言";
}
