/*
 * Replaces glossary terms in already translated text, ignoring case, and returns the input
 * unchanged when the text or glossary is empty.
 */
namespace LiveCaptionsTranslator.translation;

public static class TranslationGlossary
{
    public static string Apply(
        string translatedText,
        IReadOnlyDictionary<string, string>? glossary)
    {
        if (string.IsNullOrEmpty(translatedText) || glossary == null || glossary.Count <= 0)
            return translatedText;

        var result = translatedText;
        // Longer keys go first, so with keys "abc" and "ab", "abc" is replaced whole before "ab"
        // can split it. Blank keys are skipped.
        foreach (var entry in glossary
                     .Where(entry => !string.IsNullOrWhiteSpace(entry.Key))
                     .OrderByDescending(entry => entry.Key.Length))
        {
            result = result.Replace(
                entry.Key,
                entry.Value,
                StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }
}
