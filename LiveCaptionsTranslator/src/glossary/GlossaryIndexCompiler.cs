/*
 * Compiles glossary entries into an index for one recognition language: hotwords for the
 * recognizer, deterministic correction rules, translation terms and the forms rejected as
 * hotwords. Every form of an enabled entry becomes a translation term whatever its language. Only
 * forms in the lane language, or English forms on Japanese and Chinese lanes, also yield
 * corrections and hotwords. AlibabaVocabularySyncService decides whether a hotword text is
 * accepted and, if not, supplies the reason recorded as an exclusion.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace LiveCaptionsTranslator.glossary;

public static class GlossaryIndexCompiler
{
    public static CompiledGlossaryIndex Compile(
        IReadOnlyList<GlossaryEntry> entries,
        string recognitionLanguage)
    {
        ArgumentNullException.ThrowIfNull(entries);
        string language = NormalizeLanguage(recognitionLanguage);
        List<RecognitionHotword> hotwords = [];
        List<RecognitionCorrectionRule> corrections = [];
        List<GlossaryTranslationTerm> terms = [];
        List<GlossaryCompileExclusion> exclusions = [];
        // Disabled entries contribute nothing, not even exclusions.
        foreach (GlossaryEntry entry in entries.Where(entry => entry.IsEnabled))
        {
            foreach (GlossarySurfaceForm form in entry.Forms)
            {
                // Added before the language check, so terms include forms of every language.
                terms.Add(new GlossaryTranslationTerm(
                    entry.Id,
                    form.Id,
                    form.Language,
                    form.Text,
                    entry.TranslationConstraint,
                    form.RecognitionWeight));
                if (!IsRecognitionForm(form.Language, language))
                {
                    continue;
                }

                // The filter ignores its element: a form yields a rule for each misrecognition
                // when the entry enables deterministic correction, and none otherwise.
                foreach (GlossaryMisrecognition misrecognition in form.Misrecognitions
                    .Where(_ => entry.DeterministicCorrectionEnabled))
                {
                    corrections.Add(new RecognitionCorrectionRule(
                        misrecognition.Id,
                        entry.Id,
                        form.Id,
                        form.Language,
                        misrecognition.IncorrectText,
                        form.Text,
                        misrecognition.Scope,
                        misrecognition.IsConfirmed));
                }

                // Forms with zero or negative weight never become hotwords and are not listed as
                // exclusions either.
                if (form.IsHotwordCandidate && form.RecognitionWeight > 0)
                {
                    string invalidReason = AlibabaVocabularySyncService
                        .GetInvalidHotwordReason(form.Text);
                    if (!AlibabaVocabularySyncService.IsValidHotwordText(form.Text))
                    {
                        exclusions.Add(new GlossaryCompileExclusion(
                            entry.Id,
                            form.Id,
                            form.Text,
                            invalidReason));
                        // Skips only the hotword; the form has already produced its term and any
                        // corrections.
                        continue;
                    }

                    hotwords.Add(new RecognitionHotword(
                        form.Text,
                        form.RecognitionWeight,
                        form.Language,
                        entry.Id,
                        form.Id));
                }
            }
        }
        // Hotwords are sorted by weight first, and DistinctBy keeps the first item per language
        // and text ignoring case, so the heaviest duplicate survives. Corrections put the longest
        // incorrect text first; terms are ordered by priority, then longer text.
        return new CompiledGlossaryIndex(
            hotwords
                .OrderByDescending(item => item.Weight)
                .ThenBy(item => item.Text, StringComparer.OrdinalIgnoreCase)
                .DistinctBy(
                    item => item.Language + "\t" + item.Text,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            corrections
                .OrderByDescending(rule => rule.IncorrectText.Length)
                .ToArray(),
            terms
                .OrderByDescending(term => term.Priority)
                .ThenByDescending(term => term.Text.Length)
                .ToArray(),
            exclusions.ToArray());
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. For example, form "en" on lane "ja" gives true, while form
    /// "ja" on lane "zh" gives false.
    /// </summary>
    private static bool IsRecognitionForm(string formLanguage, string laneLanguage)
        => formLanguage.Equals(laneLanguage, StringComparison.OrdinalIgnoreCase)
           || formLanguage.Equals("en", StringComparison.OrdinalIgnoreCase)
              && laneLanguage is "ja" or "zh";

    /// <summary>
    /// "ja-JP" gives "ja" and "en-US" gives "en". Every other value, including "ko", is treated as
    /// "zh".
    /// </summary>
    private static string NormalizeLanguage(string language)
        => language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja"
            : language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en"
            : "zh";
}
