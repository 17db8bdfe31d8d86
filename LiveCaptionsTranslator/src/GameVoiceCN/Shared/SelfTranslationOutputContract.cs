/*
 * Chooses the response format for a translation model and writes the English instructions that ask
 * for it. Create returns one of three contract ids: plain text, text with a labelled
 * pronunciation, or JSON. The text contracts are chosen only when no correction is needed and text
 * is allowed. ContainsReadingLabel lets callers spot any accepted pronunciation marker in a reply.
 */
using System;
using System.Linq;

namespace GameVoiceCN.Shared;

internal static class SelfTranslationOutputContract
{
    public const string Json = "translation-pronunciation-json";
    public const string Plain = "plain-translation-only";
    public const string PronunciationText = "translation-pronunciation-text";
    public const string ReadingLabel = "[pronunciation]";
    /// <summary>
    /// The marker on its own line, matching the "newline, marker, newline" layout the text
    /// instructions ask for.
    /// </summary>
    public const string ReadingSeparator = "\n[pronunciation]\n";
    /// <summary>
    /// Variants matched case-insensitively as substrings, so "[Pronunciations]" is found too.
    /// </summary>
    public static readonly string[] ReadingLabels = {
        "[pronunciation]", "[pronunciations]", "[right pronunciations]"
    };

    public static bool ContainsReadingLabel(string text) =>
        ReadingLabels.Any(label => text.Contains(label, StringComparison.OrdinalIgnoreCase));

    public static (string Contract, string Instructions) Create(
        bool pronunciation, bool correction, bool allowText, bool sourceReading = false)
    {
        // Empty when no pronunciation is asked for; otherwise sourceReading chooses whether the
        // reading covers the source or the translation.
        var reading = pronunciation ? sourceReading
            ? " The display pronunciation must read the entire SOURCE utterance, not the translation. Annotation " +
              "is enabled: do not leave it empty. Preserve its numbers, units and names in the reading."
            : " The display pronunciation must read the completed TRANSLATION, preserving its numbers, units " +
              "and names."
            : "";
        // Correction always leads to JSON, because finalOriginal needs its own field.
        if (!correction && allowText)
            return pronunciation
                ? (PronunciationText, "Return the translation immediately as plain text, then a newline, the " +
                   "exact marker [pronunciation] on its own line, then the requested display pronunciation. The " +
                   "separator is mandatory; never output the reading as an unlabelled second translation line. No " +
                   "JSON, original text, other labels, closing marker, or Markdown fences. Use the marker only as the separator." + reading)
                : (Plain, "Return only the translation text. No JSON, original text, or extra fields.");
        // With pronunciation and correction this gives "translation, pronunciation,
        // finalOriginal".
        var parts = pronunciation ? "translation, pronunciation" : "translation";
        if (correction) parts += ", finalOriginal";
        return (Json,
            $"Return one JSON object with string fields in this order: {parts}. Start {"translation"} first. No " +
            "other fields or Markdown fences. " + (correction
                ? "Resolve listed ambiguities before emitting translation; finalOriginal only reports the applied " +
                  "correction afterward. Use finalOriginal only for an applied, listed ambiguous ASR correction; " +
                  "otherwise leave it empty. Replace only registered source spans with their listed source " +
                  "candidates, preserving every other source character. If supplied, use source-correction-input " +
                  "as the unmasked source. Never infer a source correction merely from target words."
                : "Do not repeat the original text.") + reading);
    }
}
