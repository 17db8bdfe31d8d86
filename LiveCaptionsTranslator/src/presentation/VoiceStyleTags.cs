/*
 * Turns a free-form voice-style description into a list of distinct tags, and a " · "-joined
 * display string. Split breaks the text on separators and maps each piece through the alias table.
 * An alias may expand into several dot-separated tags. Repeats are then dropped
 * case-insensitively, and Format joins what remains.
 */
using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.presentation
{
    internal static class VoiceStyleTags
    {
        /// <summary>
        /// Keys are matched case-insensitively against whole pieces only. Values containing "·" are
        /// split again into separate tags, so "沉稳质感男" yields two tags. Several keys share a value,
        /// for example both "英式女声" and "英式男声" map to "英式", and the later deduplication collapses
        /// such repeats.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["多语种"] = "多语",
                ["ABC口音"] = "美式",
                ["高傲妃子音"] = "高傲 · 贵气",
                ["天真男童音"] = "天真 · 童声",
                ["可爱甜美音"] = "可爱 · 甜美",
                ["顽皮少年音"] = "顽皮 · 少年",
                ["沉稳质感男"] = "沉稳 · 质感",
                ["温柔淡定女"] = "温柔 · 淡定",
                ["高雅气质女"] = "高雅 · 气质",
                ["细腻柔声女"] = "细腻 · 柔和",
                ["温婉邻家女"] = "温婉 · 邻家",
                ["元气甜美女"] = "元气 · 甜美",
                ["温暖痴情男"] = "温暖 · 痴情",
                ["睿智轻熟男"] = "睿智 · 轻熟",
                ["呆板大暖男"] = "呆板 · 温暖",
                ["阳光大男孩"] = "阳光 · 少年",
                ["古代诗仙男"] = "古风 · 诗意",
                ["稚气呆板女"] = "稚气 · 呆板",
                ["阳光男童声"] = "阳光 · 童声",
                ["戏剧化童声"] = "戏剧 · 童声",
                ["飞天泡泡音"] = "卡通 · 少女",
                ["飒爽利落女"] = "飒爽 · 利落",
                ["温暖治愈女"] = "温暖 · 治愈",
                ["抑扬顿挫女"] = "抑扬 · 顿挫",
                ["利落从容女"] = "利落 · 从容",
                ["优雅知性女"] = "优雅 · 知性",
                ["清爽利落男"] = "清爽 · 利落",
                ["沉稳权威女"] = "沉稳 · 权威",
                ["激情推销男"] = "激情 · 推销",
                ["英式女声"] = "英式",
                ["英式男声"] = "英式",
                ["美式女声"] = "美式",
                ["美式男声"] = "美式",
                ["元气亲切"] = "元气 · 亲切",
                ["俏丽可爱"] = "俏丽 · 可爱",
                ["元气明亮"] = "元气 · 明亮",
                ["清亮自然"] = "清亮 · 自然",
                ["清亮柔和"] = "清亮 · 柔和",
                ["清甜纯净"] = "清甜 · 纯净",
                ["柔和知性"] = "柔和 · 知性",
                ["明亮清纯"] = "明亮 · 清纯",
                ["知性成熟"] = "知性 · 成熟",
                ["气声知性"] = "气声 · 知性",
                ["稳重成熟"] = "稳重 · 成熟",
                ["端庄贵气"] = "端庄 · 贵气",
                ["成熟稳重"] = "成熟 · 稳重",
                ["亲切温柔"] = "亲切 · 温柔",
                ["高亢热情"] = "高亢 · 热情",
                ["自然俏皮"] = "自然 · 俏皮",
                ["低沉浑厚"] = "低沉 · 浑厚",
                ["沉稳磁性"] = "沉稳 · 磁性",
                ["轻快自然"] = "轻快 · 自然",
                ["温柔淡定"] = "温柔 · 淡定",
                ["高雅气质"] = "高雅 · 气质",
                ["细腻柔声"] = "细腻 · 柔和",
                ["温婉邻家"] = "温婉 · 邻家",
                ["元气甜美"] = "元气 · 甜美",
                ["睿智轻熟"] = "睿智 · 轻熟",
                ["诗词朗诵"] = "古风 · 诗意",
                ["稚气童声"] = "稚气 · 童声",
                ["阳光童声"] = "阳光 · 童声",
                ["戏剧童声"] = "戏剧 · 童声",
                ["软糯可爱"] = "软糯 · 可爱",
                ["飒爽利落"] = "飒爽 · 利落",
                ["温暖治愈"] = "温暖 · 治愈",
                ["抑扬顿挫"] = "抑扬 · 顿挫",
                ["沉稳质感"] = "沉稳 · 质感",
                ["利落从容"] = "利落 · 从容",
                ["优雅知性"] = "优雅 · 知性",
                ["清爽利落"] = "清爽 · 利落",
                ["沉稳权威"] = "沉稳 · 权威",
                ["激情推销"] = "激情 · 推销",
            };

        public static IReadOnlyList<string> Split(string style)
        {
            // Null, empty or whitespace-only input gives an empty list, which makes Format return
            // "".
            if (string.IsNullOrWhiteSpace(style)) return Array.Empty<string>();
            // The separators are the middle dot, "、", ASCII and full-width commas and semicolons,
            // "/", "|" and whitespace. A run of separators counts as one. A leading separator
            // yields an empty piece that the second split discards.
            return Regex
                .Split(style.Trim(), @"[·、,，;；/|\s]+")
                .SelectMany(part => (
                    Aliases.TryGetValue(part, out string? alias) ? alias : part
                ).Split('·', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Where(part => part.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string Format(string style)
        {
            // Repeats across pieces are removed before joining. For example, "温柔淡定女 / 温柔" expands
            // to 温柔, 淡定, 温柔 and formats as "温柔 · 淡定".
            return string.Join(" · ", Split(style));
        }
    }
}
