/*
 * Ensures the teammate and self languages differ after both pass through
 * TranslationPromptCatalog.NormalizeLanguage, so two spellings that normalize alike count as the
 * same.
 */
using System;

namespace LiveCaptionsTranslator.models
{
    // 两个音源同一语言会互相把自己当成主侧；`LanguageIdentifier` 仍只负责识别。
    internal static class SpeakerLanguagePolicy
    {
        public const string SameLanguageMessage = "队友语言和自己语言不能相同，请修改其中一个。";

        /// <summary>
        /// The comparison is ordinal and ignores case, so two languages that normalize to the same
        /// text apart from case are treated as equal.
        /// </summary>
        public static bool AreDifferent(string teammateLanguage, string selfLanguage) =>
            !string.Equals(
                Normalize(teammateLanguage),
                Normalize(selfLanguage),
                StringComparison.OrdinalIgnoreCase);

        public static void ThrowIfSame(string teammateLanguage, string selfLanguage)
        {
            // Throws InvalidOperationException carrying SameLanguageMessage, which callers can
            // show to the user as is.
            if (!AreDifferent(teammateLanguage, selfLanguage))
                throw new InvalidOperationException(SameLanguageMessage);
        }

        private static string Normalize(string language) =>
            TranslationPromptCatalog.NormalizeLanguage(language);
    }
}
