using System.Text;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Text helpers of the caption display and the recognized-text cleanup.
/// </summary>
public static class TextUtil
{
    /// <summary>
    /// Characters that end a sentence, Latin and full-width.
    /// </summary>
    public static readonly char[] PUNC_EOS = ['.', '?', '!', '。', '？', '！', '…'];

    /// <summary>
    /// Keeps the newest part of a caption that is longer than maxLength characters: whole
    /// sentences are dropped from the front while that is enough, otherwise the last maxLength
    /// characters are kept behind "…". Shorter text is returned unchanged.
    /// </summary>
    public static string ShortenDisplaySentence(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength) return text;
        int start = 0;
        while (text.Length - start > maxLength)
        {
            // The next sentence starts after the first end mark that is not the text's last
            // character.
            int end = text.IndexOfAny(PUNC_EOS, start);
            if (end < 0 || end >= text.Length - 1) break;
            start = end + 1;
            while (start < text.Length && (char.IsWhiteSpace(text[start]) || Array.IndexOf(PUNC_EOS, text[start]) >= 0))
                start++;
        }
        string rest = text[start..];
        return rest.Length <= maxLength ? rest : "…" + rest[^Math.Max(0, maxLength - 1)..];
    }

    /// <summary>
    /// Joins the lines of a caption into one line. A line of at least lineThreshold characters
    /// is taken as a whole sentence and gets an end mark ("。" after CJK text, ". " otherwise)
    /// unless it has one; shorter lines are a sentence broken across lines and join with a
    /// space, or with nothing between CJK characters.
    /// </summary>
    public static string ReplaceNewlines(string text, int lineThreshold)
    {
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var builder = new StringBuilder();
        string previous = "";
        foreach (var line in lines)
        {
            if (previous.Length > 0)
            {
                char last = previous[^1];
                if (previous.Length >= lineThreshold && Array.IndexOf(PUNC_EOS, last) < 0)
                    builder.Append(IsCjk(last) ? "。" : ".");
                if (!IsCjk(builder[^1]) || !IsCjk(line[0]))
                    builder.Append(' ');
            }
            builder.Append(line);
            previous = line;
        }
        return builder.ToString();
    }

    /// <summary>
    /// 1 minus the edit distance divided by the longer length: 1 for equal texts, 0 for texts
    /// with nothing in common. Two empty texts are equal.
    /// </summary>
    public static double Similarity(string text1, string text2)
    {
        int longer = Math.Max(text1.Length, text2.Length);
        if (longer == 0) return 1.0;
        return 1.0 - (double)LevenshteinDistance(text1, text2) / longer;
    }

    private static int LevenshteinDistance(string source, string target)
    {
        var previous = new int[target.Length + 1];
        var current = new int[target.Length + 1];
        for (int j = 0; j <= target.Length; j++) previous[j] = j;
        for (int i = 1; i <= source.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= target.Length; j++)
            {
                int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[target.Length];
    }

    /// <summary>
    /// CJK ideographs, kana, and CJK or full-width punctuation.
    /// </summary>
    private static bool IsCjk(char character) =>
        character is >= '\u3000' and <= '\u30FF' or >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';
}
