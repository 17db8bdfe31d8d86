/*
 * Rewrites CJK numerals that directly precede a HUD unit such as people, seconds, floors or HP
 * into Arabic digits, for Japanese and Chinese text only. Normalize finds each numeral-plus-unit
 * match with the generated regex and passes the numeral part to ParseCjkNumber. If that returns
 * null, the match is kept as it was.
 */
using System;
using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.glossary;

/// <summary>
/// Normalizes the number-and-unit sequences that ASR engines emit for game HUDs.
/// </summary>
public static partial class GameNumberNormalizer
{
    /// <summary>
    /// Converts a CJK number followed by a HUD unit into Arabic digits
    /// (e.g. "百个人" → "100个人").
    /// </summary>
    [GeneratedRegex(@"(?<number>[〇零一二两兩三四五六七八九十百]+)(?<unit>個人|个人|人|秒|階|层|層|HP|hp)", RegexOptions.CultureInvariant)]
    private static partial Regex NumberWithUnitRegex();

    public static string Normalize(string text, string language)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;
        // Matching is by prefix and ignores case, so tags such as "ja-JP" or "zh-Hans" are
        // normalized, while any other language returns the text untouched.
        if (!language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) &&
            !language.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return text;

        return NumberWithUnitRegex().Replace(text, match =>
        {
            var number = ParseCjkNumber(match.Groups["number"].Value);
            return number is null
                ? match.Value
                : number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                  match.Groups["unit"].Value;
        });
    }

    /// <summary>
    /// Plain digits build up in current as decimal places. 十 or 百 moves the pending digits into
    /// total as a multiple. For example, "二百五十三" gives 200, then 250, then a current of 3, so the
    /// result is 253.
    /// </summary>
    private static int? ParseCjkNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var total = 0;
        var current = 0;
        foreach (var character in value)
        {
            if (character is '十' or '百')
            {
                var multiplier = character == '十' ? 10 : 100;
                // A multiplier with no digit before it counts as one, so "十五" gives 15 and "百"
                // gives 100.
                total += (current == 0 ? 1 : current) * multiplier;
                current = 0;
                continue;
            }

            var digit = character switch
            {
                '〇' or '零' => 0,
                '一' => 1,
                '二' or '两' or '兩' => 2,
                '三' => 3,
                '四' => 4,
                '五' => 5,
                '六' => 6,
                '七' => 7,
                '八' => 8,
                '九' => 9,
                _ => -1
            };
            if (digit < 0)
                return null;
            // Consecutive digits join positionally, so "一〇五" gives 105.
            current = current * 10 + digit;
        }

        return total + current;
    }
}
