/*
 * Supplies fixed sample sentences, plus Japanese readings, for subtitle previews. The sample is
 * picked by language and by whether the line is the user's own (self) or a teammate's. Language
 * codes are lowercased and cut at the first '-' or '_', so "zh-CN" and "ja_JP" become "zh" and
 * "ja". The indexed overloads give numbered teammate lines for ja, en and zh. They fall back to
 * the non-indexed overloads for self lines, for index 0, and for any other language.
 */
namespace LiveCaptionsTranslator.presentation
{
    internal static class SubtitlePreviewSamples
    {
        internal static string Text(string language, bool self, int index)
        {
            // Self lines and index 0 always use the single sample line, whatever the language.
            if (self || index == 0) return Text(language, self);
            string[]? localized = language.ToLowerInvariant().Split('-', '_')[0] switch
            {
                "ja" => ["", "一緒に行こう。", "少し待って、今向かってる。", "右側に気をつけて。", "ここを守っておくね。", "準備できたら教えて。", "味方と一緒に動こう。", "次はどこに行く？", "ありがとう、助かった。", "もう一度ゆっくり言って。"],
                "en" => ["", "Let's go together.", "Wait a second, I'm on my way.", "Watch the right side.", "I'll hold this position.", "Tell me when you're ready.", "Stay close to the team.", "Where should we go next?", "Thank you, that helped.", "Please say that again slowly."],
                "zh" => ["", "我们一起走。", "稍等一下，我正在赶过来。", "小心右边。", "我来守住这里。", "准备好了告诉我。", "跟着队友一起行动。", "接下来去哪里？", "谢谢，帮大忙了。", "请再慢一点说一遍。"],
                _ => null,
            };
            // The index is clamped to 1..9, so slot 0 of each array is never read. For example, 12
            // becomes 9 and -3 becomes 1. A language with no list, such as "ko", gets the single
            // sample line instead.
            return localized is not null ? localized[Math.Clamp(index, 1, 9)] : Text(language, self);
        }

        internal static string Text(string language, bool self)
        {
            // Covers more languages than the indexed list, including "yue", "ko" and the European
            // ones. Any other primary subtag gets the generic placeholder pair.
            return language.ToLowerInvariant().Split('-', '_')[0] switch
            {
                "ja" => self ? "Bを守るね。先に行って。" : "Bに3人いる。まだ入らないで。",
                "en" => self ? "I'll hold B. Go ahead." : "Three at B. Don't push yet.",
                "zh" => self ? "我来守B点，你们先走。" : "B点有三个人，先别进。",
                "yue" => self ? "我守B點，你哋先行。" : "B點有三個人，住住先。",
                "ko" => self ? "제가 B를 지킬게요. 먼저 가세요." : "B에 세 명 있어요. 아직 들어가지 마세요.",
                "de" => self ? "Ich halte B. Geht vor." : "Drei bei B. Noch nicht rein.",
                "fr" => self ? "Je garde B. Allez-y." : "Trois en B. N'avancez pas encore.",
                "es" => self ? "Yo cubro B. Adelantaos." : "Hay tres en B. No entréis aún.",
                "it" => self ? "Tengo B. Andate avanti." : "Tre su B. Non entrate ancora.",
                "pt" => self ? "Eu seguro B. Podem ir." : "Três no B. Não avancem ainda.",
                "ru" => self ? "Я прикрою B. Идите вперёд." : "Трое на B. Пока не заходите.",
                _ => self ? "原文示例" : "队友发言示例",
            };
        }

        internal static string Pronunciation(string language, bool self, string mode)
        {
            // Readings exist only for codes that start with "ja", checked as a case-insensitive
            // prefix rather than through the subtag split used by Text. Mode "none" gives an empty
            // string, "romaji" gives Latin script, and any other mode value gives kana.
            if (!language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) || mode == "none") return "";
            if (mode == "romaji")
                return self ? "B o mamoru ne. Saki ni itte." : "B ni sannin iru. Mada hairanaide.";
            return self ? "ビーをまもるね。さきにいって。" : "ビーにさんにんいる。まだはいらないで。";
        }

        internal static string Pronunciation(
            string language,
            bool self,
            string mode,
            int index
        )
        {
            // Delegates in the same cases as Text(language, self, index), and also for
            // non-Japanese codes and mode "none". The index is clamped the same way as Text, so
            // reading n pairs with the Japanese sample line n.
            if (self || index == 0 || !language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) || mode == "none") return Pronunciation(language, self, mode);
            if (mode == "romaji")
            {
                return new[]
                {
                    "", "Issho ni ikou.", "Sukoshi matte, ima mukatteru.",
                    "Migigawa ni ki o tsukete.", "Koko o mamotte oku ne.",
                    "Junbi dekitara oshiete.", "Mikata to issho ni ugokou.",
                    "Tsugi wa doko ni iku?", "Arigatou, tasukatta.",
                    "Mou ichido yukkuri itte."
                }[Math.Clamp(index, 1, 9)];
            }
            return new[]
            {
                "", "いっしょにいこう。", "すこしまって、いまむかってる。",
                "みぎがわにきをつけて。", "ここをまもっておくね。",
                "じゅんびできたらおしえて。", "みかたといっしょにうごこう。",
                "つぎはどこにいく？", "ありがとう、たすかった。",
                "もういちどゆっくりいって。"
            }[Math.Clamp(index, 1, 9)];
        }
    }
}
