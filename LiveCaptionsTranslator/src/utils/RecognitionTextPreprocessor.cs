using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Text-only repairs for recognized tokens. Keeping this pure makes the contract
/// reproducible without starting recognition.
/// </summary>
public static class RecognitionTextPreprocessor
{
    public static string Normalize(string text)
    {
        // Each replacement runs on the previous one's output, so reordering these steps changes
        // the result. The text must not be null.
        var normalized = RegexPatterns.Acronym().Replace(text, "$1$2");
        normalized = RegexPatterns.AcronymWithWords().Replace(normalized, "$1 $2");
        normalized = RegexPatterns.PunctuationSpace().Replace(normalized, "$1 ");
        normalized = RegexPatterns.CJPunctuationSpace().Replace(normalized, "$1");
        // Trimming happens before newline replacement, so any leading or trailing whitespace is
        // gone first.
        return TextUtil.ReplaceNewlines(normalized.Trim(), 40);
    }
}
