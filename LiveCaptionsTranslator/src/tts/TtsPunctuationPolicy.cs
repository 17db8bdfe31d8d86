/*
 * When enabled, strips punctuation that TTS would read aloud but keeps marks that carry meaning in
 * numbers and contractions. It also keeps a final question mark so the question intonation
 * survives. Removed marks and whitespace collapse into at most one space, and only between two
 * Latin-range letters or digits.
 */
using System.Text;
namespace LiveCaptionsTranslator.tts;

public static class TtsPunctuationPolicy
{
    public static string Apply(string text, bool enabled)
    {
        if (!enabled) return text;

        var value = text.Trim();
        var terminal = '\0';
        // Scans back through trailing punctuation and whitespace for ? or ？, and other final marks
        // are dropped: "Hello, world!!?" becomes "Hello world?".
        for (var i = value.Length - 1; i >= 0 && (char.IsPunctuation(value[i]) || char.IsWhiteSpace(value[i])); i--)
        {
            if (value[i] is '?' or '？')
            {
                terminal = value[i];
                break;
            }
        }

        var output = new StringBuilder(value.Length);
        var pending = false;
        var space = false;
        for (var i = 0; i < value.Length; i++)
        {
            var item = value[i];
            if (char.IsWhiteSpace(item))
            {
                space = true;
                continue;
            }
            if (char.IsPunctuation(item) && !IsSemanticPunctuation(value, i))
            {
                // A thousands comma leaves no gap, so "1,000" becomes "1000".
                if (item is ',' or '，' && IsThousandsSeparator(value, i)) continue;
                pending = true;
                continue;
            }
            if (output.Length > 0 && (space || pending) && IsWordPart(output[^1]) && IsWordPart(item))
                output.Append(' ');
            output.Append(item);
            pending = space = false;
        }

        if (output.Length > 0 && terminal != '\0') output.Append(terminal);
        return output.ToString();
    }
    /// <summary>
    /// 591 is U+024F, the end of Latin Extended-B, so CJK characters are joined without spaces.
    /// </summary>
    private static bool IsWordPart(char value) => value <= 591 && char.IsLetterOrDigit(value);
    private static bool IsSemanticPunctuation(string text, int i)
    {
        var current = text[i];
        if (current is '.' or '．' && i > 0 && i + 1 < text.Length &&
            char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])) return true;
        if (current is '-' or '－' && i + 1 < text.Length && char.IsDigit(text[i + 1]) &&
            (i == 0 || !char.IsLetterOrDigit(text[i - 1]))) return true;
        if (current is '%' or '٪' or '％' && i > 0 && char.IsDigit(text[i - 1])) return true;
        return current is '\'' or '’' && i > 0 && i + 1 < text.Length && char.IsLetter(text[i - 1]) && char.IsLetter(text[i + 1]);
    }
    /// <summary>
    /// True only when a digit comes before the comma and exactly three digits follow it.
    /// </summary>
    private static bool IsThousandsSeparator(string text, int i)
    {
        if (i == 0 || !char.IsDigit(text[i - 1])) return false;
        var end = i + 1;
        while (end < text.Length && char.IsDigit(text[end])) end++;
        return end - i == 4;
    }
}
