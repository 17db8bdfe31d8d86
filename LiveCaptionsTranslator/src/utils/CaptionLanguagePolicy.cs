using System.Linq;
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Text evidence from the script comes before the reported ASR language, which is used only when
/// the text proves nothing.
/// </summary>
public static class CaptionLanguagePolicy
{
    public static string ResolveSourceLanguage(CaptionSegment segment)
    {
        string text = segment.Text;
        // Hiragana U+3041–3096 and katakana U+30A1–30FA. Han characters alone cannot tell Japanese
        // from Chinese.
        bool hasKana = text.Any(c => c is >= '\u3041' and <= '\u3096' or >= '\u30a1' and <= '\u30fa');
        bool clearlyChinese = ConservativeChineseDetector.IsClearlyChinese(text);
        bool clearlyEnglish = IsClearlyEnglish(text);

        // English mixed with Japanese, Korean or Han script cannot identify a single language;
        // leave such mixed results to the model.
        if (clearlyEnglish && (hasKana || text.Any(c => c is >= '\uac00' and <= '\ud7af' or >= '\u3400' and <= '\u9fff')))
            return "auto";

        if (hasKana)
        {
            // Kana together with Chinese wording is ambiguous, so the model decides.
            return clearlyChinese ? "auto" : "ja";
        }

        if (text.Any(c => c is >= '\uac00' and <= '\ud7af'))
        {
            return "ko";
        }

        if (clearlyChinese) return "zh-CN";
        if (clearlyEnglish) return "en";

        string reported = string.IsNullOrWhiteSpace(segment.Language) ? "auto" : segment.Language;
        // The screen-chat Japanese profile accepts native Han and can transpose Chinese speech
        // as Japanese. Let the model identify the actual language instead of sending a
        // misleading Japanese hint.
        if (segment.AudioSource == AudioSourceKind.ScreenChat
            && Root(reported) == "ja" && text.Any(c => c is >= '\u3400' and <= '\u9fff'))
            return "auto";

        // The screen-chat preset can intentionally cover Japanese/Chinese/Korean. Its shared
        // language string, therefore, is not authoritative for a Latin-script segment: let
        // the model infer the language.
        if (segment.AudioSource == AudioSourceKind.ScreenChat
            && Root(reported) is "ja" or "zh" or "ko"
            && text.Any(char.IsLetter)
            && !text.Any(c => c is >= '\u3400' and <= '\u9fff'))
        {
            return "auto";
        }

        return reported;
    }

    public static bool ShouldBypass(CaptionSegment segment, string targetLanguage)
    {
        // Only a concrete language root that matches the target skips translation. Example:
        // "en-US" against target "en" bypasses, but "auto" never does.
        string source = Root(ResolveSourceLanguage(segment));
        string target = Root(targetLanguage);
        return source is not ("" or "auto" or "unknown") && source == target;
    }

    /// <summary>
    /// Keeps the part before the first '-' or '_', lowercased. Example: "zh_CN" gives "zh".
    /// </summary>
    private static string Root(string language) => language.Split('-', '_')[0].ToLowerInvariant();

    private static bool IsClearlyEnglish(string text)
    {
        string[] words = Regex.Matches(text.ToLowerInvariant(), @"[a-z]+(?:'[a-z]+)?")
            .Select(match => match.Value).ToArray();
        string phrase = string.Join(' ', words);

        // A small exact phrase table rescues very short ASR fragments without adopting a
        // broad lexical vocabulary that could shift borderline Chinese toward English.
        if (phrase is "thank you" or "nice try" or "watch out" or "let's go" or "come here") return true;

        // Two signature English particles are needed for a phrase; a single word could be a name.
        if (words.Length < 3) return false;

        string[] markers = ["the", "are", "you", "has", "is", "we", "my", "have", "your", "they", "will", "with", "their", "don't", "can't", "please", "behind"];
        // Distinct keeps one word repeated from counting as two markers. Example: "you you you"
        // counts 1, so it fails.
        return words.Distinct().Count(marker => markers.Contains(marker)) >= 2;
    }
}
