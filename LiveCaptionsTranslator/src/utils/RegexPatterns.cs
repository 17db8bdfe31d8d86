using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Patterns shared by recognized-text cleanup and the caption display loop.
/// </summary>
public static partial class RegexPatterns
{
    /// <summary>
    /// A dotted two-letter acronym, letters in groups 1 and 2: "U.S." becomes "US" and "A.I."
    /// becomes "AI" with "$1$2"; "U.S.A." becomes "USA.".
    /// </summary>
    [GeneratedRegex(@"\b([A-Z])\.([A-Z])\.")]
    public static partial Regex Acronym();

    /// <summary>
    /// An acronym run together with the capitalized word after it, split by "$1 $2":
    /// "HTTPServer" becomes "HTTP Server".
    /// </summary>
    [GeneratedRegex(@"\b([A-Z]{2,})([A-Z][a-z]+)\b")]
    public static partial Regex AcronymWithWords();

    /// <summary>
    /// Latin punctuation directly followed by a letter; "$1 " puts a space after it, so
    /// "ok,go" becomes "ok, go". Digits after a dot (3.5) are left alone.
    /// </summary>
    [GeneratedRegex(@"([.,!?;:])(?=[A-Za-z])")]
    public static partial Regex PunctuationSpace();

    /// <summary>
    /// Chinese or Japanese punctuation (CJK symbols and full-width forms) followed by spaces;
    /// "$1" drops the spaces.
    /// </summary>
    [GeneratedRegex(@"([\u3000-\u303F\uFF00-\uFFEF])\s+")]
    public static partial Regex CJPunctuationSpace();

    /// <summary>
    /// The bracketed notices at the start of a translation, such as the latency "[  85 ms] ".
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\[[^\]\r\n]*\]\s*)+")]
    public static partial Regex NoticePrefix();

    /// <summary>
    /// Group 1 holds the leading bracketed notices (possibly none), group 2 the translation.
    /// </summary>
    [GeneratedRegex(@"^(\s*(?:\[[^\]\r\n]*\]\s*)*)(.*)$", RegexOptions.Singleline)]
    public static partial Regex NoticePrefixAndTranslation();

    /// <summary>
    /// The sentence between the two 🔤 markers that wrap it after its context; group 1 holds it.
    /// </summary>
    [GeneratedRegex(@"🔤\s*(.*?)\s*🔤", RegexOptions.Singleline)]
    public static partial Regex TargetSentence();
}
