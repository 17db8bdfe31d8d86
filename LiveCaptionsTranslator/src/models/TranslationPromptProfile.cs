/*
 * Holds the pieces of a translation prompt: free-text rules, prompts keyed by game, target
 * language and source language, tone prompts keyed by string then by tone, and prompts for each
 * pronunciation mode. Normalize cleans the profile in place. It trims every text and cuts it to
 * 2000 characters, lowercases or language-normalizes keys, and drops entries with empty keys or
 * undefined enum values. After the call, every string-keyed dictionary is case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveCaptionsTranslator.models
{
    public sealed class TranslationPromptProfile
    {
        public string BasePrompt { get; set; } = "";
        public Dictionary<string, string> GamePrompts { get; set; } = new();
        public Dictionary<string, string> LanguagePrompts { get; set; } = new();
        public Dictionary<string, string> SourceLanguagePrompts { get; set; } = new();
        public string TerminologyRule { get; set; } = "";
        public string ContextRule { get; set; } = "";
        public string OutputRule { get; set; } = "";
        public string TranslationStylePrompt { get; set; } = "";
        public PronunciationMode Pronunciation { get; set; } = PronunciationMode.Romaji;
        public TranslationTone Tone { get; set; }
        public Dictionary<string, Dictionary<TranslationTone, string>> TonePrompts { get; set; } = new();
        public Dictionary<PronunciationMode, string> PronunciationPrompts { get; set; } = new();

        /// <summary>
        /// Each collection is replaced by a new instance, so references taken before this call do
        /// not see the cleaned data. The self flag only chooses the fallback for an undefined
        /// Pronunciation: None for self, Romaji otherwise. An undefined Tone, for example
        /// (TranslationTone)99, becomes Natural.
        /// </summary>
        public void Normalize(bool self)
        {
            BasePrompt = Limit(BasePrompt);
            TerminologyRule = Limit(TerminologyRule);
            ContextRule = Limit(ContextRule);
            OutputRule = Limit(OutputRule);
            TranslationStylePrompt = Limit(TranslationStylePrompt);
            GamePrompts = NormalizeStringDictionary(GamePrompts);
            LanguagePrompts = NormalizeLanguageDictionary(LanguagePrompts);
            SourceLanguagePrompts = NormalizeLanguageDictionary(SourceLanguagePrompts);
            TonePrompts = NormalizeTonePrompts(TonePrompts);
            PronunciationPrompts = NormalizePronunciationPrompts(PronunciationPrompts);
            if (!Enum.IsDefined(Tone)) Tone = TranslationTone.Natural;
            if (!Enum.IsDefined(Pronunciation)) Pronunciation = self ? PronunciationMode.None : PronunciationMode.Romaji;
        }

        /// <summary>
        /// A null source gives an empty dictionary. Keys that clash after trimming and lowercasing
        /// collapse into one, and the later entry wins: " Foo " and "foo" both end up as "foo".
        /// </summary>
        private static Dictionary<string, string> NormalizeStringDictionary(Dictionary<string, string> source)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source ?? new())
            {
                var key = pair.Key?.Trim().ToLowerInvariant() ?? "";
                if (key.Length > 0) result[key] = Limit(pair.Value);
            }
            return result;
        }

        /// <summary>
        /// Keys go through TranslationPromptCatalog.NormalizeLanguage, and any that come out empty
        /// are skipped. Keys that normalize alike collapse into one, and the last entry wins.
        /// </summary>
        private static Dictionary<string, string> NormalizeLanguageDictionary(Dictionary<string, string> source)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source ?? new())
            {
                var key = TranslationPromptCatalog.NormalizeLanguage(pair.Key);
                if (key.Length > 0) result[key] = Limit(pair.Value);
            }
            return result;
        }

        private static Dictionary<string, Dictionary<TranslationTone, string>> NormalizeTonePrompts(
            Dictionary<string, Dictionary<TranslationTone, string>> source)
        {
            var result = new Dictionary<string, Dictionary<TranslationTone, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source ?? new())
            {
                var key = pair.Key?.Trim().ToLowerInvariant() ?? "";
                // Blank keys are skipped; a null inner dictionary becomes an empty one.
                if (key.Length == 0) continue;
                // The inner ToDictionary cannot hit duplicate keys, because the source dictionary
                // already keys each tone only once.
                result[key] = (pair.Value ?? new())
                    .Where(pair => Enum.IsDefined(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => Limit(pair.Value));
            }
            return result;
        }

        /// <summary>
        /// Entries with undefined modes are filtered out; the rebuilt dictionary keeps the default
        /// enum comparer.
        /// </summary>
        private static Dictionary<PronunciationMode, string> NormalizePronunciationPrompts(
            Dictionary<PronunciationMode, string> source) =>
            (source ?? new ())
                .Where(pair => Enum.IsDefined(pair.Key))
                .ToDictionary(pair => pair.Key, pair => Limit(pair.Value));

        /// <summary>
        /// Null becomes "". The text is trimmed before it is cut, so 2500 characters of text keep
        /// only the first 2000.
        /// </summary>
        private static string Limit(string value)
        {
            var text = value?.Trim() ?? "";
            return text.Length <= 2000 ? text : text[..2000];
        }
    }
}
