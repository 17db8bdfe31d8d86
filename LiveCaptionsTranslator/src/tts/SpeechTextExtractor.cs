/*
 * Pulls the text to be spoken out of a translator reply, which may be a JSON object, fenced JSON,
 * or free text with labels such as 译文：. Extract first tries JSON, on the trimmed reply and then
 * with ``` fences removed, and otherwise scans the lines. For targets starting with "ja" it skips
 * romaji lines and prefers a Japanese or generic label, then a line containing kana, then the text
 * before a romaji section. For other targets it prefers an English or generic label, then the
 * first line, and every result has its surrounding quotes trimmed.
 */
using System;
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.tts;

public static partial class SpeechTextExtractor
{
    public static string Extract(string translatedText, string targetLanguage)
    {
        var text = translatedText.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // 1. JSON 解析
        var unfenced = text
            .Replace("```json", "", StringComparison.OrdinalIgnoreCase)
            .Replace("```", "");
        // The raw text is tried first, so a reply that already parses as JSON never has its fences
        // stripped.
        var jsonValue = TryExtractJson(text, targetLanguage);
        if (string.IsNullOrWhiteSpace(jsonValue))
            jsonValue = TryExtractJson(unfenced.Trim(), targetLanguage);
        if (!string.IsNullOrWhiteSpace(jsonValue))
            return Clean(jsonValue);

        // 2. 标签式正则提取
        var lines = unfenced
            .Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        if (targetLanguage.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var line in lines)
            {
                if (RomajiLabel().IsMatch(line))
                    continue;
                var match = JapaneseLabel().Match(line);
                if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                    return Clean(match.Groups[1].Value);
            }
            // Kana here means U+3040 to U+30FF, hiragana and katakana, so a line written only in
            // kanji does not count.
            var kana = lines.FirstOrDefault(line => !RomajiLabel().IsMatch(line) && ContainsJapaneseKana(line));
            if (!string.IsNullOrWhiteSpace(kana))
                return Clean(RemoveLeadingLabel(kana));
            // This splits the original reply at the first romaji label that follows a line break
            // or two or more spaces and keeps what comes before it; for "今日  Romaji: kyou" it
            // yields "今日".
            return Clean(RemoveLeadingLabel(RomajiSection().Split(text, 2)[0]));
        }

        foreach (var line in lines)
        {
            var match = EnglishLabel().Match(line);
            if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                return Clean(match.Groups[1].Value);
        }
        // If removing fences left no lines, as for a reply of only ```, the whole trimmed reply is
        // used.
        return Clean(RemoveLeadingLabel(lines.FirstOrDefault() ?? text));
    }

    private static string TryExtractJson(string text, string language)
    {
        try {
            // A root that is an array or a scalar would make TryGetProperty throw
            // InvalidOperationException, so only an object root is read.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return "";
            // Keys are tried in this order and matched case-sensitively, and the first one holding
            // a string wins, so "japanese" or "english" beats a generic "translation".
            foreach (var key in language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                         ? new[] { "japanese", "translation", "translated_text", "text" }
                         : new[] { "english", "translation", "translated_text", "text" })
                if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString() ?? "";
        } catch (JsonException) { /* 尝试正则 */ }
        // An empty string, which is also returned for text that is not JSON, tells Extract to fall
        // back to the line rules.
        return "";
    }

    private static bool ContainsJapaneseKana(string value)=>
        value.Any(character=>character is>='\u3040'and<='\u30ff');

    /// <summary>
    /// Only one label at the very start is removed, so "译文：翻译：x" keeps "翻译：x".
    /// </summary>
    private static string RemoveLeadingLabel(string value)=>
        GenericLabel().Replace(value.Trim(),"",1);

    /// <summary>
    /// After trimming whitespace, every straight or curly double quote and single quote at either
    /// end is stripped.
    /// </summary>
    private static string Clean(string value)=>
        value.Trim().Trim('"', '\'', '“', '”');

    /// <summary>
    /// Group 1 captures everything after a full- or half-width colon, and 译文 and 翻译 are accepted as
    /// labels for both languages.
    /// </summary>
    [GeneratedRegex("^\\s*(?:日语|日文|日本語|译文|翻译)\\s*[：:]\\s*(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex JapaneseLabel();

    [GeneratedRegex("^\\s*(?:英语|英文|English|译文|翻译)\\s*[：:]\\s*(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex EnglishLabel();

    [GeneratedRegex("^\\s*(?:罗马音|羅馬音|ローマ字|Romaji)\\s*[：:]", RegexOptions.IgnoreCase)]
    private static partial Regex RomajiLabel();

    /// <summary>
    /// A line break or two or more spaces must precede the label, so a label after a single space
    /// in mid-sentence does not split the text.
    /// </summary>
    [GeneratedRegex("(?:\\r?\\n|\\s{2,})(?:罗马音|羅馬音|ローマ字|Romaji)\\s*[：:]", RegexOptions.IgnoreCase)]
    private static partial Regex RomajiSection();
    [GeneratedRegex("^\\s*(?:日语|日文|日本語|英语|英文|English|译文|翻译)\\s*[：:]\\s*", RegexOptions.IgnoreCase)]
    private static partial Regex GenericLabel();
}
