/*
 * Overwrites single prompt entries of a profile in place, sending blank keys to a fixed fallback
 * game or language and storing a null value as an empty string.
 */
namespace LiveCaptionsTranslator.models
{
    public static class TranslationPromptProfileEditor
    {
        public static void SetGamePrompt(
            TranslationPromptProfile profile,
            string? gameId,
            string? value)
        {
            ArgumentNullException.ThrowIfNull(profile);
            // Null or blank ids go to "valorant"; other ids are trimmed and lower-cased but not
            // split at '-' or '_'.
            var key = NormalizeKey(gameId, "valorant");
            profile.GamePrompts[key] = value ?? "";
        }

        public static void SetTonePrompt(
            TranslationPromptProfile profile,
            string language,
            TranslationTone tone,
            string? value)
        {
            ArgumentNullException.ThrowIfNull(profile);
            // Uses NormalizeKey rather than NormalizeLanguage, so "ja-JP" is stored under "ja-jp";
            // blank input means "ja".
            var key = NormalizeKey(language, "ja");
            // Creates the per-language tone table on first use, so a tone can be set for a
            // language that has no entry yet.
            if (!profile.TonePrompts.TryGetValue(key, out var values))
                profile.TonePrompts[key] = values = new();
            values[tone] = value ?? "";
        }

        public static void SetLanguagePrompt(
            TranslationPromptProfile profile,
            string language,
            string? value)
        {
            ArgumentNullException.ThrowIfNull(profile);
            // Region suffixes are dropped here, so "EN-US" writes to "en"; an empty result falls
            // back to "ja".
            var key = TranslationPromptCatalog.NormalizeLanguage(language);
            if (key.Length == 0)
                key = "ja";
            profile.LanguagePrompts[key] = value ?? "";
        }

        private static string NormalizeKey(string? value, string fallback)
        {
            var normalized = value?.Trim().ToLowerInvariant() ?? "";
            return normalized.Length == 0 ? fallback : normalized;
        }
    }
}
