/*
 * Rewrites numbers inside TTS text as spoken words for Chinese, Japanese or English, and returns
 * text in any other language untouched. One regex finds signed, comma-grouped, decimal and percent
 * numbers in half- or full-width form. Each match is normalized with NFKC, then read either as a
 * whole number or digit by digit. Fraction, percent and sign words are added after that.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace LiveCaptionsTranslator.tts;

/// <summary>
/// 播报数字的确定性改写：输入端以 NFKC 处理半角、全角数字和数值符号，
/// 再把数字改写为当前语种最易读的词组。
/// </summary>
public static class TtsNumberTextPolicy
{
    /// <summary>
    /// A sign counts only when no letter or digit comes before it, so the hyphen in "A-1" stays as
    /// text. A match that runs past 200 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex Number = new(
        @"(?:(?<![A-Za-z0-9０-９])(?<sign>[-−－+＋]))?(?<integer>[0-9０-９]+(?:[,，][0-9０-９]{3})*)(?:[.．](?<fraction>[0-9０-９]+))?(?<percent>[ \t\u3000]*[%％])?",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    private static readonly string[] Small =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"
    };
    private static readonly string[] Tens =
    {
        "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
    };

    public static string Apply(string text, string language)
    {
        // Only the primary subtag is compared, so "zh_CN" and "en-US" become "zh" and "en".
        var code = language.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
        if (code is not ("zh" or "ja" or "en") || string.IsNullOrEmpty(text))
            return text;
        return Number.Replace(text, match =>
        {
            var integer = match.Groups["integer"].Value.Normalize(NormalizationForm.FormKC).Replace(",", "", StringComparison.Ordinal);
            // A number is read digit by digit if it has over 16 digits (four 4-digit chunks, the
            // most the CJK units cover) or a leading zero as in "007". A lone "0" is still read as
            // a number.
            var words = integer.Length > 16 || (integer.Length > 1 && integer[0] == '0')
                ? Digits(integer, code) : (code == "en" ? English(integer) : Cjk(integer, code == "ja"));
            if (match.Groups["fraction"].Success)
                words += code == "en" ? " point " : "点";
            // Fraction digits are read one by one: "3.14" gives "three point one four" or "三点一四".
            if (match.Groups["fraction"].Success)
                words += Digits(match.Groups["fraction"].Value.Normalize(NormalizationForm.FormKC), code);
            if (match.Groups["percent"].Success)
                words = code switch { "zh" => "百分之" + words, "ja" => words + "パーセント", _ => words + " percent" };
            // The sign is added after the percent word, so "-5%" in Chinese becomes "负百分之五".
            if (match.Groups["sign"].Success)
            {
                var negative = match.Groups["sign"].Value is "-" or "−" or "－";
                words = code switch
                {
                    "zh" => (negative ? "负" : "正") + words,
                    "ja" => (negative ? "マイナス" : "プラス") + words,
                    _ => (negative ? "minus " : "plus ") + words
                };
            }
            // English words get a space wherever the number touched a letter, so "A1" becomes "A
            // one".
            if (code == "en")
            {
                if (match.Index > 0 && char.IsAsciiLetter(text[match.Index - 1]))
                    words = " " + words;
                var end = match.Index + match.Length;
                if (end < text.Length && char.IsAsciiLetter(text[end]))
                    words += " ";
            }
            return words;
        });
    }
    /// <summary>
    /// Indexes by c - '0', so the input must already be ASCII digits after NFKC.
    /// </summary>
    private static string Digits(string text, string language) => language switch
    {
        "en" => string.Join(' ', text.Select(c => Small[c - '0'])),
        _ => new string(text.Select(c => "零一二三四五六七八九"[c - '0']).ToArray())
    };
    /// <summary>
    /// Splits the value into 4-digit chunks from the low end and names each with CjkGroup plus its
    /// unit. Chinese inserts 零 where a zero chunk, or a chunk under 1000, follows earlier output,
    /// and drops a leading 一 before 十. For example, 100005 becomes chunks [5, 10], giving 一十万, then
    /// 零五, then 十万零五. Japanese gives 十万五.
    /// </summary>
    private static string Cjk(string text, bool japanese)
    {
        var value = ulong.Parse(text, CultureInfo.InvariantCulture);
        if (value == 0) return "零";
        string[] units = japanese ? new[] { "", "万", "億", "兆" } : new[] { "", "万", "亿", "兆" };
        var chunks = new List<int>();
        while (value > 0) { chunks.Add((int)(value % 10000)); value /= 10000; }
        var output = new StringBuilder();
        var pendingZero = false;
        for (var i = chunks.Count - 1; i >= 0; i--)
        {
            var chunk = chunks[i];
            if (chunk == 0) { pendingZero = output.Length > 0; continue; }
            if (!japanese && output.Length > 0 && (pendingZero || chunk < 1000)) output.Append('零');
            output.Append(CjkGroup(chunk, japanese));
            output.Append(units[i]);
            pendingZero = false;
        }
        var result = output.ToString();
        return !japanese && result.StartsWith("一十", StringComparison.Ordinal) ? result[1..] : result;
    }
    /// <summary>
    /// Reads 0 to 9999 from the thousands digit down. Chinese writes one 零 for a run of zeros that
    /// has a nonzero digit after it, so 1005 gives 一千零五. Japanese writes no zeros and omits the 一
    /// before 十, 百 and 千, giving 千五.
    /// </summary>
    private static string CjkGroup(int number, bool japanese)
    {
        var output = new StringBuilder();
        var pending = false;
        string[] positions = { "", "十", "百", "千" };
        for (var divisor = 1000; divisor > 0; divisor /= 10)
        {
            var digit = number / divisor;
            number %= divisor;
            if (digit == 0) { pending = output.Length > 0 && number > 0; continue; }
            if (pending && !japanese) output.Append('零');
            if (!japanese || digit != 1 || divisor == 1) output.Append("零一二三四五六七八九"[digit]);
            output.Append(positions[divisor switch { 1000 => 3, 100 => 2, 10 => 1, _ => 0 }]);
            pending = false;
        }
        return output.ToString();
    }
    /// <summary>
    /// Builds three-digit groups from the low end. Zero groups are skipped but still advance the
    /// unit, so 1000005 gives "one million five", with no "and".
    /// </summary>
    private static string English(string text)
    {
        var value = ulong.Parse(text, CultureInfo.InvariantCulture);
        if (value == 0) return Small[0];
        string[] units = { "", "thousand", "million", "billion", "trillion", "quadrillion" };
        var groups = new List<string>();
        var unit = 0;
        while (value > 0)
        {
            var group = (int)(value % 1000);
            value /= 1000;
            if (group > 0)
            {
                var parts = new List<string>();
                if (group >= 100) { parts.Add(Small[group / 100] + " hundred"); group %= 100; }
                if (group >= 20) { parts.Add(Tens[group / 10]); group %= 10; }
                if (group > 0) parts.Add(Small[group]);
                if (unit > 0) parts.Add(units[unit]);
                groups.Insert(0, string.Join(' ', parts));
            }
            unit++;
        }
        return string.Join(' ', groups);
    }
}
